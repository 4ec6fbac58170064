namespace ZalraRia.Wildblood.Transfers
{
    /// <summary>The owner's recorded status of one offer; sent as one byte.</summary>
    public enum TheftStatusAnswer { Unknown, Approved, Denied }
}
