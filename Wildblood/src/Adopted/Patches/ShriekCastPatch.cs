using System;
using HarmonyLib;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Adopted.Mutations;

namespace ZalraRia.Wildblood.Adopted.Patches
{
    // While the shriek is active, the local player's attack is refused at its
    // start if the deafness says so; otherwise the attack runs unchanged.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    public static class ShriekCastPatch
    {
        static bool Prefix(Humanoid __instance, ref bool __result)
        {
            // Only the local player is checked; every other humanoid attacks unaffected.
            if (!ShriekDeafness.Active || __instance != Player.m_localPlayer) return true;

            try
            {
                if (!ShriekDeafness.RefusesCast(__instance)) return true;
            }
            catch (Exception ex)
            {
                Guard.Report(ex, "Humanoid.StartAttack screecher");
                // A failing check lets the attack through rather than blocking it.
                return true;
            }

            // The caller sees StartAttack return false, and the original is skipped.
            __result = false;
            return false;
        }
    }
}
