using HarmonyLib;
using UnityEngine;
using ZalraRia.Wildblood.Adopted.Runtime;

namespace ZalraRia.Wildblood.Adopted.Patches
{
    /// <summary>
    /// Plays a creature's animations at the swing speed its stars and mutations give it, so it
    /// swings that much faster. Only the creatures the swing registry tracks are touched.
    /// </summary>
    [HarmonyPatch(typeof(CharacterAnimEvent), "Update")]
    public static class AnimSpeedPatch
    {
        static void Postfix(Character ___m_character, Animator ___m_animator)
        {
            EliteController swing = SwingRegistry.For(___m_character);
            if (swing != null && ___m_animator != null) ___m_animator.speed = swing.SwingSpeedFactor * Aspects.TetherStrain.Swing(swing);
        }
    }
}
