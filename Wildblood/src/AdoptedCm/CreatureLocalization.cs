/*
 * Turns Wildblood text keys into Valheim localized strings, and returns a caller-supplied fallback
 * whenever the game's localization is missing, throws, or only echoes the key back. ReadLore sets
 * a per-thread flag around a read so that nested Localize calls also treat the bracketed key form
 * as untranslated. Format adds placeholder substitution on top of Localize.
 */
using System;
using Localization = global::Localization;

namespace ZalraRia.Wildblood.AdoptedCm
{
    /// <summary>
    /// Resolves vanilla, bundled, and translated Wildblood text.
    /// </summary>
    internal static class CreatureLocalization
    {
        /// <summary>
        /// Per-thread, so a lore read on one thread never changes fallback handling on another;
        /// ReadLore saves and restores the previous value, so nested calls unwind correctly.
        /// </summary>
        [ThreadStatic]
        private static bool loreFallback;

        internal static T ReadLore<T>(Func<T> read)
        {
            bool previous = loreFallback;
            loreFallback = true;
            try { return read(); } finally { loreFallback = previous; }
        }

        internal static string Localize(string key, string fallback)
        {
            bool hasDollarPrefix = key.StartsWith("$", StringComparison.Ordinal);
            // Both "foo" and "$foo" are looked up as "$foo".
            string valheimKey = hasDollarPrefix ? key : "$" + key;

            var localization = global::Localization.instance;
            if (localization is null) return fallback;

            try
            {
                string localized = localization.Localize(valheimKey);
                if (string.IsNullOrEmpty(localized)
                    || string.Equals(localized, valheimKey, StringComparison.Ordinal)
                    || (loreFallback
                        && string.Equals(
                            localized,
                            "[" + valheimKey.Substring(1) + "]",
                            StringComparison.Ordinal)))
                {
                    return fallback;
                }

                // An echo of the key without its dollar sign also counts as untranslated: key
                // "$foo" returning "foo" yields the fallback.
                return (hasDollarPrefix
                        ? localized.Length == key.Length - 1
                            && string.CompareOrdinal(localized, 0, key, 1, localized.Length) == 0
                        : string.Equals(localized, key, StringComparison.Ordinal))
                    ? fallback
                    : localized;
            }
            catch
            {
                return fallback;
            }
        }

        internal static string LocalizeText(string text)
        {
            if (string.IsNullOrEmpty(text) || global::Localization.instance is null) return text;
            try { return global::Localization.instance.Localize(text); } catch { return text; }
        }

        internal static string Format(string key, string fallback,
            params (string name, string value)[] placeholders)
        {
            string text = Localize(key, fallback);
            // Placeholders are replaced in order, so Format("k", "Hit {n}", ("n", "3")) gives "Hit
            // 3" when the key is untranslated.
            foreach (var (name, value) in placeholders)
                text = text.Replace("{" + name + "}", value);
            return text;
        }
    }
}
