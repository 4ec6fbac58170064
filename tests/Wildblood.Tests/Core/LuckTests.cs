/*
 * Tests the luck table text codec, the one-time import of source counters, conversion to native
 * counters, weighted pity arithmetic, the wire form of deltas and killer attribution. Tables are
 * keyed by name, and each row holds a chance and a counter. Most asserts therefore compare
 * (chance, counter) pairs after parsing, applying or storing.
 */
using System;
using System.Collections.Generic;
using ZalraRia.Wildblood.Luck;
using Xunit;

namespace Wildblood.Tests.Core;

public class LuckTests
{
    [Fact]
    public void Table_text_round_trips_skipping_bad_records_and_publish_keeps_the_newest()
    {
        // Malformed records are skipped, and a later record for a name replaces the earlier one.
        // Troll ends at 7 but keeps its first position.
        var table = LuckCodec.Parse("Troll:0.05:3|bad|Neck:0.1:x|Troll:0.05:7|Boar:0.2:1");
        Assert.Equal(2, table.Count);
        Assert.Equal((0.05f, 7), table.Get("Troll"));
        Assert.Equal("Troll:0.05:7|Boar:0.2:1", LuckCodec.Write(table));
        Assert.Equal("Boar:0.2:1", LuckCodec.Publish(table, 12));
        Assert.False(LuckCodec.CanPreserveFormat("Troll:0.5:1"));
        Assert.True(LuckCodec.CanPreserveFormat("Troll:0.05:1|Boar:0.2:0"));

        // After this delta Troll's counter is 0. The flagged delta that follows is refused with
        // InvalidOperationException.
        table.Apply(new LuckDelta("Troll", 0.05f, 9, -1));
        Assert.Equal((0.05f, 0), table.Get("Troll"));
        Assert.Throws<InvalidOperationException>(() => table.Apply(new LuckDelta("Troll", 0.05f, 0, 1, true)));
    }

    [Fact]
    public void Source_counters_import_once_per_world()
    {
        // The source key's text is copied into the storage key once. After that, even an empty
        // stored value blocks a second import.
        var data = new Dictionary<string, string> { [LuckCodec.SourceKey(7)] = "Troll:0.05:3" };
        Assert.True(LuckCodec.ImportOnce(data, 7));
        Assert.Equal("Troll:0.05:3", data[LuckCodec.StorageKey(7)]);
        data[LuckCodec.StorageKey(7)] = "";
        Assert.False(LuckCodec.ImportOnce(data, 7));
        Assert.Equal("wildblood.luck.7", LuckCodec.StorageKey(7));
    }

    [Fact]
    public void Native_counters_convert_and_parse_but_refuse_collisions()
    {
        var table = LuckCodec.Parse("Troll:0.05:3|Boar:0.2:1");
        // The delegate maps each name to a number. Rows that would land on the same native key
        // make conversion fail, as the two 0.05 rows mapped to 0 show below.
        Assert.True(NativeLuckCounters.TryConvert(table, p => p == "Troll" ? 1000 : 2000, out var counters));
        string text = NativeLuckCounters.Write(counters);
        Assert.Equal("1|1050:3|2200:1", text);
        Assert.True(NativeLuckCounters.TryParse(text, out var back));
        Assert.Equal(counters, back);
        Assert.False(NativeLuckCounters.TryConvert(LuckCodec.Parse("A:0.05:1|B:0.05:2"), _ => 0, out _));
        // Parsing refuses duplicate keys and any header other than the 1 that Write emits.
        Assert.False(NativeLuckCounters.TryParse("1|5:1|5:2", out _));
        Assert.False(NativeLuckCounters.TryParse("2|5:1", out _));
        Assert.Equal(21d, NativeLuckCounters.MaximumReset(0.1f));
    }

    [Fact]
    public void Pity_advances_by_weight_and_stores_in_level_buckets()
    {
        // A weight exists at level 9 with the flag on (256), but level 10 has none.
        Assert.True(WeightedPity.TryWeight(9, true, out int weight));
        Assert.Equal(256, weight);
        Assert.False(WeightedPity.TryWeight(10, true, out _));
        // A weight of 4 against 3 remaining reaches zero, so the guarantee fires and the count
        // resets to the full 21. Against 10 it leaves 6. The flag alone also resets, and a
        // negative remaining throws.
        var hit = WeightedPity.Advance(3, 4, false, 21);
        Assert.Equal((21, true), (hit.Remaining, hit.Guarantee));
        var miss = WeightedPity.Advance(10, 4, false, 21);
        Assert.Equal((6, false), (miss.Remaining, miss.Guarantee));
        Assert.Equal(21, WeightedPity.Advance(2, 1, true, 21).Remaining);
        Assert.Throws<ArgumentOutOfRangeException>(() => WeightedPity.Advance(-1, 1, false, 21));

        // A row stored at level 4 (0.05 * 4) counts in units of four.
        var table = LuckCodec.Parse("Troll:0.2:5");
        var sources = new[] { new PitySource("Troll", 0.05f, 1, 1, true) };
        // The level-4 row's counter of 5 counts in units of four: 5 × 4 = 20 at the base chance.
        Assert.True(WeightedPity.TryMerge(table, sources, "Troll", 0.05f, out int? remaining));
        Assert.Equal(20, remaining);
        // Storing 10 writes the base row as 10 and the level-4 row as 10 / 4 = 2.5, which becomes
        // 3.
        Assert.True(WeightedPity.TryStore(table, sources, "Troll", 0.05f, 10));
        Assert.True(table.TryGet("Troll", 0.2f, out var scaled));
        Assert.Equal((0.2f, 3), scaled);
        Assert.Equal((0.05f, 10), table.Get("Troll"));
        Assert.False(WeightedPity.TryMerge(table, new[] { new PitySource("Troll", 0.05f, 1, 2, true) }, "Troll", 0.05f, out _));
    }

    [Fact]
    public void Delta_wire_and_attribution()
    {
        // A flagged delta round-trips through ToWire. TryParse refuses the unknown trailing field
        // and a step of -2.
        Assert.True(LuckDelta.TryParse(new LuckDelta("Troll", 0.05f, 2, -1, true).ToWire(), out var delta));
        Assert.Equal(new LuckDelta("Troll", 0.05f, 2, -1, true), delta);
        Assert.False(LuckDelta.TryParse("Troll:0.05:2:-1:w2", out _));
        Assert.False(LuckDelta.TryParse("Troll:0.05:2:-2", out _));

        // A player kill credits that player, and an environment kill credits nobody. A tame with
        // nearby owner 5 credits 5. For an owner not in range, credit goes to the nearest player,
        // 6 at distance 1. With nobody inside 0.5, nobody is credited.
        var near = new[] { new NearbyPlayer(5, 3f), new NearbyPlayer(6, 1f) };
        Assert.Equal(9, KillerAttribution.Resolve(KillFacts.ByPlayer(9), near, 10f));
        Assert.Null(KillerAttribution.Resolve(KillFacts.Environment, near, 10f));
        Assert.Equal(5, KillerAttribution.Resolve(KillFacts.ByTame(5), near, 10f));
        Assert.Equal(6, KillerAttribution.Resolve(KillFacts.ByTame(99), near, 10f));
        Assert.Null(KillerAttribution.Resolve(KillFacts.ByTame(null), near, 0.5f));
    }
}
