using System;
using System.Collections.Generic;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Integration;
using ZalraRia.Wildblood.Stars;
using ZalraRia.Wildblood.Traits;

namespace ZalraRia.Wildblood.Adopted.Rules;

/// <summary>
/// The whole of the creature rules: the rule file as read, with the settings folded in.
/// </summary>
public sealed class RuleSet
{
    /// <summary>What every biome starts from.</summary>
    public BiomeRules Defaults { get; set; } = new BiomeRules();

    /// <summary>The biomes the file names; each holds the defaults with its own entries over them.</summary>
    public Dictionary<Biome, BiomeRules> Biomes { get; } = new();

    /// <summary>
    /// Per prefab, the creature's own entries, laid over its biome's rules when it is looked up.
    /// </summary>
    public Dictionary<string, Action<BiomeRules>> Creatures { get; } = new(StringComparer.Ordinal);

    public BossRules Boss { get; set; } = new BossRules();
    public RespawnRules Respawn { get; set; } = new RespawnRules();
    public BreedingRules Breeding { get; set; } = new BreedingRules();
    public LootRules Loot { get; set; } = new LootRules();
    public Dictionary<string, CreatureLootRule> CreatureLoot { get; } = new(StringComparer.Ordinal);

    /// <summary>The native creature rules registered by other plugins, by prefab.</summary>
    public Dictionary<string, CreatureRule> CreatureDefaults { get; } = new(StringComparer.Ordinal);

    /// <summary>A file without a difficulty line is Custom.</summary>
    public Difficulty Difficulty { get; set; } = Difficulty.Custom;

    /// <summary>How creatures (not bosses) come by their stars.</summary>
    public StarMode StarMode { get; set; } = StarMode.Wildblood;

    /// <summary>False: creatures (not bosses) keep the stars the game or another mod gave them.</summary>
    public bool CreatureStars { get; set; } = true;

    public int MaxStars { get; set; } = 8;

    /// <summary>Most mutations one creature carries; 0 is no cap.</summary>
    public int MaxMutations { get; set; } = 1;

    /// <summary>The world's enemy level-up rate scales the star odds.</summary>
    public bool RespectLevelUpRate { get; set; } = true;

    /// <summary>Health and damage rise with distance from the world's centre, by the biome's band.</summary>
    public bool DistanceScaling { get; set; }

    /// <summary>The mutations turned on, one bit each; Piercing, Howling and Binding are off unless turned on.</summary>
    public int Enabled { get; set; } = Wildblood.Traits.Mutations.AllBits
        & ~(Wildblood.Traits.Mutations.Bit(Mutation.Piercing) | Wildblood.Traits.Mutations.Bit(Mutation.Howling) | Wildblood.Traits.Mutations.Bit(Mutation.Binding));

    /// <summary>Custom only, by world tier from 0: multiplies each star count's weight once per star.</summary>
    public float[] StarBoost { get; set; } = { 1f, 1.1f, 1.2f, 1.3f, 1.4f, 1.5f, 1.6f, 1.7f };

    /// <summary>Custom only, by world tier from 0: multiplies every mutation chance.</summary>
    public float[] MutationBoost { get; set; } = { 1f, 1.15f, 1.3f, 1.45f, 1.6f, 1.75f, 1.9f, 2f };

    private readonly Dictionary<(Biome, string), BiomeRules> merged = new();

    public bool IsEnabled(Mutation mutation) => (Enabled & Wildblood.Traits.Mutations.Bit(mutation)) != 0;

    /// <summary>
    /// Whether a creature at this star count keeps the level it came with, so the game's own level
    /// scaling stands in place of the star power: creatures while creature stars are off, bosses
    /// while boss stars are off. A creature at 0 stars has no level to keep.
    /// </summary>
    public bool KeepsLevel(int stars, bool isBoss) => stars > 0 && (isBoss ? !Boss.Enabled : !CreatureStars);

    /// <summary>The biome's rules; an unlisted or modded biome takes the Meadows row.</summary>
    public BiomeRules For(Heightmap.Biome biome) => For(TraitStore.PortableBiome(biome));

    /// <summary>The biome's rules with the creature's own entries laid over them, kept once built.</summary>
    public BiomeRules For(Heightmap.Biome biome, string prefab)
    {
        var portable = TraitStore.PortableBiome(biome);
        if (prefab == null || !Creatures.TryGetValue(prefab, out var own)) return For(portable);
        if (!merged.TryGetValue((portable, prefab), out var rules))
        {
            rules = For(portable).Clone();
            own(rules);
            merged[(portable, prefab)] = rules;
        }
        return rules;
    }

    private BiomeRules For(Biome biome) =>
        Biomes.TryGetValue(biome, out var rules) || Biomes.TryGetValue(Biome.Meadows, out rules) ? rules : Defaults;
}
