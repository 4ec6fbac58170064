using System;
using System.Collections.Generic;
using ZalraRia.Wildblood.Stars;
using ZalraRia.Wildblood.Traits;

namespace ZalraRia.Wildblood.Adopted.Rules;

/// <summary>
/// The rules of one biome, or of the defaults every biome starts from: star odds and power, and
/// each mutation's chance and power. The mutation chances are the core's <see cref="BiomeTraitRules"/>.
/// </summary>
public sealed class BiomeRules
{
    /// <summary>Percent chance of each star count, from 0 stars (Custom difficulty only).</summary>
    public float[] StarChances { get; set; } = Array.Empty<float>();

    public StarPower Star { get; set; } = new StarPower();

    /// <summary>How much stronger a mutation is on a creature of five stars or more.</summary>
    public float LargeStarPower { get; set; } = 1f;

    /// <summary>The chance ladders the trait roller reads.</summary>
    public BiomeTraitRules TraitRules { get; private set; } = new BiomeTraitRules(Array.Empty<float>());

    /// <summary>
    /// The general chance of each mutation by star count. Setting it keeps the mutations' own
    /// ladders.
    /// </summary>
    public float[] MutationChance
    {
        get => TraitRules.MutationChance;
        set => TraitRules = WithLadder(value, TraitRules.MutationChances);
    }

    /// <summary>Mutations whose chance ladder replaces the general one.</summary>
    public Dictionary<Mutation, float[]> MutationChances => TraitRules.MutationChances;

    /// <summary>Each mutation's numbers by field name.</summary>
    public Dictionary<Mutation, Dictionary<string, float>> MutationPower { get; } = new();

    /// <summary>Each mutation's effect and item names by field name.</summary>
    public Dictionary<Mutation, Dictionary<string, string>> MutationPrefabs { get; } = new();

    /// <summary>
    /// The distance band [damage step, health step, step meters, max steps] read while the
    /// Distance Scaling setting is on.
    /// </summary>
    public float[] DistanceScaling { get; set; } = Stars.DistanceScaling.DefaultBand;

    /// <summary>The field's number, else the shipped one, else a neutral 1.</summary>
    public float PowerOf(Mutation mutation, string field) =>
        MutationPower.TryGetValue(mutation, out var power) && power.TryGetValue(field, out float value)
            ? value
            : RuleDefaults.Power(mutation, field);

    /// <summary>The field's effect or item name, else the shipped one, else empty.</summary>
    public string PrefabOf(Mutation mutation, string field) =>
        MutationPrefabs.TryGetValue(mutation, out var names) && names.TryGetValue(field, out string value)
            ? value
            : RuleDefaults.Prefab(mutation, field);

    public float ChanceOf(Mutation mutation, int stars) => TraitRules.ChanceOf(mutation, stars);

    /// <summary>
    /// A copy whose tables can be changed without touching this one; the arrays, which are never
    /// written in place, are shared.
    /// </summary>
    public BiomeRules Clone()
    {
        var copy = new BiomeRules
        {
            StarChances = StarChances,
            Star = new StarPower { Growth = Star.Growth, Hp = Star.Hp, Attack = Star.Attack, SwingSpeed = Star.SwingSpeed, Speed = Star.Speed, Drops = Star.Drops },
            LargeStarPower = LargeStarPower,
            TraitRules = WithLadder(MutationChance, MutationChances),
            DistanceScaling = DistanceScaling
        };
        foreach (var pair in MutationPower) copy.MutationPower[pair.Key] = new Dictionary<string, float>(pair.Value);
        foreach (var pair in MutationPrefabs) copy.MutationPrefabs[pair.Key] = new Dictionary<string, string>(pair.Value);
        return copy;
    }

    private static BiomeTraitRules WithLadder(float[] ladder, Dictionary<Mutation, float[]> own)
    {
        var rules = new BiomeTraitRules(ladder ?? Array.Empty<float>());
        foreach (var pair in own) rules.MutationChances[pair.Key] = pair.Value;
        return rules;
    }
}
