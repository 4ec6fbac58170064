using System;
using System.Collections.Generic;
using ZalraRia.Wildblood;

namespace ZalraRia.Wildblood.Loot;

/// <summary>Pure drop arithmetic, ported so loot stays identical to the mod it came from.</summary>
public static class LootMath
{
    public const int AmountCap = 100;
    /// <summary>
    /// Chances from 0 (exclusive) up to this value count as very rare.
    /// </summary>
    public const float BadLuckThreshold = 0.3f;

    /// <summary>Chance line at a star: last value repeats (AutoDrops.Difficulty.ExtraRollChanceAt).</summary>
    public static float ExtraRollChanceAt(IReadOnlyList<float> line, int star)
    {
        // A missing or empty line always rolls.
        if (line == null || line.Count == 0) return 100f;
        return line[Math.Min(line.Count - 1, Math.Max(0, star))];
    }

    /// <summary>
    /// Extra roll count for a star level: one lottery step per star, capped by
    /// wildblood_drops_maximum (0 = no cap, AutoDrops.Difficulty.ExtraRolls).
    /// </summary>
    public static int ExtraRolls(IReadOnlyList<float> extraRollChance, int maxExtraRolls, int stars, IDice dice)
    {
        var count = 0;
        for (var c = 1; c <= stars; c++)
        {
            // The cap is checked before each star, so a cap of 2 stops after two successful rolls.
            // Failed rolls use up a star but not the cap.
            if (maxExtraRolls > 0 && count >= maxExtraRolls) break;
            if (dice.Percent(ExtraRollChanceAt(extraRollChance, c))) count++;
        }
        return count;
    }

    /// <summary>AutoDrops.Amounts.Scaled: multiplier either way, capped at 100.</summary>
    public static int Scaled(int amount, float multiplier) =>
        amount <= 0 || !(multiplier > 0f)
            ? 0
            : Math.Min(AmountCap, Math.Max(1, (int)Math.Round(amount * multiplier, MidpointRounding.AwayFromZero)));

    /// <summary>
    /// Drop chance under wildblood_luck: base * 2^(level-1), skipped for Wildblood loot and
    /// on rows without the level multiplier.
    /// </summary>
    public static float PseudoChance(float baseChance, int level, bool levelMultiplier, bool wildbloodLoot) =>
        wildbloodLoot || !levelMultiplier
            ? baseChance
            : baseChance * (float)Math.Pow(2, Math.Max(0, level - 1));

    /// <summary>
    /// Very rare drops (<= 30%) are left alone, or there would be nothing to collect
    /// whenever the Wildblood luck stage struck them.
    /// </summary>
    public static bool BadLuckProtected(float chance) => chance > 0f && chance <= BadLuckThreshold;
}
