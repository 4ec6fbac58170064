/*
 * Converts a LuckTable to and from a flat text form and builds the per-world keys that text is
 * stored under. Each entry is its prefab, chance and counter joined by ':', and entries are joined
 * by '|'. Write emits every entry in table order, and Publish keeps only the newest entries that
 * fit a byte limit. Parse quietly drops malformed records, while CanPreserveFormat strictly
 * reports whether the raw text can be kept as is. ImportOnce copies one world's text from the
 * source key to the storage key and leaves a marker so the copy happens once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ZalraRia.Wildblood.Luck
{
    public static class LuckCodec
    {
        public const char EntryDelimiter = '|';
        public const char FieldDelimiter = ':';
        public const string Prefix = "wildblood.luck";
        public const string SourcePrefix = "vapok.mods.SaveYourLuckBruh";
        public const string ImportMarker = "wildblood.imported.luck";
        public const int PublishBytes = 4 * 1024;
        /// <summary>
        /// Invariant culture keeps keys the same in every locale; world 42 gives
        /// "wildblood.luck.42".
        /// </summary>
        public static string StorageKey(long worldUid) { return Prefix + '.' + worldUid.ToString(CultureInfo.InvariantCulture); }
        public static string SourceKey(long worldUid) { return SourcePrefix + '.' + worldUid.ToString(CultureInfo.InvariantCulture); }
        public static string MarkerKey(long worldUid) { return ImportMarker + '.' + worldUid.ToString(CultureInfo.InvariantCulture); }
        public static string Write(LuckTable table)
        {
            return string.Join(EntryDelimiter.ToString(), table.Entries.Select(p => Entry(p.Prefab, (p.Chance, p.Counter))));
        }
        public static LuckTable Parse(string text)
        {
            var table = new LuckTable();
            if (string.IsNullOrEmpty(text)) return table;
            // Records are read in order, so a later record for the same prefab and bucket replaces
            // an earlier one and moves to the end.
            foreach (string record in text.Split(EntryDelimiter))
            {
                if (record.Length == 0) continue;
                string[] fields = record.Split(FieldDelimiter);
                // A record is kept only with exactly three fields, a non-empty prefab, a float
                // chance and an int counter; anything else is skipped.
                if (fields.Length == 3 && fields[0].Length != 0
                    && float.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float chance)
                    && int.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int counter))
                {
                    table.Set(fields[0], chance, counter);
                }
            }
            return table;
        }

        // Older builds accepted any numeric saved chance as a vanilla row and ignored invalid
        // fragments. Raw migration is lossless only when there is no such ambiguity.
        public static bool CanPreserveFormat(string text)
        {
            if (string.IsNullOrEmpty(text)) return true;
            var buckets = new HashSet<(string Prefab, int Bucket)>();
            foreach (string record in text.Split(EntryDelimiter))
            {
                if (record.Length == 0) continue;
                // Parsing each record alone gives Count 1 for a valid record and 0 for a malformed
                // one, so any fragment Parse would drop fails the check.
                LuckTable parsed = Parse(record);
                if (parsed.Count != 1) return false;
                foreach (var row in parsed.Entries)
                {
                    // Rejects chances outside (0, BadLuckThreshold], negative counters, and a
                    // second record in the same prefab and NativeLuckCounters.Bucket, which Parse
                    // would merge.
                    if (!(row.Chance > 0 && row.Chance <= Loot.LootMath.BadLuckThreshold)
                        || row.Counter < 0
                        || !buckets.Add((row.Prefab, NativeLuckCounters.Bucket(0, row.Chance))))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        public static string Publish(LuckTable table, int maxBytes)
        {
            var kept = new List<string>();
            int bytes = 0;
            var entries = table.Entries.ToList();
            // Keep the freshest entries that fit; trim from the start.
            for (int i = entries.Count - 1; i >= 0; i--)
            {
                var (prefab, chance, counter) = entries[i];
                string entry = Entry(prefab, (chance, counter));
                // The delimiter byte is counted for each entry after the first kept one. With
                // three 5-byte entries A, B, C and maxBytes 11, C costs 5 and B costs 6, for 11 in
                // all. A would bring the total to 17, so the result is "B|C". The loop stops at
                // the first entry that does not fit, even if an older, smaller entry would fit.
                int needed = Encoding.UTF8.GetByteCount(entry)
                    + (kept.Count > 0 ? 1 : 0);
                if (bytes + needed > maxBytes) break;
                kept.Add(entry);
                bytes += needed;
            }
            // Entries were gathered newest first, so reversing restores table order.
            kept.Reverse();
            return string.Join(EntryDelimiter.ToString(), kept);
        }

        // Copies the source data into storage at most once per world identity.
        public static bool ImportOnce(IDictionary<string, string> customData, long worldUid)
        {
            if (customData == null) throw new ArgumentNullException("customData");
            if (customData.ContainsKey(MarkerKey(worldUid))) return false;
            if (!customData.TryGetValue(SourceKey(worldUid), out string source) || string.IsNullOrEmpty(source))
                return false;
            // The marker is written before storage is checked, so a world whose storage already
            // holds text keeps that text and is never imported.
            customData[MarkerKey(worldUid)] = "1";
            if (customData.TryGetValue(StorageKey(worldUid), out string existing)
                && !string.IsNullOrEmpty(existing))
                return false;
            customData[StorageKey(worldUid)] = source;
            return true;
        }
        static string Entry(string prefab, (float Chance, int Counter) row)
        {
            System.Globalization.CultureInfo invariant = System.Globalization.CultureInfo.InvariantCulture;
            // The "R" format writes a float that parses back to the same value.
            return prefab + FieldDelimiter + row.Chance.ToString("R", invariant) + FieldDelimiter
                + row.Counter.ToString(invariant);
        }
    }
}
