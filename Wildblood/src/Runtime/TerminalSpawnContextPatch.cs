using HarmonyLib;
using ZalraRia.Wildblood.AdoptedCm;

namespace ZalraRia.Wildblood.Runtime
{
    /// <summary>
    /// A creature made by a console spawn command is marked as a command spawn while the command
    /// runs, so its kill earns no Karma.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.TryRunCommand))]
    internal static class TerminalSpawnContextPatch
    {
        static void Prefix(string text, out bool __state)
        {
            __state = CreatureManagerSpawnLifecycle.ShouldTrackCommandSpawn(text);
            if (__state) CreatureManagerSpawnLifecycle.BeginCommandSpawnContext();
        }

        static void Finalizer(bool __state)
        {
            if (__state) CreatureManagerSpawnLifecycle.EndCommandSpawnContext();
        }
    }
}
