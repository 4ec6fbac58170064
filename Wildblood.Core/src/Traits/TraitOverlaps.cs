using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Wildblood.Traits
{
	/// <summary>
	/// The mutation and modifier pairs that cannot be held at once. The pairs live here so the
	/// generator can offer traits that resolve on their own.
	/// </summary>
	public static class TraitOverlaps
	{
		public static IReadOnlyList<(Mutation Mutation, Modifier Modifier)> Pairs { get; } = new[]
		{
			(Mutation.Leeching, Modifier.Vampiric),
			(Mutation.Warding, Modifier.Reflection),
			(Mutation.Plated, Modifier.Armored),
			(Mutation.Mad, Modifier.Swift),
			(Mutation.Mad, Modifier.AttackSpeed),
			(Mutation.Juggernaut, Modifier.Unflinching),
			(Mutation.Flamebound, Modifier.Fire),
			(Mutation.Frostbound, Modifier.Frost),
			(Mutation.Juggernaut, Modifier.Crushing)
		};

		/// <summary>
		/// Whether a mutation excludes the modifier's slot.
		/// </summary>
		public static bool Excludes(int mutations, Modifier modifier)
		{
			// A modifier can be excluded by more than one pair, and one mutation can exclude
			// several modifiers: Mad excludes both Swift and AttackSpeed.
			foreach ((Mutation mutation, Modifier excluded) in Pairs)
			{
				if (excluded == modifier && (mutations & Mutations.Bit(mutation)) != 0)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The modifiers a mutation set leaves with a place to go — what the generator and the
		/// dashboard should offer by default, so an overlapping combination is not produced at
		/// all.
		/// </summary>
		public static IReadOnlyList<Modifier> Without(int mutations, IEnumerable<Modifier> modifiers)
		{
			// Keeps the input order; only excluded modifiers are removed.
			return modifiers.Where(m => !Excludes(mutations, m)).ToList();
		}
	}
}
