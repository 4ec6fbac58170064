/*
 * Tests the loot engine against a two-row table (a certain Hide and a 10% Trophy) using scripted
 * dice. Each FixedDice is built from a list of draws, and checking its Left count proves how many
 * draws a case consumed as well as what it produced.
 */
using System.Linq;
using ZalraRia.Wildblood.Loot;
using Xunit;

namespace Wildblood.Tests.Core;

public class LootTests
{
    static readonly LootRow[] Table =
    {
        new("Hide", 1f, 1, 1),
        new("Trophy", 0.1f, 1, 1, trophy: true),
    };

    [Fact]
    public void Rolled_mode_rolls_the_table_again_for_each_extra_roll()
    {
        // 2 stars at "0, 100": star 1 and star 2 each read 100, so two extra rolls of Hide
        // (each roll: chance draw, amount draw); the trophy is not multiplied.
        var ctx = new KillContext(LootMode.Rolled, 2) { ExtraRollChance = new[] { 0f, 100f }, MaxExtraRolls = 5 };
        // Two draws settle the extra rolls. Each of the two Hide extra rolls then spends a chance
        // draw and an amount draw, so all six values are used.
        var dice = new FixedDice(0f, 0f, 0f, 0.5f, 0f, 0.5f);
        var drops = LootEngine.Apply(new[] { new Drop("Hide", 1), new Drop("Trophy", 1) }, Table, ctx, dice);
        Assert.Equal(new[] { "Hide x3", "Trophy x1" }, drops.Select(d => d.ToString()));
        Assert.Equal(0, dice.Left);
    }

    [Fact]
    public void Extra_rolls_stop_at_the_cap_and_a_zero_star_kill_gets_none()
    {
        Assert.Equal(2, LootMath.ExtraRolls(new[] { 100f }, 2, 5, new FixedDice(0f, 0f)));
        Assert.Equal(0, LootMath.ExtraRolls(new[] { 100f }, 0, 0, new FixedDice()));
        Assert.Equal(1, LootMath.ExtraRolls(new[] { 0f, 50f }, 0, 2, new FixedDice(0.2f, 0.7f)));
        // A null chance list reads as 100 at any star.
        Assert.Equal(100f, LootMath.ExtraRollChanceAt(null, 3));
    }

    [Fact]
    public void Worthless_boss_trophies_and_multipliers()
    {
        // A worthless kill drops nothing at all, whatever its stars.
        Assert.Empty(LootEngine.Apply(new[] { new Drop("Hide", 4) }, Table, new KillContext(LootMode.Scaled, 3) { Worthless = true }, new FixedDice()));

        // The 2 in DropMultipliers doubles Hide from 3 to 6. Coins are not in the table and keep
        // 7. The boss trophy count replaces the trophy amount, and the trophy moves to the end.
        var boss = new KillContext(LootMode.Scaled, 2)
        {
            IsBoss = true, BossTrophyCount = 2, Multipliers = new DropMultipliers(1f, 2f, 1f),
        };
        var drops = LootEngine.Apply(new[] { new Drop("Hide", 3), new Drop("Trophy", 1), new Drop("Coins", 7) }, Table, boss, new FixedDice());
        Assert.Equal(new[] { "Hide x6", "Coins x7", "Trophy x2" }, drops.Select(d => d.ToString()));

        // DropsLine 1.5 scales 60 to 90, but 80 × 1.5 = 120 is capped at 100.
        var scaled = new KillContext(LootMode.Scaled, 2) { DropsLine = 1.5f };
        Assert.Equal("Hide x90", LootEngine.Apply(new[] { new Drop("Hide", 60) }, Table, scaled, new FixedDice()).Single().ToString());
        Assert.Equal("Hide x100", LootEngine.Apply(new[] { new Drop("Hide", 80) }, Table, scaled, new FixedDice()).Single().ToString());
    }

    [Fact]
    public void Row_roll_misses_above_its_chance_and_caps_its_amount()
    {
        // A draw of 0.6 is above the 0.5 chance, so the row yields 0. A 150 to 200 row is capped
        // at 100, and scaling by NaN gives 0.
        Assert.Equal(0, LootEngine.RollRow(new LootRow("A", 0.5f, 1, 3), new FixedDice(0.6f)));
        Assert.Equal(100, LootEngine.RollRow(new LootRow("A", 1f, 150, 200), new FixedDice(0f, 0f)));
        Assert.Equal(0, LootMath.Scaled(5, float.NaN));
        Assert.Equal(4f, LootMath.PseudoChance(1f, 3, true, false));
    }
}
