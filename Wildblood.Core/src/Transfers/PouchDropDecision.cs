namespace ZalraRia.Wildblood.Transfers
{
    /// <summary>
    /// Create: the drop is recorded now and may be made. Created: it was made already. Unknown:
    /// recorded before without a created mark. Unavailable: no segment has room.
    /// </summary>
    public enum PouchDropDecision { Create, Created, Unknown, Unavailable }
}
