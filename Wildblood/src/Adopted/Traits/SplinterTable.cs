using ZalraRia.Wildblood.Adopted.Util;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Traits;

/// <summary>
/// A Splinter's stars, from its parent's stars. Row N-1 holds the weights for a parent of N
/// stars: entry X is the weight of losing X+1 stars, the last entry the weight of losing all.
/// </summary>
public static class SplinterTable
{
    private static readonly float[][] Weights =
    {
        new[] { 0f, 0f, 0f, 0f, 100f }, //  star 1
        new[] { 15f, 0f, 0f, 0f, 85f }, //  star 2
        new[] { 15f, 35f, 0f, 0.0f, 50f }, //  star 3
        new[] { 15f, 35f, 30f, 0f, 20f }, //  star 4
        new[] { 15f, 35f, 30f, 15f, 5f }, //  star 5
    };

    public static int RollChildStars(int parentStars)
    {
        if (parentStars <= 0)
            return 0;

        // Parents above 5 stars use the 5-star row but lose stars from their own count.
        var row = Weights[Mathf.Clamp(parentStars, 1, 5) - 1];
        var roll = Dice.Draw();
        var cumulative = 0f;
        // Only the first four entries are walked. A roll past them falls through to 0 stars, which
        // is the last column. For a 3-star parent, a roll above 15 and up to 50 loses 2 stars.
        for (var cost = 1; cost <= 4; cost++)
        {
            cumulative += row[cost - 1];
            if (roll <= cumulative)
                return Mathf.Max(0, parentStars - cost);
        }

        return 0;
    }
}
