namespace ZalraRia.Wildblood.Transfers
{
    /// <summary>Told why a commit ended in RecoveryRequired.</summary>
    public interface IInventoryRecoveryDiagnostics { void RecoveryRequired(string code); }
}
