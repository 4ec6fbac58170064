/*
 * Random helpers on Unity's shared Random state: percent rolls that are always false at or below
 * zero, raw 0–100 draws, and rounding that keeps fractions on average.
 */
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Util;

internal static class Dice
{
    public static bool Percent(float chancePercent) => chancePercent > 0f && Random.Range(0f, 100f) <= chancePercent;
    public static float Draw() => Random.Range(0f, 100f);
    /// <summary>Randomly rounds the fractional part instead of discarding it.</summary>
    internal static int Round(float amount)
    {
        int whole = Mathf.FloorToInt(amount);
        // Rounds up with probability equal to the fraction: 2.3 gives 3 about 30% of the time and
        // 2 otherwise.
        return Random.value < amount - whole ? whole + 1 : whole;
    }
}
