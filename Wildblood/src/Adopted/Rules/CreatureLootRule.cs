using System.Collections.Generic;

namespace ZalraRia.Wildblood.Adopted.Rules;

/// <summary>One creature's own loot rule, matched by prefab name.</summary>
public sealed class CreatureLootRule
{
    /// <summary>Its own drop multipliers by star count, in place of the biome's; null when unset.</summary>
    public float[] Drops { get; set; }

    /// <summary>Null follows the loot rules.</summary>
    public bool? MultiplyTrophies { get; set; }

    /// <summary>Rows that replace or remove rows of its drop table.</summary>
    public List<DropRule> Overrides { get; } = new();

    /// <summary>Rows added to its drop table.</summary>
    public List<DropRule> Extras { get; } = new();
}
