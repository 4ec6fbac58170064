using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Commands;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.Adopted.Patches
{
    // The command is registered every time the terminal initialises.
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    public static class TerminalCommandPatch
    {
        static void Postfix()
            => Guard.Run("Terminal.InitTerminal register", Register);

        /// <summary>
        /// Since this runs on every InitTerminal, BossBoardView.EnsureCommand must cope with
        /// being called again.
        /// </summary>
        static void Register() => Tally.BossBoardView.EnsureCommand();
    }
}
