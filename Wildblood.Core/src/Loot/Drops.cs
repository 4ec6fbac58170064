using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Wildblood;

namespace ZalraRia.Wildblood.Loot;

/// <summary>One generated drop: item prefab and count (already amount-capped where relevant).</summary>
public readonly struct Drop
{
    public Drop(string item, int amount) { Item = item; Amount = amount; }
    public string Item { get; }
    public int Amount { get; }
    public override string ToString() => Item + " x" + Amount;
}

/// <summary>Everything about the kill that shapes its loot.</summary>
public sealed class KillContext
{
    public KillContext(LootMode mode, int stars)
    {
        Mode = mode;
        // Negative star counts are clamped to zero.
        Stars = Math.Max(0, stars);
    }

    public LootMode Mode { get; }
    public int Stars { get; }

    public bool IsBoss { get; set; }
    public bool KeepsLevel { get; set; }        // underleveled beings keep their natural amounts
    public bool MultiplyTrophies { get; set; }  // wildblood_multiply_trophies
    public float DropsLine { get; set; } = 1f;  // Difficulty.DropsLine()
    /// <summary>
    /// Index is the star level. Stars past the end reuse the last value, so 0 then 100 means every
    /// star above the first always rolls.
    /// </summary>
    public IReadOnlyList<float> ExtraRollChance { get; set; } = new[] { 0f, 100f };
    public int MaxExtraRolls { get; set; } = 5;
    public int AmountPerStar { get; set; } = 50;
    public int AmountPerStarBosses { get; set; } = 50;
    public float AspectLoot { get; set; } = 1f;
    public float GildedLoot { get; set; } = 1f;
    public DropMultipliers Multipliers { get; set; } = DropMultipliers.None;
    public int Players { get; set; } = 1;
    public Drop? GildedBonus { get; set; }
    public bool Worthless { get; set; }
    /// <summary>0 when the boss has died before.</summary>
    public int BossTrophyCount { get; set; }
}

