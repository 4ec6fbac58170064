using System;
using System.Linq;

using ZalraRia.Wildblood.Traits;

namespace ZalraRia.Wildblood.Stars;

/// <summary>
/// Where a star-level roll's weights come from, and what they are worth before the roll.
/// </summary>
public static class StarWeights
{
    /// <summary>The highest-priority weights that supply any, in order: the prefab, its biome group, the biome, the global table.</summary>
    public static float[] Resolve(float[] prefab, float[] group, float[] biome, float[] global)
    {
        // An empty array counts as absent. The chosen array is returned as is, not copied, and
        // null is returned when none supplies weights.
        foreach (float[] weights in new[] { prefab, group, biome, global })
        {
            if (weights != null && weights.Length > 0)
            {
                return weights;
            }
        }

        return null;
    }

    /// <summary>
    /// Weights with the level-up rate applied: every level above zero is multiplied by the rate, and a NaN or
    /// negative rate reads as one. The level-0 row is left as it is, and nothing is normalised.
    /// </summary>
    public static float[] LevelUpRate(float[] weights, float rate)
    {
        // A rate of 2 turns [10, 5, 1] into [10, 10, 2]. A rate of 0 removes all starred weight,
        // and an infinite rate passes through.
        float r = float.IsNaN(rate) || rate < 0f ? 1f : rate;
        return weights.Select((w, stars) => stars == 0 ? w : w * r).ToArray();
    }

    /// <summary>
    /// Caps a distribution at a maximum star count: the weight of every level above the cap lands on the cap.
    /// </summary>
    public static float[] Cap(float[] weights, int maxStars)
    {
        // A negative maximum counts as 0. For example, [60, 30, 8, 2] capped at 1 gives [60, 40].
        // A table already short enough comes back as a copy.
        int top = Math.Max(0, maxStars);
        if (weights.Length <= top + 1)
        {
            return (float[])weights.Clone();
        }

        float[] capped = new float[top + 1];
        Array.Copy(weights, capped, top + 1);
        for (int i = top + 1; i < weights.Length; i++)
        {
            capped[top] += weights[i];
        }

        return capped;
    }

    /// <summary>
    /// The weights a roll reads: the level-up rate applied first (when asked), then the table capped to the
    /// star ceiling.
    /// </summary>
    public static float[] Effective(float[] weights, int maxStars, bool respectLevelUpRate, float levelUpRate)
    {
        // The rate is applied before the cap, so the capped level also collects the rated weight
        // of the levels above it.
        return Cap(respectLevelUpRate ? LevelUpRate(weights, levelUpRate) : weights, maxStars);
    }

    /// <summary>
    /// Walks the distribution on the caller's dice.
    /// </summary>
    public static int Pick(float[] weights, IDice dice)
    {
        return dice.PickWeighted(weights);
    }
}
