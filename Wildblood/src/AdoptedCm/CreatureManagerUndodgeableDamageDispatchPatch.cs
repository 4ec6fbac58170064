using HarmonyLib;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.AdoptedCm
{
    /// <summary>
    /// Where a hit reaches its victim's owner: an Undodgeable creature's blow that goes through
    /// the player's dodge loses its damageReduction.
    /// </summary>
    [HarmonyPatch(typeof(global::Character), nameof(global::Character.RPC_Damage))]
    internal static class CreatureManagerUndodgeableDamageDispatchPatch
    {
        static void Prefix(global::Character __instance, global::HitData hit)
        {
            Guard.Run("Character.RPC_Damage undodgeable", () => CreatureModifierManager.ApplyUndodgeableDamage(__instance, hit));
        }
    }
}
