namespace ZalraRia.Wildblood.Transfers
{
    /// <summary>What the ledger holds for one drop key.</summary>
    public enum PouchDropState { None, Marked, Created }
}
