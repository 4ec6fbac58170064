using System;
using ZalraRia.Wildblood.Stars;

namespace ZalraRia.Wildblood.Adopted.Traits;

/// <summary>
/// One cell of a difficulty preset: the star weights and the mutation chance for a world tier in a
/// biome of the given rank.
/// </summary>
public readonly struct PresetCell
{
    /// <summary>Weight of each star count from 0 up to the preset's cap.</summary>
    public readonly float[] Weights;

    /// <summary>Percent chance that a creature mutates at all, before its stars raise it.</summary>
    public readonly float Mutation;

    private PresetCell(float[] weights, float mutation)
    {
        Weights = weights;
        Mutation = mutation;
    }

    /// <summary>
    /// The biome's row capped at the preset's star cap, every star count leaned once per star by
    /// the preset's lean. Counts past the row (6 to 8 stars, Extreme only) take half the weight of
    /// the count before. For example Medium in the Meadows at tier 0 caps at 2: [73, 10, 17].
    /// </summary>
    public static PresetCell For(Difficulty difficulty, int tier, int rank)
    {
        // The Extreme caps are read by tier, so the tier stays within their table.
        int clampedTier = Math.Max(0, Math.Min(8, tier));
        int row = Math.Max(-1, Math.Min(7, rank)) + 1;
        int cap = PresetCaps.Cap(difficulty, clampedTier, rank);
        float lean = PresetCaps.Lean(difficulty, clampedTier, rank);
        float[] source = PresetTables.StarRows[row];
        var weights = new float[Math.Max(source.Length, cap + 1)];
        for (int stars = 0; stars < weights.Length; stars++)
        {
            // The unleaned weight past the row halves the one before it.
            float weight = stars < source.Length ? source[stars] : source[source.Length - 1] * (float)Math.Pow(0.5, stars - source.Length + 1);
            weights[stars] = weight * (float)Math.Pow(lean, stars);
        }
        return new PresetCell(StarWeights.Cap(weights, cap), PresetTables.MutationChances[row] * lean);
    }
}
