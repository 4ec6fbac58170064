using HarmonyLib;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.AdoptedCm
{
    /// <summary>
    /// Stagger damage: none for an Unflinching creature, more from a Staggering attacker.
    /// </summary>
    [HarmonyPatch(typeof(global::Character), nameof(global::Character.AddStaggerDamage))]
    internal static class CreatureManagerCharacterBlockStaggerDamagePatch
    {
        static bool Prefix(global::Character __instance, ref float damage, ref bool __result)
        {
            float amount = damage;
            bool takes = true;
            Guard.Run("Character.AddStaggerDamage modifiers", () => takes = CreatureModifierManager.AdjustStaggerDamage(__instance, ref amount));
            damage = amount;
            // No stagger happens for a creature that takes none.
            if (!takes) __result = false;
            return takes;
        }
    }
}
