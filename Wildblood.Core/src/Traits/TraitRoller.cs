/*
 * Rolls a creature's mutations and modifiers on caller-supplied dice. The custom path rolls each
 * mutation on its own, then trims the picks to a limit. The preset path makes one gated roll, then
 * picks a single mutation by weight. Modifiers take at most one per group, then are trimmed to the
 * cap's count. Mutations come back as a bit mask, modifiers as a sorted list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Wildblood.Traits;

public static class TraitRoller
{
    public static int RollMutationsCustom(
        BiomeTraitRules rules,
        int stars,
        int enabled,
        int barred,
        float boost,
        int maxMutations,
        IDice dice)
    {
        List<Mutation> chosen = new();
        foreach (Mutation mutation in Mutations.InOrder)
        {
            // The chance scales with boost, with a negative boost counting as zero, and is capped
            // at 100 percent.
            float rate = Math.Min(100f, rules.ChanceOf(mutation, stars) * Math.Max(0f, boost));
            // MayRoll is tested first, so a disallowed mutation consumes no dice roll.
            if (MayRoll(mutation, enabled, barred) && dice.Percent(rate))
            {
                chosen.Add(mutation);
            }
        }

        // A limit of zero or less means unlimited. Over the limit, a Fisher-Yates shuffle decides
        // at random which picks survive, rather than keeping them in roll order.
        if (maxMutations > 0 && chosen.Count > maxMutations)
        {
            for (int i = chosen.Count - 1; i > 0; i--)
            {
                int j = dice.Range(0, i + 1);
                (chosen[i], chosen[j]) = (chosen[j], chosen[i]);
            }

            chosen.RemoveRange(maxMutations, chosen.Count - maxMutations);
        }

        return Mutations.Mask(chosen);
    }

    public static float PresetRate(float cellRate, int stars)
    {
        // For example, a cell rate of 20 at 2 stars gives 20 * 1.5 = 30 percent.
        return Math.Min(100f,
            cellRate * (1f + 0.25f * Math.Max(0, stars)));
    }

    public static int RollMutationPreset(
        float cellRate, int stars, BiomeTraitRules rules, int enabled, int barred, IDice dice)
    {
        if (!dice.Percent(PresetRate(cellRate, stars)))
        {
            return 0;
        }

        IReadOnlyList<Mutation> mutations = Mutations.InOrder;
        float[] weights = new float[mutations.Count];
        float total = 0f;
        for (int i = 0; i < mutations.Count; i++)
        {
            // A barred or not-enabled mutation gets zero weight.
            weights[i] = MayRoll(mutations[i], enabled, barred) ? Math.Max(0f, rules.ChanceOf(mutations[i], stars)) : 0f;
            total += weights[i];
        }

        // If nothing has positive weight, a passed gate still yields no mutation.
        return total <= 0f ? 0 : Mutations.Bit(mutations[dice.PickWeighted(weights)]);
    }

    public static bool MayRoll(Mutation mutation, int enabled, int barred)
    {
        int bit = Mutations.Bit(mutation);
        return (enabled & bit) != 0 && (barred & bit) == 0;
    }

    public static float DefaultModifierChance(bool boss) { return boss ? 10f : 5f; }

    public static IReadOnlyList<Modifier> RollModifiers(
        IReadOnlyDictionary<Modifier, float> chances, ModifierCap cap, IDice dice)
    {
        int ceiling = Modifiers.Count(cap);
        if (ceiling == 0)
        {
            return Array.Empty<Modifier>();
        }

        List<Modifier> chosen = new();
        foreach (ModifierGroup group in (ModifierGroup[])Enum.GetValues(typeof(ModifierGroup)))
        {
            foreach (Modifier modifier in Modifiers.InGroup(group))
            {
                if (chances.TryGetValue(modifier, out float rate) && dice.Percent(rate))
                {
                    chosen.Add(modifier);
                    // The break keeps only the first modifier that passes in each group, in the
                    // order InGroup lists them.
                    break;
                }
            }
        }

        while (chosen.Count > ceiling)
        {
            // Picks are removed at random until the count is no more than the ceiling.
            chosen.RemoveAt(dice.Range(0, chosen.Count));
        }

        return chosen.OrderBy(m => m).ToList();
    }
}
