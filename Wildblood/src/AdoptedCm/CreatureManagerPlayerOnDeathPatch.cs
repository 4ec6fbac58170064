using HarmonyLib;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.AdoptedCm
{
    /// <summary>
    /// A player's death is a kill too: a Reaping killer grows from it. A prefix, so the last hit
    /// is still there to read.
    /// </summary>
    [HarmonyPatch(typeof(global::Player), nameof(global::Player.OnDeath))]
    internal static class CreatureManagerPlayerOnDeathPatch
    {
        static void Prefix(global::Player __instance)
        {
            if (__instance != null && !__instance.IsDead())
                Guard.Run("Player.OnDeath modifiers", () => CreatureModifierManager.OnCharacterDeath(__instance));
        }
    }
}
