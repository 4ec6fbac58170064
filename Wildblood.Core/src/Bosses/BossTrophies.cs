/*
 * Works out a boss trophy count from the players nearby, the stars and the boss's aspect.
 */
using System;

namespace ZalraRia.Wildblood.Bosses;

public readonly struct BossAspects
{
    public BossAspects(Aspect aspect, int extras) { Aspect = aspect; Extras = extras; }
    public Aspect Aspect { get; }
    public int Extras { get; }
}

public static class BossTrophies
{
    public const float PlayerRange = 100f;
    public const int AmountCap = 100;

    /// <summary>
    /// A phantom copy gives none. Otherwise the count is players + stars + 1, with negatives taken
    /// as 0, multiplied by the Bountiful loot factor only for Bountiful. It is rounded half away
    /// from zero and clamped to 1..100, so 2 players, 1 star and a Bountiful factor of 2 give 8.
    /// </summary>
    public static int Count(int playersNear, int stars, Aspect aspect, AspectRules rules, bool phantomCopy)
    {
        if (phantomCopy) return 0;
        float result = Math.Max(0, playersNear) + Math.Max(0, stars) + 1;
        if (aspect == Aspect.Bountiful) result *= rules.LootOf(Aspect.Bountiful);
        int rounded = (int)Math.Round(result, MidpointRounding.AwayFromZero);
        return Math.Min(AmountCap, Math.Max(1, rounded));
    }
}
