using System;

using ZalraRia.Wildblood.Config;

namespace ZalraRia.Wildblood.Stars;

/// <summary>How a preset's caps are computed for one tier; the extreme numbers live in PresetTables.</summary>
public static class PresetCaps
{
    /// <summary>
    /// b == -1 marks "no bosses"; otherwise progress counts the tiers past b. For example, Medium
    /// at t=3, b=1 gives min(5, 2 + 2) = 4.
    /// </summary>
    public static int Cap(Difficulty preset, int t, int b)
    {
        bool noBosses = b == -1;
        int progress = noBosses ? 0 : Math.Max(0, t - b);

        switch (preset)
        {
            case Difficulty.Easy:
                return noBosses ? 2 : Math.Min(4, 1 + progress);

            case Difficulty.Medium:
                return noBosses
                    ? (t >= 4 ? 3 : 2)
                    : Math.Min(5, 2 + progress);

            case Difficulty.Hard:
                return noBosses
                    ? (t >= 4 ? 4 : 3)
                    : Math.Min(5, 3 + progress);

            case Difficulty.VeryHard:
                return noBosses
                    ? (t >= 4 ? 5 : 4)
                    : Math.Min(5, 4 + progress);

            default:
                // Extreme: the table cap once tier b is reached, otherwise one below it but not
                // under 5. t indexes ExtremeCaps directly, so it must lie within that table.
                return Reached(t, b) ? PresetTables.ExtremeCaps[t] : Math.Max(5, PresetTables.ExtremeCaps[t] - 1);
        }
    }

    public static float Lean(Difficulty preset, int t, int b)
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
                // For example, t=2 gives 1.1 * 1.3 = 1.43.
                return 1.1f * (1f + 0.15f * t);

            default:
                // The table rise applies only to tiers 1 to 3 once b is reached. b affects only
                // this case.
                return Reached(t, b) && t >= 1 && t <= 3
                    ? PresetTables.ExtremeRise[t]
                    : 1.3f * (1f + 0.05f * t);
        }
    }

    private static bool Reached(int t, int b)
    {
        return b != -1 && b <= t;
    }
}
