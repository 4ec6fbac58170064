using HarmonyLib;
using UnityEngine;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.AdoptedCm
{
    /// <summary>
    /// Attack Speed: an Attack Speed creature's animations play its attackSpeedBonus faster, on
    /// top of the swing speed its stars give it. Runs after that speed is set.
    /// </summary>
    [HarmonyPatch(typeof(global::CharacterAnimEvent), "Update")]
    internal static class CreatureManagerCharacterAnimEventSpeedPatch
    {
        [HarmonyPriority(Priority.Last)]
        static void Postfix(global::Character ___m_character, Animator ___m_animator)
        {
            if (___m_character == null || ___m_animator == null) return;
            float factor = 1f;
            Guard.Run("CharacterAnimEvent attack speed", () => factor = CreatureModifierManager.AttackSpeedFactor(___m_character));
            if (factor != 1f) ___m_animator.speed = (SwingRegistry.For(___m_character)?.SwingSpeedFactor ?? 1f) * factor;
        }
    }
}
