/*
 * Maps each boss prefab to a reward material row and rolls how much of it to give. The roll scales
 * with stars and players.
 */
using System;
using System.Collections.Generic;

namespace ZalraRia.Wildblood.Bosses;

public sealed class BossMaterial
{
    public string Prefab { get; }
    public int Minimum { get; }
    public int Maximum { get; }
    internal BossMaterial(string prefab, int minimum, int maximum) { Prefab = prefab; Minimum = minimum; Maximum = maximum; }
    /// <summary>
    /// Takes (stars + 1) × max(1, players) draws from the caller's draw function, sums them, scales
    /// the sum by factor, rounds half to even and clamps the result to 1..100. For example, Flint
    /// with 1 star and 2 players takes 4 draws. Draws of 3, 2, 4 and 4 sum to 13, and factor 1.5
    /// gives 19.5, which rounds to 20.
    /// </summary>
    public int Roll(int stars, int players, float factor, Func<int, int, int> draw)
    {
        if (stars < 0 || players < 0 || float.IsNaN(factor) || float.IsInfinity(factor) || factor < 0) throw new ArgumentOutOfRangeException();
        // checked makes a product beyond int throw OverflowException.
        int draws = checked((stars + 1) * Math.Max(1, players));
        long total = 0;
        for (int i = 0; i < draws; i++)
        {
            // The upper bound is passed as Maximum + 1, so draw is expected to treat it as
            // exclusive. Any value outside Minimum..Maximum is rejected on the next line.
            int value = draw(Minimum, Maximum + 1);
            if (value < Minimum || value > Maximum) throw new InvalidOperationException("Reward roll outside its row.");
            total += value;
        }
        return (int)Math.Max(1, Math.Min(100, Math.Round(total * factor, MidpointRounding.ToEven)));
    }
}

public static class BossMaterials
{
    private static readonly Dictionary<string, BossMaterial> rows = new(StringComparer.Ordinal)
    {
        ["Eikthyr"] = new("Flint", 2, 4), ["gd_king"] = new("CopperOre", 5, 10),
        ["Bonemass"] = new("IronScrap", 5, 10), ["Dragon"] = new("SilverOre", 5, 10),
        ["GoblinKing"] = new("BlackMetalScrap", 5, 10), ["SeekerQueen"] = new("Carapace", 5, 10),
        ["Fader"] = new("FlametalOreNew", 5, 10), ["FrozenKing_p3"] = new("GoldOre", 5, 10)
    };
    /// <summary>
    /// Returns null for a prefab with no row.
    /// </summary>
    public static BossMaterial For(string prefab) => rows.TryGetValue(prefab, out BossMaterial value) ? value : null;
}
