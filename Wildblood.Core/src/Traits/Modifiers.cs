using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Wildblood.Traits
{
	/// <summary>
	/// Lookups over the modifier catalogue — group, cap, blob id, and the import unit's own
	/// names.
	/// </summary>
	public static class Modifiers
	{
		/// <summary>
		/// Every modifier, in the enum's declaration order.
		/// </summary>
		public static IReadOnlyList<Modifier> InOrder { get; } = Array.AsReadOnly((Modifier[])Enum.GetValues(typeof(Modifier)));

		/// <summary>
		/// Groups follow the enum's numeric values: 0-7 Offense, 8-15 Defense, 16-22 Affliction,
		/// the rest Special. Reordering or inserting enum values moves modifiers between groups.
		/// </summary>
		public static ModifierGroup GroupOf(Modifier modifier)
		{
			if ((int)modifier <= 7)
			{
				return ModifierGroup.Offense;
			}
			if ((int)modifier <= 15)
			{
				return ModifierGroup.Defense;
			}
			if ((int)modifier <= 22)
			{
				return ModifierGroup.Affliction;
			}
			return ModifierGroup.Special;
		}

		public static IReadOnlyList<Modifier> InGroup(ModifierGroup group)
		{
			// Results keep the enum's declaration order.
			return InOrder.Where(m => GroupOf(m) == group).ToList();
		}

		/// <summary>
		/// The stat slots a cap allows — 4, 3, 2 or 1.
		/// </summary>
		public static int Count(ModifierCap cap)
		{
			// An unknown cap allows no slots.
			return cap switch
			{
				ModifierCap.Max4 => 4,
				ModifierCap.Max3 => 3,
				ModifierCap.Max2 => 2,
				ModifierCap.Max1 => 1,
				_ => 0
			};
		}

		/// <summary>
		/// The modifier's blob id — its lowercase name.
		/// </summary>
		public static string Id(Modifier modifier)
		{
			return modifier.ToString().ToLowerInvariant();
		}

		public static bool TryParseId(string id, out Modifier modifier)
		{
			foreach (Modifier candidate in InOrder)
			{
				// Trimmed and case-insensitive, so " Fire " matches the id "fire".
				if (string.Equals(Id(candidate), (id ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
				{
					modifier = candidate;
					return true;
				}
			}
			// On failure this out value means nothing; only the return value says whether the id
			// matched.
			modifier = Modifier.Enraged;
			return false;
		}

		/// <summary>
		/// Reads a CreatureManager unit modifier name. Blink and Corrosive come back as
		/// mutations, Juggernaut reads as Crushing, and any other name is matched against the
		/// modifier names.
		/// </summary>
		public static Modifier? FromCreatureManager(string name, out Mutation? merged)
		{
			merged = null;
			// Spaces are removed, so "Armor Piercing" matches ArmorPiercing.
			string text = (name ?? "").Replace(" ", "").Trim();
			if (text.Equals("Blink", StringComparison.OrdinalIgnoreCase))
			{
				merged = Mutation.Blinking;
				return null;
			}
			if (text.Equals("Corrosive", StringComparison.OrdinalIgnoreCase))
			{
				merged = Mutation.Corrodent;
				return null;
			}
			// Checked before the name loop, so this name maps to the Crushing modifier and not to
			// the Juggernaut mutation.
			if (text.Equals("Juggernaut", StringComparison.OrdinalIgnoreCase))
			{
				return Modifier.Crushing;
			}
			foreach (Modifier candidate in InOrder)
			{
				if (candidate.ToString().Equals(text, StringComparison.OrdinalIgnoreCase))
				{
					return candidate;
				}
			}
			return null;
		}
	}
}
