namespace ZalraRia.Wildblood.Transfers
{
    /// <summary>Where a stolen item ended up; stored as an int in outcome receipts.</summary>
    public enum TheftDisposition { Stored, EquippedSelection, Recovery }
}
