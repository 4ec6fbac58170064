/*
 * Holds the result of an import: the settings it would set, each tagged with where its value came
 * from, plus notes about the source. Report turns that plan into newline-joined text. Values are
 * rendered with Format so the output reads the same on every machine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZalraRia.Wildblood.Conversion
{
    public sealed class ImportNote
    {
        internal ImportNote(ImportNoteKind kind, string source, string text)
        {
            Kind = kind;
            Source = source;
            Text = text;
        }

        public ImportNoteKind Kind { get; }
        public string Source { get; }
        public string Text { get; }

        public override string ToString()
        {
            // Produces "Kind Source: Text", with the kind rendered by its enum name.
            return Kind + " " + Source + ": " + Text;
        }
    }

    public sealed class ImportValue
    {
        internal ImportValue(string settingId, object value, string source)
        {
            SettingId = settingId;
            Value = value;
            Source = source;
        }

        public string SettingId { get; }
        public object Value { get; }
        public string Source { get; }
    }

    public sealed class ImportPlan
    {
        internal ImportPlan(ImportSource source, IReadOnlyList<ImportValue> values, IReadOnlyList<ImportNote> notes)
        {
            Source = source;
            Values = values;
            Notes = notes;
        }

        public ImportSource Source { get; }
        public IReadOnlyList<ImportValue> Values { get; }
        public IReadOnlyList<ImportNote> Notes { get; }

        /// <summary>
        /// The first line is "Source: …", followed by one "Set id = value (from source)" line per
        /// value in list order, then one line per note. For example, a float 0.5 from "rules.yml"
        /// becomes "Set x = 0.5 (from rules.yml)".
        /// </summary>
        public string Report()
        {
            return string.Join("\n",
                new[] { "Source: " + Source }
                .Concat(Values.Select(v => "Set " + v.SettingId + " = " + Format(v.Value) + " (from " + v.Source + ")"))
                .Concat(Notes.Select(n => n.ToString())));
        }

        // InvariantCulture so the text does not depend on the machine's locale.
        internal static string Format(object value)
        {
            // Floats use the round-trip "R" format, and bools are lowercased instead of Convert's
            // "True"/"False". A null value renders as empty text.
            return value is float f ? f.ToString("R", CultureInfo.InvariantCulture)
                 : value is bool b ? (b ? "true" : "false")
                 : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }
    }
}
