/*
 * Tests the rule file in two ways. RuleParser.Parse is fed inline text to check how entries lie
 * over the shipped defaults and how faults are reported by line. A running host has its rules.yml
 * rewritten on disk or its settings changed, and the test then inspects RuleState.Active. Each
 * host test builds its own HostFixture, and the "Host" collection keeps them from running at the
 * same time.
 */
using System.IO;
using System.Linq;
using Xunit;
using ZalraRia.Wildblood.Adopted.Rules;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Stars;
using ZalraRia.Wildblood.Traits;
using WildbloodPlugin = ZalraRia.Wildblood.Runtime.Plugin;

namespace Wildblood.Tests;

/// <summary>The rule file: read over the defaults, its faults named by line, the settings folded in.</summary>
public class RuleParserTests
{
    [Fact]
    public void Biome_and_creature_entries_lay_over_the_defaults_and_unknown_names_are_warned()
    {
        var parsed = RuleParser.Parse(
            "defaults:\n  mutation chance: [10]\n" +
            "biomes:\n  - match: Swamp\n    star chances: [0, 100]\n" +
            "creatures:\n  - match: Bat\n    mutation chances:\n      Mad: [0]\n      Bogus: [5]\n");

        Assert.Empty(parsed.Errors);
        Assert.Equal("line 10: unknown mutation 'bogus'.", Assert.Single(parsed.Warnings));
        // Swamp takes its star chances from its biome entry but keeps the mutation chance of 10
        // from the defaults. The Bat entry inside Swamp lowers Mad to 0 for Bats alone.
        var swamp = parsed.Rules.For(Heightmap.Biome.Swamp);
        Assert.Equal(new[] { 0f, 100f }, swamp.StarChances);
        Assert.Equal(10f, swamp.ChanceOf(Mutation.Mad, 0));
        Assert.Equal(0f, parsed.Rules.For(Heightmap.Biome.Swamp, "Bat").ChanceOf(Mutation.Mad, 0));
        // The Devouring ladder of the shipped defaults stays where the file says nothing of it.
        Assert.Equal(1.2f, swamp.ChanceOf(Mutation.Devouring, 2));
    }

    /// <summary>
    /// The second case indents 'star chances' by three spaces instead of four, which puts the fault
    /// at column 4. Only the start of each message is fixed.
    /// </summary>
    [Theory]
    [InlineData("biomes:\n  - match: Swamp\n    star chances: [1, x]\n", "line 3: 'x' is not a number.")]
    [InlineData("difficulty: Hard\nbiomes:\n  - match: Swamp\n   star chances: [1]\n", "line 4, column 4: ")]
    public void A_faulty_file_gives_no_rules_and_names_the_line(string text, string error)
    {
        var parsed = RuleParser.Parse(text);

        Assert.Null(parsed.Rules);
        Assert.StartsWith(error, Assert.Single(parsed.Errors));
    }
}

[Collection("Host")]
public class RuleFileTests
{
    private static string RulesPath(HostFixture host) =>
        Path.Combine(host.Root, "BepInEx", "config", "Cyribex", "wildblood", "rules.yml");

    private static void Set<T>(WildbloodSetting<T> setting, T value) =>
        WildbloodPlugin.Settings.Entry(setting).BoxedValue = value;

    [Fact]
    public void An_edited_rule_file_changes_the_next_spawns()
    {
        using var host = new HostFixture();
        Set(WildbloodSettings.Stars.Difficulty, Difficulty.Custom);
        // No mutations, so none changes the health or eats another.
        Set(WildbloodSettings.General.TraitsEnabled, false);
        string shipped = File.ReadAllText(RulesPath(host));
        // Meadows chances of [0, 0, 100] put every roll on the third entry, two stars, so every
        // Greydwarf should be level 3. The searched text must match the shipped line exactly, or
        // the file stays as it was.
        File.WriteAllText(RulesPath(host), shipped.Replace(
            "  - match: Meadows\n    star chances:    [73, 10, 10, 5, 1, 1]", "  - match: Meadows\n    star chances:    [0, 0, 100]"));
        // Natural spawning is stopped before the wait so that the wait lets the host adopt the
        // rewritten file before anything spawns.
        host.Run("spawns off");
        host.Run("wait 3");

        host.Run("spawn Greydwarf 5");
        string[] creatures = host.Run("nearby 10").Split('\n').Where(line => line.StartsWith("Greydwarf")).ToArray();

        Assert.Equal(5, creatures.Length);
        Assert.All(creatures, line => Assert.StartsWith("Greydwarf lvl 3 hp 78/78", line));
    }

    [Fact]
    public void A_broken_rule_file_keeps_the_last_good_rules()
    {
        using var host = new HostFixture();
        var adopted = RuleState.Active;
        // The unreadable 'x' fails the parse, so after the wait the very same rules object must
        // still be active.
        File.WriteAllText(RulesPath(host), "biomes:\n  - match: Meadows\n    star chances: [0, x]\n");
        host.Run("wait 3");

        Assert.Same(adopted, RuleState.Active);
    }

    [Fact]
    public void The_settings_fold_into_the_adopted_rules()
    {
        using var host = new HostFixture();
        Set(WildbloodSettings.Stars.StarMode, StarMode.KeepExisting);
        Set(WildbloodSettings.Stars.MaxStars, 3);
        host.Run("wait 3");

        var rules = RuleState.Active;
        Assert.False(rules.CreatureStars);
        Assert.Equal(3, rules.MaxStars);
        // Creatures keep the level the game gave them, so it scales as the game scales it.
        Assert.True(rules.KeepsLevel(2, false));
    }
}
