using ZalraRia.Wildblood.Loot;

namespace ZalraRia.Wildblood.Adopted.Rules;

/// <summary>What stars do to drops, for every creature the rules do not name.</summary>
public sealed class LootRules
{
    public LootMode Mode { get; set; } = LootMode.Rolled;

    /// <summary>Rolled: percent chance of each extra roll, by star count; the last entry repeats.</summary>
    public float[] ExtraRollChance { get; set; } = { 0f, 100f };

    /// <summary>Most extra rolls per kill; 0 is no cap.</summary>
    public int MaxExtraRolls { get; set; } = 5;

    /// <summary>Multiplies every dropped quantity after the mode.</summary>
    public float GlobalMultiplier { get; set; } = 1f;

    /// <summary>Multiplies a boss's dropped quantities on top of the global one.</summary>
    public float BossMultiplier { get; set; } = 1f;

    public bool MultiplyTrophies { get; set; }
}
