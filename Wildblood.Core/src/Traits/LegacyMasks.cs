using System.Collections.Generic;

namespace ZalraRia.Wildblood.Traits
{
	/// <summary>
	/// The bridge from the legacy CreatureManager unit mask to typed traits.
	/// </summary>
	public static class LegacyMasks
	{
		/// <summary>
		/// Maps the legacy CreatureManager unit modifier names to modifiers. Index is the bit;
		/// Blink and Corrosive have no modifier — they were mutations there too.
		/// </summary>
		private static readonly (Modifier? Modifier, Mutation? Mutation)[] CreatureManagerBits = new (Modifier?, Mutation?)[]
		{
			(Modifier.Armored, null), (Modifier.Enraged, null), (Modifier.Deathward, null),
			(Modifier.Swift, null), (Modifier.Regenerating, null), (Modifier.Vampiric, null),
			(Modifier.Fire, null), (Modifier.Frost, null), (Modifier.Lightning, null),
			(Modifier.ToxicDeath, null), (Modifier.ArmorPiercing, null), (Modifier.Staggering, null),
			(Modifier.AttackSpeed, null), (Modifier.Exposed, null), (Modifier.Weakened, null),
			(Modifier.Withered, null), (Modifier.Reflection, null), (Modifier.Vortex, null),
			(Modifier.Crippling, null), (Modifier.Disruptive, null), (Modifier.Adaptive, null),
			(Modifier.Omen, null), (Modifier.Reaping, null), (Modifier.Spirit, null),
			(null, Mutation.Blinking),
			(Modifier.Crushing, null), (Modifier.Unflinching, null), (Modifier.AdrenalineDrain, null),
			(null, Mutation.Corrodent),
			(Modifier.Undodgeable, null), (Modifier.Chameleon, null), (Modifier.Blamer, null)
		};

		/// <summary>
		/// The CreatureManager bit layout for a set of modifiers. Walks
		/// <see cref="CreatureManagerBits"/> in bit order.
		/// </summary>
		public static long ToCreatureManagerModifiers(IEnumerable<Modifier> modifiers)
		{
			// A set, so repeated modifiers in the input still set their bit only once.
			HashSet<Modifier> set = new HashSet<Modifier>(modifiers);
			long mask = 0;
			for (int i = 0; i < CreatureManagerBits.Length; i++)
			{
				// Bits 24 and 28 hold mutations and have no modifier, so they always stay clear in
				// this direction.
				Modifier? modifier = CreatureManagerBits[i].Modifier;
				if (modifier.HasValue && set.Contains(modifier.Value))
				{
					// 1L keeps the shift in 64 bits; with an int, bit 31 would be negative and
					// sign-extend into the high half of the mask.
					mask |= 1L << i;
				}
			}
			return mask;
		}

		/// <summary>
		/// Reads a legacy CreatureManager unit mask into a trait set. Blink and Corrosive are
		/// the mutations inside that mask; every other bit is a modifier.
		/// </summary>
		public static TraitSet FromCreatureManager(long mask, Stars.Biome biome = Stars.Biome.Other)
		{
			List<Modifier> modifiers = new List<Modifier>();
			int mutations = 0;
			for (int i = 0; i < CreatureManagerBits.Length; i++)
			{
				// Only bits 0 to 31 are read; any higher bit in the mask is ignored.
				if ((mask & (1L << i)) == 0)
				{
					continue;
				}
				(Modifier? modifier, Mutation? mutation) = CreatureManagerBits[i];
				if (modifier.HasValue)
				{
					modifiers.Add(modifier.Value);
				}
				if (mutation.HasValue)
				{
					// Bits 24 and 28 land here, as Blinking and Corrodent.
					mutations |= Mutations.Bit(mutation.Value);
				}
			}
			// TraitSet drops repeated modifiers and sorts them, so the order of the bits does not
			// matter.
			return new TraitSet(mutations, modifiers, biome);
		}
	}
}
