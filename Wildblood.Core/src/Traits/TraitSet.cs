using System;
using System.Collections.Generic;
using System.Linq;
using Stars = ZalraRia.Wildblood.Stars;

namespace ZalraRia.Wildblood.Traits
{
	/// <summary>
	/// A creature's complete trait state — its mutations and modifiers by name, plus the biome
	/// it was advised from. This is what the dashboard reads and the blob carries.
	/// </summary>
	public sealed class TraitSet : IEquatable<TraitSet>
	{
		public TraitSet(int mutations, IEnumerable<Modifier> modifiers, Stars.Biome biome)
		{
			// Drops bits that have no mutation, so the legacy mask path cannot carry stray bits.
			Mutations = mutations & Traits.Mutations.AllBits;
			// Deduplicated and sorted, so Equals can compare the lists in order and Encode always
			// writes equal sets the same way.
			Modifiers = (modifiers ?? throw new ArgumentNullException(nameof(modifiers)))
				.Distinct()
				.OrderBy(m => m)
				.ToList();
			Biome = biome;
		}

		public int Mutations { get; }

		public IReadOnlyList<Modifier> Modifiers { get; }

		public Stars.Biome Biome { get; }

		public bool IsPlain => Mutations == 0 && Modifiers.Count == 0;

		public static TraitSet Plain(Stars.Biome biome)
		{
			return new TraitSet(0, Array.Empty<Modifier>(), biome);
		}

		public bool Equals(TraitSet other)
		{
			if (other is null)
			{
				return false;
			}
			return Mutations == other.Mutations
				&& Biome == other.Biome
				&& Modifiers.SequenceEqual(other.Modifiers);
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as TraitSet);
		}

		public override int GetHashCode()
		{
			// Uses only the modifier count. Equal sets always have equal counts, so this agrees
			// with Equals.
			return (Mutations, Biome, Modifiers.Count).GetHashCode();
		}

		public override string ToString()
		{
			// Empty for a plain set. Throws if the blob would exceed MaxLength.
			return TraitBlob.Encode(this);
		}
	}
}
