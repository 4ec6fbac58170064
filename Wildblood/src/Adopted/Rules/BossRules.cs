using System;
using System.Collections.Generic;
using ZalraRia.Wildblood.Bosses;
using ZalraRia.Wildblood.Stars;

namespace ZalraRia.Wildblood.Adopted.Rules;

/// <summary>
/// How bosses roll: their own star table and power, their Aspects, and what their defeats pay.
/// </summary>
public sealed class BossRules
{
    /// <summary>Bosses roll stars on their own table.</summary>
    public bool Enabled { get; set; } = true;

    public float[] StarChances { get; set; } = Array.Empty<float>();

    public StarPower Star { get; set; } = new StarPower();

    public AspectRules Aspects { get; set; } = AspectRules.Default();

    /// <summary>Each Aspect's numbers by field name; a field may hold a list, as Phantom's split points.</summary>
    public Dictionary<Aspect, Dictionary<string, float[]>> AspectPower { get; } = new();

    /// <summary>A defeated boss also drops its material reward.</summary>
    public bool Rewards { get; set; } = true;

    /// <summary>Each defeat makes the boss's next summoning roll more stars.</summary>
    public bool HarderEachKill { get; set; } = true;
}
