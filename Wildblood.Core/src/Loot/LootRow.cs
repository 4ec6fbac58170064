/*
 * Immutable loot table row. The constructor rejects a null or empty item and lifts AmountMax to at
 * least AmountMin, while Chance is stored as given.
 */
using System;

namespace ZalraRia.Wildblood.Loot;

/// <summary>One row of player_loot_table (mirrors AutoDrops.AutoDrop).</summary>
public sealed class LootRow
{
    public LootRow(string item, float chance, int amountMin, int amountMax,
        bool trophy = false, bool onePerPlayer = false, bool levelMultiplier = true)
    {
        if (string.IsNullOrEmpty(item))
            throw new ArgumentException("Expected an item.", nameof(item));
        Item = item; Chance = chance;
        // For example, amountMin 3 with amountMax 1 stores a range of 3 to 3.
        AmountMin = amountMin; AmountMax = Math.Max(amountMin, amountMax);
        Trophy = trophy; OnePerPlayer = onePerPlayer;
        LevelMultiplier = levelMultiplier;
    }

    public string Item { get; }
    public float Chance { get; }
    public int AmountMin { get; }
    public int AmountMax { get; }
    public bool Trophy { get; }
    public bool OnePerPlayer { get; }
    public bool LevelMultiplier { get; }
}
