using HarmonyLib;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.AdoptedCm
{
    /// <summary>
    /// A creature's death counts toward Karma, or announces a fallen Enforcer, and drives the
    /// Reaping and Toxic Death modifiers. A prefix, so the creature and its ZDO are still there to
    /// read.
    /// </summary>
    [HarmonyPatch(typeof(global::Character), nameof(global::Character.OnDeath))]
    internal static class CreatureManagerCharacterOnDeathPatch
    {
        static void Prefix(global::Character __instance)
        {
            if (__instance != null && !__instance.IsDead())
                Guard.Run("Character.OnDeath karma", () => CreatureKarmaManager.RecordKill(__instance));
            if (__instance != null && !__instance.IsDead())
                Guard.Run("Character.OnDeath modifiers", () => CreatureModifierManager.OnCharacterDeath(__instance));
        }
    }
}
