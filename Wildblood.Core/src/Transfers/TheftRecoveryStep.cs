namespace ZalraRia.Wildblood.Transfers
{
    /// <summary>What a retained theft carrier does next: stay armed, record the answer, or settle.</summary>
    public enum TheftRecoveryStep { Retain, Record, Settled }
}
