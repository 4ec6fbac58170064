using System;
using System.Collections.Generic;

namespace ZalraRia.Wildblood.Traits
{
	/// <summary>
	/// The generator's mutation chances — one chance per star tier, plus overrides for the
	/// mutations whose chances are their own.
	/// </summary>
	public sealed class BiomeTraitRules
	{
		public BiomeTraitRules(float[] mutationChance)
		{
			// The array is kept as given, not copied, so later changes to it show through.
			MutationChance = mutationChance ?? throw new ArgumentNullException(nameof(mutationChance));
		}

		public float[] MutationChance { get; }

		/// <summary>
		/// An override replaces the whole ladder for that mutation, not one tier.
		/// </summary>
		public Dictionary<Mutation, float[]> MutationChances { get; } = new Dictionary<Mutation, float[]>();

		/// <summary>
		/// The generator's shipped numbers.
		/// </summary>
		public static BiomeTraitRules Default()
		{
			BiomeTraitRules rules = new BiomeTraitRules(new[] { 2.50f, 3.50f, 5f, 6f, 7.5f, 10f });
			rules.MutationChances[Mutation.Devouring] = new[] { 0.6f, 0.9f, 1.2f, 1.5f, 1.8f, 2.4f };
			rules.MutationChances[Mutation.Gilded] = new[] { 0.2f, 0.25f, 0.35f, 0.45f, 0.55f, 0.7f };
			return rules;
		}

		public float ChanceOf(Mutation mutation, int stars)
		{
			// Default rules: Devouring at 2 stars gives 1.2; any other mutation at 2 stars gives
			// 5.
			float[] ladder = MutationChances.TryGetValue(mutation, out float[] own) ? own : MutationChance;
			if (ladder.Length == 0)
			{
				// An empty ladder gives 0 instead of an index error.
				return 0;
			}
			// Stars index the ladder directly and are clamped: -1 reads index 0 and 9 reads the
			// last entry (10 in the defaults).
			return ladder[Math.Min(ladder.Length - 1, Math.Max(0, stars))];
		}
	}
}
