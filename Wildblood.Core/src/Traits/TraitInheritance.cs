using System;

namespace ZalraRia.Wildblood.Traits
{
	/// <summary>
	/// A new creature's inheritance, as one function shared by every spawn path that has
	/// parents. Modifiers come from the mother, filtered by what is allowed. Mutations are the
	/// inheritable half — union the parents, drop the disabled and the barred, pick one
	/// survivor by chance.
	/// </summary>
	public static class TraitInheritance
	{
		public static TraitSet Inherit(TraitSet mother, TraitSet sire, float mutationChance, int enabled, int barred, Func<Modifier, bool> modifierAllowed, IDice dice, bool mutationsKept = true)
		{
			if (mother == null)
			{
				throw new ArgumentNullException(nameof(mother));
			}
			if (modifierAllowed == null)
			{
				throw new ArgumentNullException(nameof(modifierAllowed));
			}
			// The sire is optional. Barred bits are removed from both parents before the pool is
			// built.
			int candidates = (mother.Mutations | (sire?.Mutations ?? 0)) & ~barred;
			System.Collections.Generic.List<Mutation> pool = new System.Collections.Generic.List<Mutation>();
			foreach (Mutation mutation in Mutations.Of(candidates))
			{
				// Only enabled mutations enter the pool.
				if ((enabled & Mutations.Bit(mutation)) != 0)
				{
					pool.Add(mutation);
				}
			}

			int kept = 0;
			// At most one mutation passes to the child. The dice are not touched when
			// mutationsKept is false or the pool is empty.
			if (mutationsKept && pool.Count > 0 && dice.Percent(mutationChance))
			{
				// The pool is in enum order, so the same roll always picks the same mutation.
				kept = Mutations.Bit(pool[dice.Range(0, pool.Count)]);
			}

			// Modifiers and biome come from the mother only; the sire only adds to the mutation
			// pool.
			return new TraitSet(kept, System.Linq.Enumerable.Where(mother.Modifiers, modifierAllowed), mother.Biome);
		}

		/// <summary>
		/// The same rule over blobs, taking each parent's biome from its own blob and writing
		/// the child's blob. A parent that will not read contributes nothing.
		/// </summary>
		public static string Inherit(string mother, string sire, float mutationChance, int enabled, int barred, Func<Modifier, bool> modifierAllowed, IDice dice, bool mutationsKept = true)
		{
			// TryDecode leaves a plain set on failure, so neither parent here is ever null.
			TraitBlob.TryDecode(mother, out TraitSet motherTraits);
			TraitBlob.TryDecode(sire, out TraitSet sireTraits);
			TraitSet child = Inherit(motherTraits, sireTraits, mutationChance, enabled, barred, modifierAllowed, dice, mutationsKept);
			return child.IsPlain ? "" : TraitBlob.Encode(child);
		}
	}
}
