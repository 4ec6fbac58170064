/*
 * Immutable set of three float loot multipliers with value equality, where None is 1 for all
 * three.
 */
using System;

namespace ZalraRia.Wildblood.Loot;

/// <summary>Creature, boss and trophy loot multipliers.</summary>
public readonly struct DropMultipliers : IEquatable<DropMultipliers>
{
    public static DropMultipliers None { get; } = new DropMultipliers(1f, 1f, 1f);

    public DropMultipliers(float creature, float boss, float trophy)
    {
        Creature = creature;
        Boss = boss;
        Trophy = trophy;
    }

    public float Creature { get; }
    public float Boss { get; }
    public float Trophy { get; }
    /// <summary>
    /// Uses exact float comparison, so a multiplier of 1.0000001 already counts as not None.
    /// </summary>
    public bool IsNone => Equals(None);

    /// <summary>
    /// float.Equals, unlike ==, treats NaN as equal to NaN, so equality stays reflexive and agrees
    /// with GetHashCode.
    /// </summary>
    public bool Equals(DropMultipliers other) =>
        Creature.Equals(other.Creature) && Boss.Equals(other.Boss) && Trophy.Equals(other.Trophy);
    public override bool Equals(object obj) => obj is DropMultipliers other && Equals(other);
    public override int GetHashCode() => (Creature, Boss, Trophy).GetHashCode();
    public override string ToString() => "creature x" + Creature + ", boss x" + Boss + ", trophy x" + Trophy;
}
