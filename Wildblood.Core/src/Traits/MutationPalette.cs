using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZalraRia.Wildblood.Traits
{
	/// <summary>
	/// The world radar's mutation colours, as one "MutationName=#RRGGBB" list — parsed,
	/// validated and normalised wherever the settings are read or written.
	/// </summary>
	public static class MutationPalette
	{
		/// <summary>
		/// The shipped world-radar colours.
		/// </summary>
		private static readonly IReadOnlyDictionary<Mutation, string> Defaults = new Dictionary<Mutation, string>
		{
			[Mutation.Mad] = "#E23030",
			[Mutation.Bloated] = "#8B5A2B",
			[Mutation.Cloaked] = "#4AA6FF",
			[Mutation.Splintering] = "#FFFFFF",
			[Mutation.Leeching] = "#33CC33",
			[Mutation.Warding] = "#101C50",
			[Mutation.Plated] = "#F2C40C",
			[Mutation.Miasmic] = "#1E6B2E",
			[Mutation.Devouring] = "#7A0F0F",
			[Mutation.Thieving] = "#A64BE0",
			[Mutation.Gilded] = "#FFE066",
			[Mutation.Blinking] = "#29E0E0",
			[Mutation.Relentless] = "#FF7F24",
			[Mutation.Juggernaut] = "#6E6E6E",
			[Mutation.Screecher] = "#FF5CC8",
			[Mutation.Frostbound] = "#BFEFFF",
			[Mutation.Mudbound] = "#5E4A1E",
			[Mutation.Corrodent] = "#B7410E",
			[Mutation.Cloning] = "#B4A8FF",
			[Mutation.Flamebound] = "#FF4A1C",
			[Mutation.Piercing] = "#A8B8C8",
			[Mutation.Howling] = "#D4C08A",
			[Mutation.Binding] = "#6B8E23"
		};

		/// <summary>
		/// The defaults as the setting's own text.
		/// </summary>
		public static string Default { get; } = Format(Defaults);

		public static string DefaultColour(Mutation mutation)
		{
			// Throws if a mutation has no default, so Defaults must list every enum value. Format
			// relies on that too.
			return Defaults[mutation];
		}

		/// <summary>
		/// The configured list as a colour per mutation, the shipped default filling any that
		/// are missing or malformed.
		/// </summary>
		public static IReadOnlyDictionary<Mutation, string> Parse(string text)
		{
			// Starts from a copy of the defaults, so the result always has an entry for every
			// mutation.
			Dictionary<Mutation, string> colours = new Dictionary<Mutation, string>(Defaults);
			foreach (string entry in (text ?? "").Split(','))
			{
				int separator = entry.IndexOf('=');
				// Skips entries with no '=' or an empty name.
				if (separator <= 0)
				{
					continue;
				}
				string name = entry.Substring(0, separator).Trim();
				string hex = entry.Substring(separator + 1).Trim();
				// Enum.TryParse also accepts numbers; IsDefined drops those that name no value,
				// e.g. "999=#FFFFFF". A later entry for the same mutation overwrites an earlier
				// one.
				if (Enum.TryParse(name, ignoreCase: true, out Mutation mutation)
					&& Enum.IsDefined(typeof(Mutation), mutation)
					&& TryColour(hex, out string normalised))
				{
					colours[mutation] = normalised;
				}
			}
			return colours;
		}

		/// <summary>
		/// The setting's text, canonicalised, so a hand edit reads back in a stable shape.
		/// </summary>
		public static string Normalize(string text)
		{
			return Format(Parse(text));
		}

		/// <summary>
		/// A #RRGGBB value, written out in upper case.
		/// </summary>
		public static bool TryColour(string text, out string canonical)
		{
			canonical = "";
			string value = (text ?? "").Trim();
			// Only the seven-character form is accepted; "#FFF" and "FFFFFF" both fail.
			if (value.Length != 7 || value[0] != '#')
			{
				return false;
			}
			// Six hex digits are at most 0xFFFFFF, so parsing as an int cannot overflow.
			if (!int.TryParse(value.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _))
			{
				return false;
			}
			// Upper case, so "#ff00aa" and "#FF00AA" normalise to the same text.
			canonical = value.ToUpperInvariant();
			return true;
		}

		private static string Format(IReadOnlyDictionary<Mutation, string> colours)
		{
			// Written in enum order with ", " between entries. Parse trims each part, so the
			// output reads back unchanged.
			return string.Join(", ", Mutations.InOrder.Select(m => m + "=" + colours[m]));
		}
	}
}
