namespace ZalraRia.Wildblood.Transfers
{
    /// <summary>
    /// Prepared, Decided, Committed and Aborted are journal record states, stored as their int
    /// values; Rejected and RecoveryRequired are only answers of a participant.
    /// </summary>
    public enum InventoryDecision { Prepared, Decided, Committed, Aborted, Rejected, RecoveryRequired }
}
