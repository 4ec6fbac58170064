using System;

using ZalraRia.Wildblood.Config;

namespace ZalraRia.Wildblood.Stars;

/// <summary>How a preset's caps are computed for one tier; the extreme numbers live in PresetTables.</summary>
public static class PresetCaps
{
    /// <summary>
    /// rank == -1 marks "no bosses"; otherwise progress counts the tiers past rank. For example, Medium
    /// at tier=3, rank=1 gives min(5, 2 + 2) = 4.
    /// </summary>
    public static int Cap(Difficulty preset, int tier, int rank)
    {
        bool noBosses = rank == -1;
        int progress = noBosses ? 0 : Math.Max(0, tier - rank);

        switch (preset)
        {
            case Difficulty.Easy:
                return noBosses ? 2 : Math.Min(4, 1 + progress);

            case Difficulty.Medium:
                return noBosses
                    ? (tier >= 4 ? 3 : 2)
                    : Math.Min(5, 2 + progress);

            case Difficulty.Hard:
                return noBosses
                    ? (tier >= 4 ? 4 : 3)
                    : Math.Min(5, 3 + progress);

            case Difficulty.VeryHard:
                return noBosses
                    ? (tier >= 4 ? 5 : 4)
                    : Math.Min(5, 4 + progress);

            default:
                // Extreme: the table cap once the rank is reached, otherwise one below it but not
                // under 5. tier indexes ExtremeCaps directly, so it must lie within that table.
                return Reached(tier, rank) ? PresetTables.ExtremeCaps[tier] : Math.Max(5, PresetTables.ExtremeCaps[tier] - 1);
        }
    }

    public static float Lean(Difficulty preset, int tier, int rank)
    {
        switch (preset)
        {
            case Difficulty.Easy:
                return 0.9f;

            case Difficulty.Medium:
                return 1f;

            case Difficulty.Hard:
                return 1.25f;

            case Difficulty.VeryHard:
                // For example, tier=2 gives 1.1 * 1.3 = 1.43.
                return 1.1f * (1f + 0.15f * tier);

            default:
                // The table rise applies only to tiers 1 to 3 once rank is reached. rank affects only
                // this case.
                return Reached(tier, rank) && tier >= 1 && tier <= 3
                    ? PresetTables.ExtremeRise[tier]
                    : 1.3f * (1f + 0.05f * tier);
        }
    }

    private static bool Reached(int tier, int rank)
    {
        return rank != -1 && rank <= tier;
    }
}
