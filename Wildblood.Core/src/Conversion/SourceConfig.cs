using System.Collections.Generic;

namespace ZalraRia.Wildblood.Conversion
{
    // One key the other mods' own config files currently resolve to.
    public readonly struct SourceEntry
    {
        public SourceEntry(string section, string key, string value)
        {
            Section = section;
            Key = key;
            Value = value;
        }

        public string Section { get; }
        public string Key { get; }
        public string Value { get; }
    }

    // The plain "[Section]" / "Key = value" format both shipped configs use.
    //
    // Wildblood must NEVER write into another mod's config, so reading another mod's own
    // saved value back is the one way the mods can agree without writing into each other's files.
    public static class SourceConfig
    {
        public static IReadOnlyList<SourceEntry> Parse(string text)
        {
            var result = new List<SourceEntry>();
            string section = "";
            // Lines split on '\n' only; Trim removes a trailing '\r'.
            foreach (string raw in (text ?? "").Split('\n'))
            {
                string line = raw.Trim();
                // Only '#' comments; a ';' line is parsed as a key if it contains '='.
                if (line.Length == 0 || line[0] == '#') continue;
                // Entries before any section header get an empty section.
                if (line[0] == '[' && line[line.Length - 1] == ']') { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                // Splits at the first '=', so a value may itself contain '='.
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim();
                if (key.Length == 0) continue;
                result.Add(new SourceEntry(section, key, line.Substring(eq + 1).Trim()));
            }
            return result;
        }
    }
}
