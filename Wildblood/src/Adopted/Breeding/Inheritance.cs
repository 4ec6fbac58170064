/*
 * Builds an offspring's traits from its parents: a random star count up to the higher parent's
 * stars, and at most one mutation drawn from the parents' combined mask. Either part is zero when
 * rules or settings disable it, and missing settings count as allowed.
 */
using System.Collections.Generic;
using ZalraRia.Wildblood.Adopted.Rules;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Traits;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Runtime;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Breeding;

internal static class Inheritance
{
	public static CreatureTraits Offspring(CreatureTraits mother, CreatureTraits? sire, RuleSet rules, int barred = 0)
	{
		int limit = Mathf.Max(mother.Stars, sire?.Stars ?? 0);
		bool starsAllowed =
			Plugin.Settings == null
			|| Plugin.Settings.Get(WildbloodSettings.Traits.TamedStars);
		bool inherits =
			Plugin.Settings == null
			|| Plugin.Settings.Get(WildbloodSettings.Traits.TamedKeepTraits);
		// Integer Random.Range excludes its upper bound, so limit 2 yields 0, 1 or 2.
		int stars = rules.CreatureStars && starsAllowed
			? Random.Range(0, limit + 1)
			: 0;
		int mutation = inherits
			? PickMutation(
				(mother.Mask | (sire?.Mask ?? 0)) & ~barred,
				rules)
			: 0;
		return new(stars, mutation);
	}

	private static int PickMutation(int pool, RuleSet rules)
	{
		List<Mutation> candidates = [];
		foreach (Mutation mutation in MutationCatalog.InOrder)
			if ((pool & (1 << (int)mutation)) != 0 && rules.IsEnabled(mutation))
				candidates.Add(mutation);
		// One enabled candidate is drawn uniformly, and only if the chance roll succeeds.
		if (candidates.Count == 0 || !Util.Dice.Percent(rules.Breeding.MutationChance))
			return 0;
		return 1 << (int)candidates[Random.Range(0, candidates.Count)];
	}
}
