/*
 * Host tests for creature stars. They check that spawn rolls rise with distance and world tier,
 * and that a starred creature gets scaled health, damage, size and look and keeps them across a
 * reload. Protected prefabs must stay with the game's own level, starred creatures must swing
 * faster, and a boss key must announce the world tier. Each host test changes settings through the
 * plugin's config entries and drives the game with console commands. The last tests call the tier,
 * preset and scaling math directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using ZalraRia.Wildblood.Adopted.Rules;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Scaling;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Stars;
using ZalraRia.Wildblood.Traits;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;
using WildbloodPlugin = ZalraRia.Wildblood.Runtime.Plugin;

namespace Wildblood.Tests;

/// <summary>Creature stars, their scaling and swing, and the world tier, through the host.</summary>
[Collection("Host")]
public class CreatureTests
{
    /// <summary>
    /// Writes the value through the plugin's config entry for the given setting.
    /// </summary>
    private static void Set<T>(WildbloodSetting<T> setting, T value) =>
        WildbloodPlugin.Settings.Entry(setting).BoxedValue = value;

    /// <summary>
    /// Unity's object check drops destroyed characters before the dead check and the prefab name
    /// are read.
    /// </summary>
    private static List<Character> All(string prefab) =>
        Character.GetAllCharacters().Where(c => c && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == prefab).ToList();

    /// <summary>The mean stars of a fresh batch of deer (which never attack) spawned where the player stands.</summary>
    private static double MeanStars(HostFixture host, int count)
    {
        var before = All("Deer");
        host.Run("spawn Deer " + count);
        var batch = All("Deer").Except(before).ToList();
        Assert.Equal(count, batch.Count);
        host.Run("killall 20");
        // A creature's stars are its level minus one.
        return batch.Average(deer => deer.GetLevel() - 1);
    }

    [Fact]
    public void Spawns_roll_more_stars_further_out_and_at_a_higher_world_tier()
    {
        using var host = new HostFixture();
        Set(WildbloodSettings.Stars.Difficulty, Difficulty.VeryHard);
        // No modifier rolls: one that acts (Deathward, Blamer...) would change the batches.
        Set(WildbloodSettings.Traits.CreatureModifiers, ZalraRia.Wildblood.Traits.ModifierCap.Off);
        // Spawns off and a fixed seed keep the three batches comparable from run to run.
        host.Run("spawns off");
        host.Run("wait 3");
        UnityEngine.Random.InitState(7);

        double meadows = MeanStars(host, 30);
        // The second batch spawns 5500 out along x, far from the centre.
        host.Run("goto 5500 0");
        double mistlands = MeanStars(host, 30);
        host.Run("goto 0 0");
        // Back at the centre, the four listed boss keys raise the world tier to 4.
        foreach (string key in new[] { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon" }) host.Run("setkey " + key);
        double hardened = MeanStars(host, 30);

        // Each case must beat the first batch by more than half a star on average.
        Assert.True(mistlands > meadows + 0.5, $"Mistlands {mistlands}, Meadows {meadows}");
        Assert.True(hardened > meadows + 0.5, $"tier 4 {hardened}, tier 0 {meadows}");
    }

    [Fact]
    public void A_starred_creature_has_its_health_damage_size_and_look_scaled_and_keeps_them_across_a_reload()
    {
        using var host = new HostFixture();
        Set(WildbloodSettings.Stars.Difficulty, Difficulty.Custom);
        Set(WildbloodSettings.General.TraitsEnabled, false);
        string rules = Path.Combine(host.Root, "BepInEx", "config", "Cyribex", "wildblood", "rules.yml");
        // Rewrites the shipped Meadows row so every roll lands on 2 stars. The search text must
        // match the shipped file exactly, or Replace changes nothing.
        File.WriteAllText(rules, File.ReadAllText(rules).Replace(
            "  - match: Meadows\n    star chances:    [73, 10, 10, 5, 1, 1]", "  - match: Meadows\n    star chances:    [0, 0, 100]"));
        host.Run("spawns off");
        host.Run("wait 3");
        var hits = new List<float>();
        // Records every blow the player takes, so the first can be checked against the damage
        // multiplier.
        Player.m_localPlayer.m_onDamaged += (damage, attacker) => hits.Add(damage);

        host.Run("spawn Greydwarf");
        host.Run("wait 2");

        Character dwarf = All("Greydwarf").Single();
        dwarf.GetComponentInChildren<LevelEffects>().GetColorChanges(out float hue, out _, out _);
        // Two stars on the shipped star power: health 1.95, damage 1.3, growth 0.15, the second look.
        Assert.Equal((3, 78f, 1.15f, -0.1f), (dwarf.GetLevel(), dwarf.GetMaxHealth(), dwarf.transform.localScale.x, hue));
        // 13 fits a base blow of 10 raised by 1.3, just as 78 is 40 × 1.95 and 1.15 is 1 plus the
        // growth.
        Assert.Equal(13f, hits.First(), 3);
        host.Run("reload");
        dwarf = All("Greydwarf").Single();
        // After the reload the level, health and size are unchanged; the hue is not checked again.
        Assert.Equal((3, 78f, 1.15f), (dwarf.GetLevel(), dwarf.GetMaxHealth(), dwarf.transform.localScale.x));
        // Inspect names the prefab, its stars and its biome.
        Assert.StartsWith("Greydwarf (Greydwarf) 2★ Meadows", host.Run("wildblood inspect"));
    }

    [Fact]
    public void A_protected_prefab_keeps_the_games_level_and_gets_no_controller()
    {
        using var host = new HostFixture();
        Set(WildbloodSettings.General.ProtectedPrefabs, "Greydwarf");
        host.Run("spawns off");

        // Asks the game directly for level 3.
        host.Run("spawn Greydwarf 1 3");

        Character dwarf = All("Greydwarf").Single();
        Assert.Null(dwarf.GetComponent<EliteController>());
        // No EliteController and 120 health show the game's own level 3, not the 78 that star
        // power gave above.
        Assert.Equal((3, 120f), (dwarf.GetLevel(), dwarf.GetMaxHealth()));
    }

    [Fact]
    public void A_starred_creature_swings_faster()
    {
        using var host = new HostFixture();
        Set(WildbloodSettings.Cheats.CreatureCommands, true);
        // No modifier rolls: Attack Speed or Swift would change the swings timed here.
        Set(WildbloodSettings.Traits.CreatureModifiers, ZalraRia.Wildblood.Traits.ModifierCap.Off);
        host.Run("spawns off");
        var swings = new List<(Character By, float At)>();
        Player.m_localPlayer.m_onDamaged += (damage, attacker) => swings.Add((attacker, UnityEngine.Time.time));

        // Spawns a Neck with the given stars and times its first two blows on the player. Fewer
        // than two blows within the wait makes the index throw.
        float Interval(string stars)
        {
            host.Run("wildblood spawn Neck " + stars);
            host.Run("wait 3");
            Character neck = All("Neck").Single();
            var at = swings.Where(s => ReferenceEquals(s.By, neck)).Select(s => s.At).ToList();
            host.Run("killall");
            return at[1] - at[0];
        }

        float plain = Interval("0"), starred = Interval("8");

        // Eight stars swing 1.25 times as fast on the shipped star power.
        Assert.True(starred < plain * 0.85f, $"8 stars {starred}s, none {plain}s");
    }

    [Fact]
    public void A_boss_key_raises_the_world_tier_announces_it_and_shows_it_on_the_hud_line()
    {
        using var host = new HostFixture();

        string seen = host.Run("setkey defeated_eikthyr");

        // The console output of setkey carries the announcement.
        Assert.Contains("The world hardens: tier 1.", seen);
        // The HUD line is resolved as a capability by name and version, and its first item holds
        // the tier text.
        Assert.True(CruciblePlugin.Services.Capabilities.TryResolve("cyribex.wildblood.hud", new Version(1, 0), out Func<Tuple<string, string>> hud));
        Assert.Equal("World tier 1", hud().Item1);
        // The same key again, or a key the list does not name, raises nothing.
        Assert.DoesNotContain("hardens", host.Run("setkey defeated_eikthyr") + host.Run("setkey defeated_troll"));
    }

    [Fact]
    public void The_tier_counts_the_listed_keys_set_unless_pinned_or_switched_off()
    {
        Func<string, bool> set = key => key == "defeated_gdking" || key == "defeated_eikthyr";

        // Key names compare without regard to case, and defeated_dragon is not set, so two of the
        // three count.
        Assert.Equal(2, WorldTier.Compute(true, "Defeated_Eikthyr, defeated_gdking, defeated_dragon", -1, set));
        // A pin of 0 holds the tier at 0, while -1 leaves it free. With the tier switched off it
        // stays 0 even under a pin of 3.
        Assert.Equal(0, WorldTier.Compute(true, "defeated_eikthyr", 0, set));
        Assert.Equal(0, WorldTier.Compute(false, "defeated_eikthyr", 3, set));
        // The same tier before and after is no hardening.
        Assert.False(WorldTier.Hardened(2, 2));
    }

    [Fact]
    public void A_preset_cell_caps_the_biome_row_and_leans_it_by_tier()
    {
        // The Meadows row [73, 10, 10, 5, 1, 1] capped at 2 stars folds the tail into the last
        // slot: 10 + 5 + 1 + 1 = 17.
        Assert.Equal(new[] { 73f, 10f, 17f }, PresetCell.For(Difficulty.Medium, 0, PresetTables.Rank(Heightmap.Biome.Meadows)).Weights);
        // Medium past the Meadows boss by three tiers caps at 5; the Ocean has no boss and stays at 2.
        Assert.Equal(6, PresetCell.For(Difficulty.Medium, 3, 0).Weights.Length);
        Assert.Equal(3, PresetCell.For(Difficulty.Medium, 3, PresetTables.Rank(Heightmap.Biome.Ocean)).Weights.Length);
        // The expected chance is the product 2.5 × 1.1 × 1.3, about 3.575.
        Assert.Equal(2.5f * 1.1f * 1.3f, PresetCell.For(Difficulty.VeryHard, 2, 0).Mutation, 3);
    }

    [Fact]
    public void Scaling_reads_the_star_lines_the_mutations_and_the_distance_band()
    {
        var rules = RuleParser.Parse("difficulty: Medium\n").Rules.For(Heightmap.Biome.Meadows);
        // Two stars with the Mad mutation.
        var mad = new CreatureTraits(2, Mutations.Bit(Mutation.Mad));

        Assert.Equal(1.15f, StatMath.SizeMultiplier(rules, mad), 3);
        // Mad halves the 2-star health of 1.95 and multiplies the 1.05 swing by 1.5, while size
        // keeps its 2-star 1.15.
        Assert.Equal(1.95f * 0.5f, StatMath.HealthMultiplier(rules, mad), 3);
        Assert.Equal(1.05f * 1.5f, StatMath.SwingSpeed(rules, mad), 3);
        // At 2500 from the centre health gets 1.16. Far past the band, damage stops at 1.15, and a
        // NaN distance leaves 1.
        Assert.Equal(1.16f, DistanceScaling.Multiplier(2500f, DistanceScaling.DefaultBand, DistanceScaling.Health), 3);
        Assert.Equal(1.15f, DistanceScaling.Multiplier(99999f, DistanceScaling.DefaultBand, DistanceScaling.Damage), 3);
        Assert.Equal(1f, DistanceScaling.Multiplier(float.NaN, DistanceScaling.DefaultBand, DistanceScaling.Health));
    }
}
