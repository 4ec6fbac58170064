using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ZalraRia.Wildblood.Transfers
{
    /// <summary>
    /// Pouch drops ever handed to a player: an append-only set of derived keys
    /// kept in segmented journals. Each drop key records the item's bytes; a
    /// separate created frame records, once, the identity that completed it.
    /// </summary>
    public sealed class PouchDropLedger : IDisposable
    {
        /// <summary>
        /// The ledger reuses the decision journal only as a durable set. Records always stay
        /// Prepared, and their deadlines are never checked here.
        /// </summary>
        private const string Source = "wildblood.pouch.drop";
        private const string CreatedSuffix = ".created";
        private readonly string directory;
        private readonly int segmentCapacity, maxSegments;
        private readonly List<InventoryDecisionJournal> segments = new List<InventoryDecisionJournal>();
        private readonly Dictionary<string, InventoryDecisionRecord> records = new Dictionary<string, InventoryDecisionRecord>(StringComparer.Ordinal);

        public PouchDropLedger(string directory, int segmentCapacity = 4096, int maxSegments = 64)
        {
            if (segmentCapacity is < 2 or > 4096) throw new ArgumentOutOfRangeException(nameof(segmentCapacity));
            if (maxSegments is < 1 or > 1024) throw new ArgumentOutOfRangeException(nameof(maxSegments));
            this.directory = directory;
            this.segmentCapacity = segmentCapacity;
            this.maxSegments = maxSegments;
            try
            {
                Directory.CreateDirectory(directory);
                // Segments load in index order and stop at the first missing file, so a file after
                // a gap is never opened.
                for (var i = 0; i < maxSegments && File.Exists(SegmentPath(i)); i++) Open(i);
                if (segments.Count == 0) Open(0);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        private string SegmentPath(int index) => Path.Combine(directory, "drops-" + index.ToString("0000") + ".bin");

        private void Open(int index)
        {
            // Segments are opened with OpenOrCreate, so Writable can create the next file the
            // first time it is needed.
            var segment = new InventoryDecisionJournal(SegmentPath(index), segmentCapacity);
            segments.Add(segment);
            foreach (var record in segment.Snapshot())
            {
                if (records.ContainsKey(record.Id))
                {
                    // A key can appear in only one segment. A repeated id makes the ledger refuse
                    // to load.
                    throw new InvalidDataException("Duplicate pouch drop decision.");
                }
                records.Add(record.Id, record);
            }
        }

        /// <summary>None: no frame for the key. Marked: the drop is recorded.
        /// Created: the drop also carries its created frame.</summary>
        public PouchDropState State(string key)
        {
            // A created frame alone is enough to report Created, even when the key's marked frame
            // is absent.
            if (records.ContainsKey(key + CreatedSuffix))
            {
                return PouchDropState.Created;
            }
            if (!records.ContainsKey(key))
            {
                return PouchDropState.None;
            }
            return PouchDropState.Marked;
        }

        /// <summary>The marked record's bytes, or null when no frame of the drop
        /// carries them.</summary>
        public byte[] MarkedItem(string key) => records.TryGetValue(key, out var record) ? record.Before : null;

        /// <summary>Keys whose drop carries no created frame yet.</summary>
        public IReadOnlyList<string> Unresolved =>
            records.Keys
                .Where(k => !k.EndsWith(CreatedSuffix, StringComparison.Ordinal) && !records.ContainsKey(k + CreatedSuffix))
                .ToArray();

        /// <summary>The identity recorded by the key's created frame, or null when
        /// there is none.</summary>
        public string CreatedIdentity(string key) =>
            records.TryGetValue(key + CreatedSuffix, out var record) ? Encoding.UTF8.GetString(record.Metadata) : null;

        /// <summary>A drop already recorded here is Unknown; one already created is
        /// Created. markedElsewhere is the caller's view of other loaded slots.</summary>
        public PouchDropDecision Begin(string key, bool markedElsewhere, byte[] item = null)
        {
            if (!PouchDropKeys.IsKey(key)) throw new ArgumentException("Pouch drop key.", nameof(key));
            var state = State(key);
            if (state == PouchDropState.Marked) return PouchDropDecision.Unknown;
            if (state == PouchDropState.Created) return PouchDropDecision.Created;
            if (markedElsewhere) return PouchDropDecision.Unknown;
            var segment = Writable();
            if (segment == null) return PouchDropDecision.Unavailable;
            // The deadline 0 has no meaning here, because the ledger never calls Expire.
            var record = segment.Prepare(key, Source, key, 0,
                item ?? Array.Empty<byte>(), Array.Empty<byte>(), null);
            // The key is added to the index only after Prepare has returned, so a failed append
            // leaves no key behind.
            records.Add(key, record);
            return PouchDropDecision.Create;
        }

        /// <summary>Terminal-created mark for a recorded drop key. Set-once per identity:
        /// a retry succeeds only with the identity already recorded.</summary>
        public bool Complete(string key, string identity)
        {
            // Identities longer than 128 characters are refused, which keeps the UTF-8 metadata
            // well under the journal's 16384-byte limit.
            if (string.IsNullOrWhiteSpace(identity) || identity.Length > 128) return false;
            var existing = CreatedIdentity(key);
            // A retry with the same identity returns true without writing. A different identity
            // never overwrites the first.
            if (existing != null) return existing == identity;
            if (!records.ContainsKey(key)) return false;
            var segment = Writable();
            if (segment == null) return false;
            var frame = segment.Prepare(key + CreatedSuffix, Source, key, 0, Array.Empty<byte>(),
                Array.Empty<byte>(), Encoding.UTF8.GetBytes(identity));
            records.Add(frame.Id, frame);
            return true;
        }

        private InventoryDecisionJournal Writable()
        {
            // Only the newest segment takes writes. Older full segments stay read-only.
            var current = segments[^1];
            if (current.CanAdmit) return current;
            if (segments.Count >= maxSegments) return null;
            Open(segments.Count);
            // A newly opened segment that still cannot admit yields null rather than an exception.
            return segments[^1].CanAdmit ? segments[^1] : null;
        }
        public void Dispose()
        {
            foreach (var segment in segments) segment.Dispose();
            segments.Clear();
            records.Clear();
        }
    }
}
