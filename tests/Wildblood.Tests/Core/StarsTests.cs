/*
 * Unit tests for the star core, run without the game host: the star roll and the spawn sources
 * that skip it, how weights are rated and capped, the preset caps by difficulty and tier, health
 * from star power, and the coordinator that writes and restores per-player scaling. All randomness
 * comes through FixedDice, which hands out queued draws. Every roll here is therefore fixed, and a
 * test can check how many draws were used.
 */
using ZalraRia.Wildblood.Stars;
using Xunit;

namespace Wildblood.Tests.Core;

public class StarsTests
{
    /// <summary>
    /// Builds a Wildblood-mode request with both flags false, the given level and weights, and a
    /// cap of 8 stars unless one is passed.
    /// </summary>
    static StarRequest Request(SpawnSource source, float[] weights, int maxStars = 8, int level = 1) =>
        new(StarMode.Wildblood, source, false, false, level, weights, maxStars);

    [Fact]
    public void Roll_picks_from_weights_capped_at_max_stars()
    {
        // [60, 30, 8, 2] capped at 1 is [60, 40]; a draw of 0.99 lands on 1 star.
        var dice = new FixedDice(0.99f);
        Assert.Equal(new StarDecision(1, true), StarRoller.Decide(Request(SpawnSource.Natural, new[] { 60f, 30f, 8f, 2f }, 1), dice));
        // A Left of zero shows the roll used exactly the one queued draw.
        Assert.Equal(0, dice.Left);
    }

    [Fact]
    public void Sources_that_keep_their_level_and_protected_or_off_never_roll()
    {
        float[] weights = { 0f, 100f };
        // This dice holds no draws, so each decision below is expected without any roll. A kept
        // level of 3 reads as 2 stars.
        var none = new FixedDice();
        foreach (var source in new[] { SpawnSource.RiftContinuation, SpawnSource.RiftPortal, SpawnSource.RiftPack,
                     SpawnSource.Guardian, SpawnSource.ChestGuardian, SpawnSource.ChestPack })
            Assert.Equal(new StarDecision(2, false), StarRoller.Decide(Request(source, weights, level: 3), none));
        var request = Request(SpawnSource.Natural, weights, level: 3);
        Assert.Equal(new StarDecision(0, false), StarRoller.Decide(request.With(StarMode.Off, 3), none));
        Assert.Equal(new StarDecision(0, false), StarRoller.Decide(request.With(StarMode.Wildblood, 3, protectedPrefab: true), none));
        Assert.Equal(new StarDecision(2, false), StarRoller.Decide(request.With(StarMode.KeepExisting, 3), none));
        // A continuing rift still scales with distance; the other placed sources do not.
        Assert.True(DistanceScaling.Active(true, SpawnSource.RiftContinuation));
        Assert.False(DistanceScaling.Active(true, SpawnSource.ChestPack));
    }

    [Fact]
    public void Effective_weights_rate_before_cap()
    {
        // The figures fit rating first: [10, 5, 1] at rate 2 becomes [10, 10, 2], and capping at 1
        // folds the tail into the last slot, 10 + 2 = 12.
        Assert.Equal(new[] { 10f, 12f }, StarWeights.Effective(new[] { 10f, 5f, 1f }, 1, true, 2f));
        // A NaN rate leaves the weights as they were.
        Assert.Equal(new[] { 10f, 5f, 1f }, StarWeights.LevelUpRate(new[] { 10f, 5f, 1f }, float.NaN));
        Assert.Null(StarWeights.Resolve(null, new float[0], null, null));
    }

    [Fact]
    public void Preset_caps_rise_with_the_tiers_past_the_biome_boss()
    {
        // Medium at tier 3 caps at 4 with a third argument of 1, but stays at 2 when that argument
        // is -1.
        Assert.Equal(4, PresetCaps.Cap(Difficulty.Medium, 3, 1));
        Assert.Equal(2, PresetCaps.Cap(Difficulty.Medium, 3, -1));
        Assert.Equal(5, PresetCaps.Cap(Difficulty.VeryHard, 9, 0));
        Assert.Equal(1.43f, PresetCaps.Lean(Difficulty.VeryHard, 2, 0), 3);
        // Extreme never caps under 5, boss down or not.
        for (int t = 0; t <= 8; t++)
            Assert.True(PresetCaps.Cap(Difficulty.Extreme, t, t) >= 5 && PresetCaps.Cap(Difficulty.Extreme, t, -1) >= 5);
    }

    [Fact]
    public void Health_reads_the_star_power_line_and_repeats_its_last_entry()
    {
        // A base of 100 gives 195 on the creature line at 2 stars and 760 on the boss line at 8.
        // An empty StarPower leaves 100 unscaled.
        Assert.Equal(195f, StarMath.MaxHealth(100f, StarPowerDefaults.Creatures(), 2), 3);
        Assert.Equal(760f, StarMath.MaxHealth(100f, StarPowerDefaults.Bosses(), 8), 3);
        Assert.Equal(100f, StarMath.MaxHealth(100f, new StarPower(), 4), 3);
        // A level is one more than its stars, and levels below 1 clamp to 0 stars.
        Assert.Equal(2, StarMath.StarsOfLevel(3));
        Assert.Equal(0, StarMath.StarsOfLevel(-2));
    }

    [Fact]
    public void Player_scaling_writes_once_restores_baseline_and_yields_to_outside_writes()
    {
        var baseline = new PlayerScalingValues(0f, 0f, 1);
        // Going by the assert, 300 resolves to 2 per player, a NaN damage input to 0, and 40
        // players are held to 25.
        var desired = PlayerScaling.Resolve(300f, float.NaN, 40);
        Assert.Equal((2f, 0f, 25), (desired.HealthPerPlayer, desired.DamagePerPlayer, desired.MaxPlayers));

        var coordinator = new PlayerScalingCoordinator();
        // The first step with scaling on writes the desired values.
        var first = coordinator.Step(true, false, baseline, desired);
        Assert.True(first.Write);
        // Restore hands back the baseline once. A second Restore finds nothing to undo and writes
        // nothing.
        var restore = coordinator.Restore(desired);
        Assert.True(restore.Write);
        Assert.True(PlayerScaling.Same(baseline, restore.Values));
        Assert.False(coordinator.Restore(desired).Write);

        coordinator.Step(true, false, baseline, desired);
        var other = new PlayerScalingValues(0.1f, 0.1f, 3);
        // Values other than the ones it wrote count as an outside write. The coordinator then
        // stops writing and keeps yielding on later steps.
        var seen = coordinator.Step(true, false, other, desired);
        Assert.False(seen.Write);
        Assert.Equal(PlayerScalingYieldReason.ExternalWrite, seen.StartedYield);
        Assert.False(coordinator.Step(true, false, other, desired).Write);

        var named = new PlayerScalingCoordinator();
        named.Step(true, false, baseline, desired);
        // With the second flag set it writes once more and starts yielding with the NamedMod
        // reason.
        var aside = named.Step(true, true, desired, desired);
        Assert.True(aside.Write);
        Assert.Equal(PlayerScalingYieldReason.NamedMod, aside.StartedYield);
    }
}
