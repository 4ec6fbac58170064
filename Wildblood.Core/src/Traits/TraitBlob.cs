using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Stars = ZalraRia.Wildblood.Stars;

namespace ZalraRia.Wildblood.Traits
{
	/// <summary>
	/// The trait blob: the canonical string a creature carries in its custom data and an egg
	/// carries in percent-encoded form. Names rather than bytes, so the text reads the same
	/// in any culture.
	///
	/// Form is: wb1;m=&lt;mutation ids, comma-joined&gt;;c=&lt;modifier ids&gt;;b=&lt;biome id&gt;.
	/// wb1 is the format version.
	/// </summary>
	public static class TraitBlob
	{
		/// <summary>
		/// The only format this writes.
		/// </summary>
		public const string Version = "wb1";

		/// <summary>
		/// A ceiling on the blob's length — a longer blob is refused at encode and rejected at
		/// decode.
		/// </summary>
		public const int MaxLength = 256;

		/// <summary>
		/// The prefix of the legacy bare-mask form.
		/// </summary>
		public const string LegacyPrefix = "ecr:";

		public static string Encode(TraitSet traits)
		{
			if (traits == null)
			{
				throw new ArgumentNullException(nameof(traits));
			}
			// The biome is dropped: a plain set encodes to "" and decodes back as Plain(Other).
			if (traits.IsPlain)
			{
				return "";
			}
			// Sections are always written in the order m, c, b, and are written even when empty.
			// Mutation and modifier mark the order: Mad with Fire gives
			// "wb1;m=mad;c=fire;b=other".
			string blob = $"{Version}" +
				$";m={string.Join(",", Mutations.Of(traits.Mutations).Select(Mutations.Id))}" +
				$";c={string.Join(",", traits.Modifiers.Select(Modifiers.Id))}" +
				$";b={BiomeId(traits.Biome)}";
			// The length is checked after the whole blob is built.
			if (blob.Length > MaxLength)
			{
				throw new ArgumentException($"Trait blob longer than {MaxLength} characters.", nameof(traits));
			}
			return blob;
		}

		/// <summary>
		/// Decoding is lenient where encoding is strict: an unknown name is dropped on its own
		/// and the rest survives, rather than one removed trait taking every other trait down
		/// with it. The legacy "ecr:&lt;int&gt;" bare-mask form reads too, with a default biome.
		/// </summary>
		public static bool TryDecode(string blob, out TraitSet traits)
		{
			// Set before every return, so the caller gets a plain set even when this returns
			// false.
			traits = TraitSet.Plain(Stars.Biome.Other);
			if (string.IsNullOrEmpty(blob))
			{
				// An empty blob is a valid plain set, which matches what Encode writes.
				return true;
			}
			// Checked before any splitting, so an oversized input is never parsed.
			if (blob.Length > MaxLength)
			{
				return false;
			}
			if (blob.StartsWith(LegacyPrefix, StringComparison.Ordinal))
			{
				// The legacy form only carries mutations. Negative masks are refused; bits above
				// AllBits are dropped by TraitSet.
				if (!int.TryParse(blob.Substring(LegacyPrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out int legacyMask) || legacyMask < 0)
				{
					return false;
				}
				traits = new TraitSet(legacyMask, Array.Empty<Modifier>(), Stars.Biome.Other);
				return true;
			}

			string[] sections = blob.Split(';');
			// An unknown version is refused outright, unlike unknown names inside a known version.
			if (sections[0] != Version)
			{
				return false;
			}
			int mutations = 0;
			List<Modifier> modifiers = new List<Modifier>();
			Stars.Biome biome = Stars.Biome.Other;
			foreach (string section in sections.Skip(1))
			{
				int equals = section.IndexOf('=');
				if (equals < 0)
				{
					// A section with no '=' is skipped rather than failing the whole blob.
					continue;
				}
				string key = section.Substring(0, equals);
				// RemoveEmptyEntries turns "m=" into no names, and "mad,,fire" into two.
				string[] names = section.Substring(equals + 1).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
				// Unknown keys are ignored. Repeated m or c sections add together, and the last b
				// wins.
				switch (key)
				{
					case "m":
						foreach (string name in names)
						{
							if (Mutations.TryParseId(name, out Mutation mutation))
							{
								mutations |= Mutations.Bit(mutation);
							}
						}
						break;
					case "c":
						foreach (string name in names)
						{
							if (Modifiers.TryParseId(name, out Modifier modifier))
							{
								modifiers.Add(modifier);
							}
						}
						break;
					case "b":
						// An unknown or missing biome reads as Other.
						biome = ParseBiome(names.FirstOrDefault());
						break;
				}
			}
			traits = new TraitSet(mutations, modifiers, biome);
			return true;
		}

		public static string BiomeId(Stars.Biome biome)
		{
			return biome.ToString().ToLowerInvariant();
		}

		public static Stars.Biome ParseBiome(string id)
		{
			foreach (Stars.Biome candidate in (Stars.Biome[])Enum.GetValues(typeof(Stars.Biome)))
			{
				if (string.Equals(BiomeId(candidate), (id ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
				{
					return candidate;
				}
			}
			return Stars.Biome.Other;
		}

		/// <summary>
		/// Percent-encodes a blob for an egg: ASCII letters, digits, '.', '_' and '-' stay as
		/// they are, every other UTF-8 byte becomes %XX.
		/// </summary>
		public static string EggEncode(string blob)
		{
			StringBuilder sb = new StringBuilder();
			foreach (byte value in Encoding.UTF8.GetBytes(blob ?? ""))
			{
				char c = (char)value;
				// The value < 128 test matters: cast to char, bytes 128-255 include Latin-1
				// letters such as 0xE9, which IsLetterOrDigit would accept. ';' '=' ',' become %3B
				// %3D %2C, so "wb1;m=mad" becomes "wb1%3Bm%3Dmad".
				if (value < 128 && (char.IsLetterOrDigit(c) || c == '.' || c == '_' || c == '-'))
				{
					sb.Append(c);
				}
				else
				{
					sb.Append('%').Append(value.ToString("X2", CultureInfo.InvariantCulture));
				}
			}
			return sb.ToString();
		}

		public static string EggDecode(string egg)
		{
			List<byte> bytes = new List<byte>();
			string text = egg ?? "";
			for (int i = 0; i < text.Length; i++)
			{
				if (text[i] != '%')
				{
					// A character other than '%' is taken as a single byte, which matches the
					// ASCII output of EggEncode.
					bytes.Add((byte)text[i]);
					continue;
				}
				// Two hex digits must follow the '%'. A cut-off or non-hex escape makes the whole
				// result "", which TryDecode then reads as a plain set.
				if (i + 2 >= text.Length
					|| !byte.TryParse(text.Substring(i + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte value))
				{
					return "";
				}
				bytes.Add(value);
				// Skips the two hex digits just read.
				i += 2;
			}
			return Encoding.UTF8.GetString(bytes.ToArray());
		}
	}
}
