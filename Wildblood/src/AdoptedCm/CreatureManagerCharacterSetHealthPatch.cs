/*
 * Lets CreatureModifierManager.ApplyDeathward change the health value a SetHealth call is about to
 * store, before the game's SetHealth applies it.
 */
using HarmonyLib;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.AdoptedCm
{
    /// <summary>Deathward: the health a deadly blow would leave is raised instead.</summary>
    [HarmonyPatch(typeof(global::Character), nameof(global::Character.SetHealth))]
    internal static class CreatureManagerCharacterSetHealthPatch
    {
        static void Prefix(global::Character __instance, ref float health)
        {
            // A ref parameter cannot be captured by a lambda, so this local copy is handed to
            // Guard.Run and then copied back into health.
            float value = health;
            Guard.Run("Character.SetHealth deathward", () => CreatureModifierManager.ApplyDeathward(__instance, ref value));
            health = value;
        }
    }
}
