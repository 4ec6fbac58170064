/*
 * Shrinks the amount a Heal call restores when the character is withered, by letting
 * CreatureModifierManager.ApplyWithered rewrite hp before the game's Heal runs.
 */
using HarmonyLib;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.AdoptedCm
{
    /// <summary>Withered: a withered player's healing is cut.</summary>
    [HarmonyPatch(typeof(global::Character), nameof(global::Character.Heal))]
    internal static class CreatureManagerCharacterHealPatch
    {
        static void Prefix(global::Character __instance, ref float hp)
        {
            // A ref parameter cannot be captured by a lambda, so a local copy goes into Guard.Run
            // and is written back to hp afterwards.
            float value = hp;
            Guard.Run("Character.Heal withered", () => CreatureModifierManager.ApplyWithered(__instance, ref value));
            hp = value;
        }
    }
}
