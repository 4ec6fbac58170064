using ZalraRia.Wildblood.Adopted.Rules;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Traits;

namespace ZalraRia.Wildblood.Adopted.Scaling;

/// <summary>
/// What a creature's stars and mutations make of its size, health and swing, from its rules.
/// </summary>
public static class StatMath
{
    /// <summary>One plus the star line's growth: the creature defaults make a 2-star creature 1.15 times as big.</summary>
    public static float SizeMultiplier(BiomeRules rules, CreatureTraits traits) => 1f + At(rules.Star.Growth, traits.Stars, 0f);

    /// <summary>
    /// The star line's health times each acting mutation's health field: a 2-star Mad creature
    /// on the creature defaults has 1.95 * 0.5 of its base health.
    /// </summary>
    public static float HealthMultiplier(BiomeRules rules, CreatureTraits traits) =>
        rules.Star.HpAt(traits.Stars) * MutationFactor(rules, traits, "health");

    /// <summary>The star line's swing speed times each acting mutation's attack speed field.</summary>
    public static float SwingSpeed(BiomeRules rules, CreatureTraits traits) =>
        At(rules.Star.SwingSpeed, traits.Stars, 1f) * MutationFactor(rules, traits, "attack speed");

    /// <summary>The star line's speed times each acting mutation's move field: a 2-star Mad creature moves 1.03 * 1.6 times as fast.</summary>
    public static float MoveSpeed(BiomeRules rules, CreatureTraits traits) =>
        At(rules.Star.Speed, traits.Stars, 1f) * MutationFactor(rules, traits, "move");

    private static float MutationFactor(BiomeRules rules, CreatureTraits traits, string field)
    {
        float factor = 1f;
        // A field a mutation has no entry for reads 1, so only the mutations that name it count.
        foreach (Mutation mutation in traits.Active())
            if (traits.Has(mutation)) factor *= Enhance.Stat(rules, traits, mutation, field);
        return factor;
    }

    /// <summary>
    /// As the core's star lines read: past the end the last entry, below 0 the first; an empty
    /// line gives the neutral value.
    /// </summary>
    private static float At(float[] line, int stars, float neutral) =>
        line == null || line.Length == 0 ? neutral : line[System.Math.Min(System.Math.Max(stars, 0), line.Length - 1)];
}
