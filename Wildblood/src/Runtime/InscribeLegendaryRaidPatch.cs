using ZalraRia.Wildblood.Adopted.Raids;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Wildblood.Runtime
{
    // A won raid, ended by its owner while still running, offers a legendary inscription at the raid's position.
    // Winning only -- a lost run drops nothing.
    [HarmonyPatch(typeof(RaidFinish), nameof(RaidFinish.End))]
    internal static class InscribeLegendaryRaidPatch
    {
        private static void Prefix(RaidRunner runner, RaidEnd how, out bool __state)
        {
            // Checked before End runs, because ending the raid likely clears Running; the decision
            // passes to Postfix through __state.
            __state = how == RaidEnd.Won && runner != null && runner.IsOwner && runner.State.Running;
        }

        private static void Postfix(RaidRunner runner, bool __state)
        {
            // Also requires the recorded outcome to still be Won after End, so a changed result
            // offers nothing.
            if (__state && runner.State.Ended == RaidEnd.Won)
            {
                InscribeLegendary.Offer("raid", "", runner.Position);
            }
        }
    }
}