/// <summary>
/// The per-kill loot pipeline:
/// 1. Worthless kills drop nothing
/// 2. Boss trophies are set aside
/// 3. The loot mode is applied: scaled, rerolled for extra stars, amount per star, or curated
/// 4. Own rows get the gilded, creature, aspect and boss multipliers; trophies the trophy multiplier
/// 5. The gilded bonus and the boss trophies are added back
///
/// Rows are unique by item.
/// </summary>
public static class LootEngine
{
    public static List<Drop> Apply(IEnumerable<Drop> generated, IReadOnlyList<LootRow> table, KillContext ctx, IDice dice)
    {
        if (generated == null) throw new ArgumentNullException(nameof(generated));
        if (table == null) throw new ArgumentNullException(nameof(table));
        if (ctx == null) throw new ArgumentNullException(nameof(ctx));

        // Zero and negative drops are filtered out before any stage runs. Worthless kills still
        // return an empty list after this.
        var result = generated.Where(d => d.Amount > 0).ToList();
        if (ctx.Worthless) return new List<Drop>();

        // Only the first row for each item counts, so later duplicate rows are ignored.
        var own = table.GroupBy(r => r.Item, StringComparer.Ordinal)
                       .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var heads = new List<string>();

        if (ctx.IsBoss && ctx.BossTrophyCount > 0)
        {
            // Boss trophies are removed here and added back at the end at BossTrophyCount. This
            // keeps them out of rerolls and multipliers.
            heads = table.Where(r => r.Trophy).Select(r => r.Item).Distinct().ToList();
            result.RemoveAll(d => heads.Contains(d.Item));
        }

        // A row is scaled only if it is in the table, not one per player, and not a trophy unless
        // trophies are multiplied.
        bool ours(string item) => own.ContainsKey(item) && !own[item].OnePerPlayer && (ctx.MultiplyTrophies || !own[item].Trophy);

        // Bosses and kills that keep their level are never scaled or rerolled in these two modes.
        // Amount mode still scales bosses.
        var scales = !ctx.IsBoss && !ctx.KeepsLevel;
        switch (ctx.Mode)
        {
            case LootMode.Scaled:
                if (scales)
                    Map(result, d => ours(d.Item) ? LootMath.Scaled(d.Amount, ctx.DropsLine) : d.Amount);
                break;
            case LootMode.Rolled:
                if (scales)
                    Reroll(result, table, ctx, heads, LootMath.ExtraRolls(ctx.ExtraRollChance, ctx.MaxExtraRolls, ctx.Stars, dice), dice);
                break;
            case LootMode.Amount:
                if (!ctx.KeepsLevel)
                {
                    var percent = ctx.IsBoss ? ctx.AmountPerStarBosses : ctx.AmountPerStar;
                    // Stars + 1 is the level, so a zero star kill gets level 1 and no extra
                    // amount.
                    Map(result, d => own.TryGetValue(d.Item, out var row) && row.LevelMultiplier && !row.Trophy && !row.OnePerPlayer
                        ? AmountScaling.CalculateAmount(d.Amount, ctx.Stars + 1, percent, dice)
                        : d.Amount);
                }
                break;
            case LootMode.Curated:
                // Curated mode drops every row the table covers, which leaves only drops from
                // outside the table.
                result.RemoveAll(d => ours(d.Item));
                break;
        }

        // The aspect and boss multipliers apply only to bosses. Example: gilded 2, creature 1.5,
        // non-boss gives 3x.
        var factor = ctx.GildedLoot * ctx.Multipliers.Creature * (ctx.IsBoss ? ctx.AspectLoot * ctx.Multipliers.Boss : 1f);
        Map(result, d =>
        {
            // Drops outside the table and one per player rows keep their amount through every
            // multiplier.
            if (!own.ContainsKey(d.Item) || own[d.Item].OnePerPlayer)
                return d.Amount;
            return own[d.Item].Trophy
                ? LootMath.Scaled(d.Amount, ctx.Multipliers.Trophy)
                : LootMath.Scaled(d.Amount, factor);
        });

        if (ctx.GildedBonus.HasValue)
            Add(result, ctx.GildedBonus.Value.Item, ctx.GildedBonus.Value.Amount);

        foreach (var head in heads)
            Add(result, head, LootMath.Scaled(ctx.BossTrophyCount, ctx.Multipliers.Trophy));

        // A multiplier of zero or less can turn an amount into 0 here, so those entries are
        // dropped.
        result.RemoveAll(d => d.Amount <= 0);
        return result;
    }

    static void Reroll(List<Drop> result, IReadOnlyList<LootRow> table, KillContext ctx, List<string> heads, int rolls, IDice dice)
    {
        for (var c = 0; c < rolls; c++)
            foreach (var row in table)
            {
                if (heads.Contains(row.Item) || row.OnePerPlayer) continue;
                if (!ctx.MultiplyTrophies && row.Trophy) continue;
                Add(result, row.Item, RollRow(row, dice));
            }
    }

    /// <summary>One lottery draw on one row: the row's chance, then its amount range capped at 100.</summary>
    public static int RollRow(LootRow row, IDice dice)
    {
        // Chance is compared against a dice value. A chance of 1 or more always drops, assuming
        // values lie in 0..1.
        if (dice.Value() > row.Chance) return 0;
        // The upper bound is exclusive, hence +1. The result is clamped to 0..100.
        return Math.Min(LootMath.AmountCap, Math.Max(0, dice.Range(row.AmountMin, row.AmountMax + 1)));
    }

    static void Map(List<Drop> result, Func<Drop, int> amount)
    {
        for (var c = 0; c < result.Count; c++)
            result[c] = new Drop(result[c].Item, amount(result[c]));
    }

    // Adds to an existing row (capped at 100, AutoDrops.Drops.Add), else appends it.
    static void Add(List<Drop> result, string item, int amount)
    {
        if (amount <= 0) return;
        for (var c = 0; c < result.Count; c++)
            if (result[c].Item == item)
            {
                // Merging keeps one entry per item and caps the sum at 100.
                result[c] = new Drop(item, Math.Min(LootMath.AmountCap, result[c].Amount + amount));
                return;
            }
        result.Add(new Drop(item, Math.Min(LootMath.AmountCap, amount)));
    }
}
