/*
 * Holds luck rows keyed by prefab and a NativeLuckCounters.Bucket of the chance, each with its
 * exact chance and a counter. A list records key order beside the dictionary, and Set moves a key
 * to the end. Iteration therefore runs from least to most recently written, and lookups by prefab
 * alone find the newest row.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Wildblood.Luck
{
    public sealed class LuckTable
    {
        readonly List<(string Prefab, int Bucket)> order = new List<(string Prefab, int Bucket)>();
        readonly Dictionary<(string Prefab, int Bucket), (float Chance, int Counter)> rows =
            new Dictionary<(string Prefab, int Bucket), (float Chance, int Counter)>();

        /// <summary>
        /// Counts prefab and bucket pairs, so one prefab in two buckets counts twice.
        /// </summary>
        public int Count { get { return rows.Count; } }
        public IReadOnlyList<string> Prefabs
        {
            get { return order.Select(p => p.Prefab).Distinct(StringComparer.Ordinal).ToList(); }
        }
        public IEnumerable<(string Prefab, float Chance, int Counter)> Entries
        {
            get { return order.Select(p => (p.Prefab, rows[p].Chance, rows[p].Counter)); }
        }
        public (float Chance, int Counter) Get(string prefab)
        {
            // Last throws when the prefab has no row; TryGet is the form that does not throw.
            return rows[order.Last(p => p.Prefab == prefab)];
        }
        // Newest owned chance for the prefab, or false when the prefab has none.
        public bool TryGet(string prefab, out (float Chance, int Counter) row)
        {
            for (int i = order.Count - 1; i >= 0; i--)
                if (order[i].Prefab == prefab) { row = rows[order[i]]; return true; }
            row = default((float, int));
            return false;
        }
        // The row in the given chance's bucket.
        public bool TryGet(string prefab, float chance, out (float Chance, int Counter) row)
        {
            return rows.TryGetValue((prefab, NativeLuckCounters.Bucket(0, chance)), out row);
        }
        public void Set(string prefab, float chance, int counter)
        {
            if (string.IsNullOrEmpty(prefab)) throw new ArgumentException("Expected a prefab.", "prefab");
            (string, int) key = (prefab, NativeLuckCounters.Bucket(0, chance));
            // Removing before adding keeps one copy of the key and moves it to the end; the stored
            // chance is replaced too.
            order.Remove(key);
            order.Add(key);
            rows[key] = (chance, counter);
        }
        // Forgets the prefab's rows whatever chance they are on.
        public void Remove(string prefab)
        {
            foreach (var key in order.Where(p => p.Prefab == prefab).ToList())
            {
                order.Remove(key);
                rows.Remove(key);
            }
        }
        public void Apply(LuckDelta delta)
        {
            if (delta.Weighted)
                throw new InvalidOperationException("Weighted pity deltas require the source catalog.");
            if (delta.NewCounter >= 0) { Set(delta.Prefab, delta.Chance, delta.NewCounter); return; }
            // For a relative delta, current 3 and consumed 5 gives max(0, -2) = 0, and a missing
            // row counts as 0.
            int current = TryGet(delta.Prefab, delta.Chance, out var row) ? row.Counter : 0;
            Set(delta.Prefab, delta.Chance, Math.Max(0, current - delta.Consumed));
        }
    }
}
