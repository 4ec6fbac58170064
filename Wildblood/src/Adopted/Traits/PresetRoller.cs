/*
 * Rolls stars from a preset cell picked by difficulty, tier and biome rank, then rolls a
 * star-scaled mutation chance and, on success, picks one eligible mutation weighted by the biome
 * rule chances.
 */
using ZalraRia.Wildblood.Adopted.Rules;
using ZalraRia.Wildblood.Adopted.Util;
using ZalraRia.Wildblood.Runtime;
using ZalraRia.Wildblood.Stars;
using ZalraRia.Wildblood.Traits;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Traits;

/// <summary>
/// Rolls a spawned creature's stars and mutation from the preset weightings.
/// </summary>
public static class PresetRoller
{
    public static CreatureTraits Roll(
        BiomeRules rules,
        RuleSet ruleSet,
        int tier,
        Heightmap.Biome biome,
        int barred)
    {
        var cell = PresetCell.For(ruleSet.Difficulty, tier, PresetTables.Rank(biome));
        var weights = StarWeights.Effective(cell.Weights, ruleSet.MaxStars, ruleSet.RespectLevelUpRate, Game.m_enemyLevelUpRate);

        var stars = ruleSet.CreatureStars ? UnityDice.Instance.PickWeighted(weights) : 0;
        // Each star adds a quarter of the cell's base chance: a base of 20 with 2 stars gives 20 ×
        // 1.5 = 30 percent, capped at 100.
        var chance = Mathf.Min(100f, cell.Mutation * (1f + 0.25f * stars));

        var mask = Dice.Percent(chance) ? PickOne(rules, ruleSet, stars, barred) : 0;
        return new CreatureTraits(stars, mask) { Tier = tier };
    }

    private static int PickOne(BiomeRules rules, RuleSet ruleSet, int stars, int barred)
    {
        var mutations = MutationCatalog.InOrder;
        var eligible = new float[mutations.Length];
        var total = 0f;
        for (var i = 0; i < mutations.Length; i++)
        {
            // Mutations that may not roll weigh 0, and negative rule chances are clamped to 0.
            eligible[i] = TraitRoller.MayRoll(mutations[i], ruleSet.Enabled, barred)
                ? Mathf.Max(0f, rules.ChanceOf(mutations[i], stars))
                : 0f;
            total += eligible[i];
        }

        // When no mutation has weight, none is given; otherwise the mask holds exactly one bit, at
        // the picked mutation's value.
        return total <= 0f ? 0 : 1 << (int)mutations[UnityDice.Instance.PickWeighted(eligible)];
    }
}
