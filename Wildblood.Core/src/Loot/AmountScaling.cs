/*
 * Scales a loot amount by a per-level percentage and settles the leftover fraction with one dice
 * roll.
 */
using System;
using ZalraRia.Wildblood;

namespace ZalraRia.Wildblood.Loot;

/// <summary>AmountPerStar multiplier for Wildblood custom loot (pure C#).</summary>
public static class AmountScaling
{
    public static bool ScalesQuantity(bool levelMultiplier, bool chanceOnly)
        => levelMultiplier && !chanceOnly;

    /// <summary>Vanilla DropTable.RandomAmountMultiplier: chance(amount*(100+percent*(level-1))).</summary>
    public static int CalculateAmount(int amount, int level, int percent, IDice dice)
    {
        // Zero or negative amounts come back unchanged, and amounts at or over the cap come back
        // as the cap.
        if (amount <= 0 || amount >= LootMath.AmountCap)
            return Math.Min(amount, LootMath.AmountCap);

        var extraLevels = Math.Max(0L, level - 1L);
        var hundredths = amount * (100L + extraLevels * Math.Max(0, Math.Min(percent, 100)));
        var scaled = (int)Math.Min(LootMath.AmountCap, hundredths / 100L);
        // For example, amount 3, level 2 and percent 50 give 450 hundredths, so the scaled amount
        // is 4; the remainder of 50 adds one more when the dice value is below 0.5.
        var remainder = hundredths % 100L;
        if (scaled < LootMath.AmountCap && remainder > 0 && dice.Value() < remainder / 100f)
            scaled++;
        return scaled;
    }
}
