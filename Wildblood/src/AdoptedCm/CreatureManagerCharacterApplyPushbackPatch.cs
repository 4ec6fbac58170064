using HarmonyLib;
using UnityEngine;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.AdoptedCm
{
    /// <summary>
    /// Pushback: an Unflinching creature stands; a Juggernaut attacker's blow pushes at least its
    /// minimumPushForce.
    /// </summary>
    [HarmonyPatch(typeof(global::Character), nameof(global::Character.ApplyPushback), typeof(Vector3), typeof(float))]
    internal static class CreatureManagerCharacterApplyPushbackPatch
    {
        static bool Prefix(global::Character __instance, ref float pushForce)
        {
            float force = pushForce;
            bool pushed = true;
            Guard.Run("Character.ApplyPushback modifiers", () => pushed = CreatureModifierManager.AdjustPushback(__instance, ref force));
            pushForce = force;
            return pushed;
        }
    }
}
