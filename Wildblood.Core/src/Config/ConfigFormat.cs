using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZalraRia.Wildblood.Config
{
    /// <summary>The percentage lists — gold drops, extra rolls and
    /// the Voyance risk ladder — all read the same way, by accent
    /// sets that draw their own bands.</summary>
    public static class PercentList
    {
        /// <summary>Empty, too, when a piece does not read — so a
        /// mistyped ladder is refused rather than set to 0, which
        /// would make it chance-free.</summary>
        public static IReadOnlyList<float> Parse(string text)
        {
            // Each value is clamped to 0–100, so 150 becomes 100 and -5 becomes 0. Empty pieces
            // such as the one in "10,,20" are skipped, not refused.
            var percents = new List<float>();
            foreach (string raw in (text ?? "").Split(','))
            {
                string piece = raw.Trim();
                if (piece.Length == 0) continue;
                // A single unreadable piece empties the whole list, for example "10, x" gives an
                // empty list and not [10].
                if (!float.TryParse(piece, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out float value)
                    || float.IsNaN(value) || float.IsInfinity(value))
                    return Array.Empty<float>();
                percents.Add(Math.Min(100f, Math.Max(0f, value)));
            }
            return percents;
        }

        /// <summary>
        /// The "R" format with the invariant culture round-trips each float, so reading the output
        /// again gives the same values.
        /// </summary>
        public static string Format(IEnumerable<float> values)
            => string.Join(", ", values.Select(v =>
                v.ToString("R", CultureInfo.InvariantCulture)));

        /// <summary>
        /// Unreadable or empty text gives the fallback instead of an empty list.
        /// </summary>
        public static string Normalize(string text, string fallback)
        {
            IReadOnlyList<float> parsed = Parse(text);
            return parsed.Count == 0 ? fallback : Format(parsed);
        }
    }

    /// <summary>A comma list of internal names — bosses, prefabs,
    /// biome keys — normalised as typed, trimmed, empty pieces and
    /// repeats dropped.</summary>
    public static class NameList
    {
        /// <summary>
        /// Duplicates are compared ordinally, so "A" and "a" both stay, and the first occurrence
        /// keeps its place.
        /// </summary>
        public static IReadOnlyList<string> Parse(string text)
            => (text ?? "").Split(',')
                .Select(p => p.Trim())
                .Where(p => p.Length > 0)
                .Distinct(StringComparer.Ordinal)
                .ToList();

        /// <summary>The stored form written back into the config file,
        /// so a list settles on one spelling however it was typed.</summary>
        public static string Normalize(string text) => string.Join(", ", Parse(text));
    }

    /// <summary>One-time upgrades for defaults that changed since the
    /// previous release. They are applied on load only when the saved
    /// value still equals the old default, so an installation that wrote
    /// a disabled value — or customised the list — keeps what it had.</summary>
    public static class DefaultUpgrades
    {
        /// <summary>The boss key Deep North adds.</summary>
        public const string DeepNorthKey = "defeated_frozenking_p3";

        public const string BossKeysBeforeDeepNorth
            = "defeated_eikthyr, defeated_gdking, defeated_bonemass, defeated_dragon, defeated_goblinking, defeated_queen, defeated_fader";

        public const string ProtectedPrefabsBeforeDeepNorth = "FrozenKing_p2";

        private static readonly Dictionary<WildbloodSetting<string>, string> earlier
            = new Dictionary<WildbloodSetting<string>, string>
        {
            [WildbloodSettings.WorldTier.BossKeys] = BossKeysBeforeDeepNorth,
            [WildbloodSettings.General.ProtectedPrefabs] = ProtectedPrefabsBeforeDeepNorth,
        };

        /// <summary>The current default of <paramref name="setting"/>
        /// if <paramref name="saved"/> is exactly what it was before
        /// Deep North and so is Crucible's own suggestion; null if it
        /// has been changed or is not a string setting.</summary>
        public static string Upgrade(WildbloodSetting setting, string saved)
            => setting is WildbloodSetting<string> text
                && saved != null && earlier.TryGetValue(text, out string older)
                && string.Equals(saved, older, StringComparison.Ordinal)
                ? text.Default : null;

        /// <summary>True when <paramref name="saved"/> is a boss list
        /// none of whose parsed keys is the Deep North key, compared
        /// case-blind.</summary>
        public static bool MissesDeepNorth(WildbloodSetting setting, string saved)
            => setting == WildbloodSettings.WorldTier.BossKeys && saved != null
                && !NameList.Parse(saved).Any(key
                    => string.Equals(key, DeepNorthKey, StringComparison.OrdinalIgnoreCase));
    }
}
