using System.Runtime.CompilerServices;

namespace ZalraRia.Wildblood.Adopted.Raids;

/// <summary>The one place a raid ends; its stake is settled from here.</summary>
public static class RaidFinish
{
    /// <summary>
    /// Ends a running raid once and hands it to its admission. Kept out of line so the hooks on it
    /// always run.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void End(RaidRunner runner, RaidEnd how)
    {
        if (runner == null || !runner.State.Running) return;
        runner.State.Running = false;
        runner.State.Ended = how;
        Wildblood.Runtime.NativeRaidAdmission.Ended(runner);
    }
}
