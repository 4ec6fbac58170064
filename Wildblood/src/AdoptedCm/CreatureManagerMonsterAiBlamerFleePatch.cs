/*
 * Makes a creature flee each AI tick while CreatureModifierManager.Blaming reports it, but only on
 * the client that owns it. The creature moves ten units directly away from its current target, or
 * from FindEnemy's result, and the game's own UpdateAI is skipped for that tick.
 */
using HarmonyLib;
using UnityEngine;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.AdoptedCm
{
    /// <summary>
    /// Blamer: hurt to its fleeHealthRatio, the creature runs from its foe instead of fighting.
    /// </summary>
    [HarmonyPatch(typeof(global::MonsterAI), nameof(global::MonsterAI.UpdateAI))]
    internal static class CreatureManagerMonsterAiBlamerFleePatch
    {
        static bool Prefix(global::MonsterAI __instance, float dt, ref bool __result)
        {
            bool fled = false;
            Guard.Run("MonsterAI.UpdateAI blamer", () =>
            {
                global::Character self = __instance.m_character;
                if (self == null || !__instance.m_nview.IsOwner() || !CreatureModifierManager.Blaming(self)) return;
                global::Character foe = __instance.GetTargetCreature() ?? __instance.FindEnemy();
                if (foe == null) return;
                Vector3 away = __instance.transform.position - foe.transform.position;
                away.y = 0f;
                // When the creature stands on its foe, the flat offset is near zero and cannot be
                // normalized, so it falls back to a fixed forward direction.
                if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
                __instance.MoveTo(dt, __instance.transform.position + away.normalized * 10f, 0f, true);
                fled = true;
            });
            // If the lambda returned early, fled stays false and the original UpdateAI runs. If
            // the creature fled, __result is set to true and returning false skips the original.
            if (fled) __result = true;
            return !fled;
        }
    }
}
