/*
 * Applies star-based level visuals to LevelEffects. A star count comes from a ready
 * EliteController's traits and is zero otherwise. It maps to native level stars + 1, capped at one
 * past the number of level setups.
 */
using ZalraRia.Wildblood.Adopted.Runtime;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Visuals;

public static class StarLook
{
    public static void Apply(Character character, int stars)
    {
        // m_character is set so SetupFor, which reads it, finds this character's stars.
        foreach (var effects in character.GetComponentsInChildren<LevelEffects>()) { effects.m_character = character; Show(effects, stars); }
    }

    public static void Show(LevelEffects effects, int stars)
    {
        int level = LevelFor(effects, stars);
        if (level <= 1) return;
        Vector3 scale = effects.transform.localScale;
        effects.SetupLevelVisualization(level);
        effects.transform.localScale = scale; // native references root scale: preserve mutation and Elder scales.
    }

    public static LevelEffects.LevelSetup? SetupFor(LevelEffects effects)
    {
        int level = LevelFor(effects, StarsOf(effects.m_character));
        // Level 2 is the first setup: 3 stars with 2 setups gives min(4, 3) = 3 and index 1.
        return level <= 1 ? null : effects.m_levelSetups[level - 2];
    }

    public static int StarsOf(Character character) => character != null && character.GetComponent<EliteController>() is { Ready: true } controller
        ? controller.Traits.Stars : 0;
    private static int LevelFor(LevelEffects effects, int stars) => stars > 0 ? Mathf.Min(stars + 1, effects.m_levelSetups.Count + 1) : 1;
}
