using HarmonyLib;
using UnityEngine;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.AdoptedCm
{
    /// <summary>
    /// Each frame of a creature: Regenerating, Swift, Chameleon, Blamer and Reaping's size.
    /// </summary>
    [HarmonyPatch(typeof(global::Character), nameof(global::Character.Update))]
    internal static class CreatureManagerCharacterModifierUpdatePatch
    {
        static void Postfix(global::Character __instance)
        {
            if (__instance != null && !__instance.IsPlayer())
                Guard.Run("Character.Update modifiers", () => CreatureModifierManager.UpdateCharacter(__instance, Time.deltaTime));
        }
    }
}
