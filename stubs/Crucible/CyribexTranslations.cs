// Stands in for the framework's translations (Crucible's CyribexTranslations, ProductTranslations
// and CyribexLanguages): a product hands in one JSON object per language ("key": "text"); Text
// looks a key up in the current language, then the fallback language, then returns the key.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using BepInEx;
using BepInEx.Logging;

namespace ZalraRia.Cyribex.Crucible
{
    public static class CyribexLanguages
    {
        /// <summary>Languages a product may ship a table for.</summary>
        public static IEnumerable<string> Supported { get; } = new[] { "English", "German", "French", "Spanish", "Polish", "Russian", "Chinese", "Japanese" };

        /// <summary>The language the player chose in the game; every catalog follows it on its next Update.</summary>
        public static string Current => global::Localization.instance.GetSelectedLanguage();
    }

    public sealed class ProductTranslations
    {
        private readonly Dictionary<string, Dictionary<string, string>> tables = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public string Product { get; }
        /// <summary>Bumps whenever the texts a catalog hands out may have changed.</summary>
        public long Revision { get; internal set; }
        internal IReadOnlyDictionary<string, string> Json { get; }

        public ProductTranslations(string product, Dictionary<string, string> jsonByLanguage)
        {
            Product = product ?? throw new ArgumentNullException(nameof(product));
            Json = jsonByLanguage ?? new Dictionary<string, string>();
        }

        internal Dictionary<string, string> Table(string language, ManualLogSource log)
        {
            if (language == null) return null;
            if (tables.TryGetValue(language, out Dictionary<string, string> table)) return table;
            table = null;
            foreach (var pair in Json)
                if (string.Equals(pair.Key, language, StringComparison.OrdinalIgnoreCase))
                    try
                    {
                        using JsonDocument document = JsonDocument.Parse(pair.Value);
                        table = new Dictionary<string, string>(StringComparer.Ordinal);
                        Flatten(document.RootElement, "", table);
                    }
                    catch (JsonException exception) { log?.LogWarning(Product + " " + language + " translations unreadable: " + exception.Message); }
            return tables[language] = table;
        }

        private static void Flatten(JsonElement element, string prefix, Dictionary<string, string> table)
        {
            if (element.ValueKind == JsonValueKind.Object)
                foreach (JsonProperty property in element.EnumerateObject())
                    Flatten(property.Value, prefix.Length == 0 ? property.Name : prefix + "." + property.Name, table);
            else if (element.ValueKind == JsonValueKind.String && prefix.Length != 0)
                table[prefix] = element.GetString();
        }
    }

    public sealed class CyribexTranslations : IDisposable
    {
        private static readonly Dictionary<string, CyribexTranslations> domains = new Dictionary<string, CyribexTranslations>(StringComparer.Ordinal);
        private readonly string fallback;
        private readonly ManualLogSource log;

        public ProductTranslations Translations { get; }
        public string Language { get; private set; }

        private CyribexTranslations(ProductTranslations translations, string fallback, ManualLogSource log)
        { Translations = translations; this.fallback = fallback; this.log = log; Language = CyribexLanguages.Current; }

        public static CyribexTranslations Register(BepInPlugin metadata, ProductTranslations translations, string fallbackLanguage = null, ManualLogSource log = null)
        {
            if (translations == null) throw new ArgumentNullException(nameof(translations));
            var catalog = new CyribexTranslations(translations, fallbackLanguage ?? "English", log);
            domains[translations.Product] = catalog;
            return catalog;
        }

        /// <summary>The registered catalog of a text domain, or null.</summary>
        public static CyribexTranslations ForDomain(string domain) =>
            domain != null && domains.TryGetValue(domain, out CyribexTranslations catalog) ? catalog : null;

        public string Text(string key)
        {
            if (key == null) return null;
            if (Translations.Table(Language, log) is { } table && table.TryGetValue(key, out string text)) return text;
            if (Translations.Table(fallback, log) is { } backup && backup.TryGetValue(key, out text)) return text;
            return key;
        }

        /// <summary>Text with {0}... filled in; a text whose placeholders don't fit is returned unfilled.</summary>
        public string Format(string key, object[] args)
        {
            string text = Text(key);
            try { return string.Format(CultureInfo.CurrentCulture, text, args ?? Array.Empty<object>()); }
            catch (FormatException) { log?.LogWarning("Translation " + key + " does not fit its arguments."); return text; }
        }

        /// <summary>Follows the player's language.</summary>
        public void Update()
        {
            if (string.Equals(Language, CyribexLanguages.Current, StringComparison.Ordinal)) return;
            Language = CyribexLanguages.Current;
            Translations.Revision++;
        }

        public void Dispose()
        {
            if (domains.TryGetValue(Translations.Product, out CyribexTranslations current) && current == this) domains.Remove(Translations.Product);
        }
    }
}
