/*
 * Reads a small indentation-based YAML subset into flat, dot-joined keys, and splits a scalar or
 * bracketed list into items. Read walks the lines while keeping a stack of open parent keys. The
 * private helpers strip comments and outer quotes for both public methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Wildblood.Conversion
{
    // The one YAML shape both detection and conversion need to read.
    public static class SimpleYaml
    {
        // Flattens "creature stars:" ... "  enabled: true" to "creature stars.enabled".
        public static Dictionary<string, string> Read(string text)
        {
            // Keys compare ordinally, and a later line with the same full path overwrites the
            // earlier value.
            var result = new Dictionary<string, string>(System.StringComparer.Ordinal);
            // Each entry is a key whose value was empty, paired with its indent; together they
            // form the path prefix for deeper lines.
            var stack = new List<(int indent, string name)>();
            // Holds the indent of the last "- " item, or -1 when there is none; lines indented
            // deeper than it belong to that item.
            int listIndent = -1;
            foreach (string raw in (text ?? "").Replace("\r", "").Split('\n'))
            {
                string line = StripComment(raw);
                if (line.Trim().Length == 0) continue;
                // Only leading spaces count toward the indent; a tab is not counted.
                int indent = line.Length - line.TrimStart(' ').Length;
                string content = line.Trim();

                // Content nested under a list item is skipped entirely, so list entries never
                // reach the result.
                if (listIndent >= 0 && indent > listIndent) continue;
                listIndent = -1;
                while (stack.Count > 0 && stack.Last().indent >= indent) stack.RemoveAt(stack.Count - 1);
                if (content.StartsWith("-", StringComparison.Ordinal)) { listIndent = indent; continue; }

                int colon = content.IndexOf(':');
                // Skips lines with no colon or with a colon at the start; the first colon splits
                // key from value, so a value may itself contain colons.
                if (colon <= 0) continue;
                string key = content.Substring(0, colon).Trim();
                string value = Unquote(content.Substring(colon + 1).Trim());
                string path = string.Join(".", stack.Select(s => s.name).Concat(new[] { key }));
                // An empty value, including an emptied "" pair, opens a parent section instead of
                // storing a key.
                if (value.Length == 0) stack.Add((indent, key));
                else result[path] = value;
            }
            return result;
        }

        // A scalar that is either "Deep Caves" or ["Meadows", "Swamps"].
        public static IReadOnlyList<string> List(string value)
        {
            // For example, ["Meadows", "Swamps"] yields Meadows and Swamps, while a bare "Deep
            // Caves" yields one item; empty pieces are dropped.
            string t = (value ?? "").Trim();
            if (t.StartsWith("[", StringComparison.Ordinal) && t.EndsWith("]", StringComparison.Ordinal))
                t = t.Substring(1, t.Length - 2);
            return t.Split(',').Select(p => Unquote(p.Trim())).Where(p => p.Length > 0).ToList();
        }

        /// <summary>
        /// A '#' starts a comment only outside quotes and at the start of the line or after a
        /// space, so "a#b" is kept. An unclosed quote keeps the rest of the line.
        /// </summary>
        private static string StripComment(string line)
        {
            char quote = '\0';
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quote != '\0') { if (c == quote) quote = '\0'; continue; }
                if (c == '\'' || c == '"') quote = c;
                else if (c == '#' && (i == 0 || line[i - 1] == ' ')) return line.Substring(0, i);
            }
            return line;
        }

        /// <summary>
        /// Removes only a matching outer quote pair, with no escape handling.
        /// </summary>
        private static string Unquote(string v)
        {
            return v.Length >= 2 && (v[0] == '\'' || v[0] == '"') && v[v.Length - 1] == v[0]
                ? v.Substring(1, v.Length - 2) : v;
        }
    }
}
