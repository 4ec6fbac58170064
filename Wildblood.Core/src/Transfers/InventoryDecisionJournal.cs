/*
 * Persists inventory decision records as an append-only file of checksummed frames and rebuilds
 * the in-memory table from it on open. Prepare appends a Prepared frame for a new id. Each state
 * change appends a full successor frame for the same id instead of rewriting the earlier one.
 * Replay accepts a history only if each later frame repeats the record's fields and follows an
 * allowed transition. It cuts off a torn trailing frame but rejects a damaged complete one, and
 * any failed append faults the journal against further writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZalraRia.Wildblood.Transfers
{
    /// <summary>
    /// Images are cloned on the way in and on every read, so neither creator nor reader can alter
    /// bytes the journal has written; only the journal changes State.
    /// </summary>
    public sealed class InventoryDecisionRecord
    {
        private readonly byte[] before;
        private readonly byte[] after;
        private readonly byte[] metadata;
    public string Id { get; }
    public string Source { get; }
    public string Fingerprint { get; }
    public double Deadline { get; }
    public InventoryDecision State { get; internal set; }
        public byte[] Before => (byte[])before.Clone();
        public byte[] After => (byte[])after.Clone();
        public byte[] Metadata => (byte[])metadata.Clone();
        internal InventoryDecisionRecord(string id, string source, string fingerprint, double deadline, byte[] before, byte[] after, InventoryDecision state, byte[] metadata = null)
        {
            Id = id; Source = source; Fingerprint = fingerprint; Deadline = deadline;
            this.before = (byte[])before.Clone(); this.after = (byte[])after.Clone();
            // A null metadata is stored as empty, so it compares equal to the empty metadata of a
            // replayed version 1 frame.
            this.metadata = metadata == null ? Array.Empty<byte>() : (byte[])metadata.Clone();
            State = state;
        }
    }

    public sealed class InventoryDecisionJournal : IDisposable
    {
        private readonly FileStream stream;
        private readonly Dictionary<string, InventoryDecisionRecord> records = new Dictionary<string, InventoryDecisionRecord>(StringComparer.Ordinal);
        private const int Magic = 0x42575231;
        private const int MaxFrame = 4 * 1024 * 1024;
        private const long MaxFile = 256 * 1024 * 1024;
        /// <summary>
        /// Bounds distinct ids, not frames; transitions of admitted ids do not count against it.
        /// </summary>
        private readonly int capacity;
        private bool disposed;
        /// <summary>
        /// Set by any failed append; afterwards CanAdmit is false and Transition throws, because
        /// the file may end in a partial frame.
        /// </summary>
        private bool faulted;
        public InventoryDecisionJournal(string path, int capacity = 4096) : this(path, capacity, false) { }
        public InventoryDecisionJournal(string path, bool requireExisting) : this(path, 4096, requireExisting) { }
        public InventoryDecisionJournal(string path, int capacity, bool requireExisting)
        {
            if (capacity < 1 || capacity > 4096) throw new ArgumentOutOfRangeException(nameof(capacity));
            this.capacity = capacity;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // With requireExisting, FileMode.Open throws for a missing file instead of creating an
            // empty journal; other handles may read the file but not write it.
            stream = new FileStream(path, requireExisting ? FileMode.Open : FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.Read);
            // No object is returned when replay fails, so the handle is released here before the
            // exception leaves.
            try { Read(); } catch { stream.Dispose(); throw; }
        }
        public InventoryDecisionRecord Find(string id) => records.TryGetValue(id, out var record) ? record : null;
        /// <summary>
        /// The list is a copy but holds the live record instances, which Transition requires by
        /// reference.
        /// </summary>
        public IReadOnlyList<InventoryDecisionRecord> Snapshot() => Array.AsReadOnly(records.Values.ToArray());
        /// <summary>
        /// Admission stops 4 MiB below the file limit, leaving room for at least one more
        /// maximum-size frame, such as a transition of an admitted record.
        /// </summary>
        public bool CanAdmit => !disposed && !faulted && records.Count < capacity && stream.Length < MaxFile - 4L * 1024 * 1024;

        /// <summary>
        /// Record admission fails while capacity is exhausted. The participant expires old prepared
        /// transactions before calling it; already-admitted records are never overwritten.
        /// </summary>
        public InventoryDecisionRecord Prepare(string id, string source, string fingerprint, double deadline, byte[] before, byte[] after, byte[] metadata = null)
        {
            // Identity strings are checked first and throw InvalidDataException, unlike the other
            // denials.
            Text(id); Text(source); Text(fingerprint);
            // Two images of 2,080,768 bytes plus 16,384 of metadata total 4,177,920 bytes. That
            // leaves 16,384 of the 4,194,304-byte frame for three strings of at most 512
            // characters and the fixed fields, so an admitted record's frames stay under MaxFrame.
            if (!CanAdmit || records.ContainsKey(id) || double.IsNaN(deadline) || double.IsInfinity(deadline) ||
                before == null || after == null || before.Length > 2080768 ||
                after.Length > 2080768 || (metadata?.Length ?? 0) > 16384)
            {
                throw new InvalidOperationException("Journal admission denied.");
            }
            var record = new InventoryDecisionRecord(id, source, fingerprint, deadline, before, after, InventoryDecision.Prepared, metadata);
            // The frame is on disk before the id enters the table. If Append throws, the id stays
            // unrecorded and the journal is faulted.
            Append(record); records.Add(id, record); return record;
        }

        public void Transition(InventoryDecisionRecord record, InventoryDecision next)
        {
            // Only the instance currently held for the id is accepted, so a stale or separate
            // object with the same id cannot drive a transition.
            if (disposed || faulted || !records.TryGetValue(record.Id, out var current) || !ReferenceEquals(record, current))
            {
                throw new InvalidOperationException("Inactive journal record.");
            }
            if (!Allowed(record.State, next)) throw new InvalidOperationException("Invalid durable inventory transition.");
            // Repeating the current state is allowed but writes nothing.
            if (next == record.State) return;
            var successor = new InventoryDecisionRecord(record.Id, record.Source, record.Fingerprint, record.Deadline,
                record.Before, record.After, next, record.Metadata);
            // Appending before assigning State keeps memory from running ahead of disk, so a
            // failed append leaves the old state.
            Append(successor);
            record.State = next;
        }

        /// <summary>
        /// Aborted and Committed are terminal; replay checks history with the same rule.
        /// </summary>
        private static bool Allowed(InventoryDecision old, InventoryDecision next) =>
            old == next ||
            (old == InventoryDecision.Prepared && next is InventoryDecision.Decided or InventoryDecision.Aborted) ||
            (old == InventoryDecision.Decided && next == InventoryDecision.Committed);

        private static void Text(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > 512 || value.IndexOfAny(new[] { '\0', '\r', '\n' }) >= 0)
                throw new InvalidDataException("Invalid journal identity.");
        }
        private void Append(InventoryDecisionRecord record)
        {
            try
            {
            using var body = new MemoryStream();
            using (var writer = new BinaryWriter(body, Encoding.UTF8, true))
            {
                // Read parses the body in this order: version, three length-prefixed UTF-8
                // strings, deadline, state, then before, after and metadata, each as an int length
                // followed by its bytes.
                writer.Write(2); writer.Write(record.Id); writer.Write(record.Source); writer.Write(record.Fingerprint);
                writer.Write(record.Deadline); writer.Write((int)record.State);
                WriteImage(writer, record.Before); WriteImage(writer, record.After); WriteImage(writer, record.Metadata);
            }
            var bytes = body.ToArray();
            // The 40 bytes are frame overhead: a 4-byte magic, a 4-byte length and a 32-byte
            // SHA-256 of the body.
            if (bytes.Length > MaxFrame || stream.Length + bytes.Length + 40L > MaxFile)
            {
                throw new IOException("Journal storage capacity reached.");
            }
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(Magic); writer.Write(bytes.Length); writer.Write(bytes);
                using var hash = SHA256.Create(); writer.Write(hash.ComputeHash(bytes));
                writer.Flush();
            }
            // Flush(true) pushes operating-system buffers to the device, so a returned append
            // survives a crash.
            stream.Flush(true);
            }
            catch { faulted = true; throw; }
        }
        private static void WriteImage(BinaryWriter writer, byte[] image)
        {
            writer.Write(image.Length);
            writer.Write(image);
        }
        private static byte[] ReadImage(BinaryReader reader)
        {
            var length = reader.ReadInt32();
            // Checking the length against the bytes left in the body makes a corrupt length fail
            // here instead of allocating a huge array.
            if (length < 0 || length > 2096128 || length > reader.BaseStream.Length - reader.BaseStream.Position)
                throw new InvalidDataException("Invalid inventory image.");
            return reader.ReadBytes(length);
        }
        private void Read()
        {
            if (stream.Length > MaxFile) throw new InvalidDataException("Journal too large.");
            // Offset just past the last fully validated frame; a torn tail is cut back to it.
            long complete = 0;
            using var reader = new BinaryReader(stream, Encoding.UTF8, true);
            while (stream.Position < stream.Length)
            {
                // Fewer than 8 bytes cannot hold magic and length, so the rest is treated as an
                // interrupted append and truncated.
                if (stream.Length - stream.Position < 8) { Truncate(complete); break; }
                // A complete frame with a wrong signature, bad length or bad checksum is damage,
                // not a torn write, so opening fails rather than dropping records.
                if (reader.ReadInt32() != Magic) throw new InvalidDataException("Journal frame signature mismatch.");
                var length = reader.ReadInt32();
                if (length < 0 || length > MaxFrame) throw new InvalidDataException("Journal frame exceeds bounds.");
                // If the announced body and its hash are not all present, the append was torn; for
                // example, 10 bytes left after a header announcing 100 are cut.
                if (stream.Length - stream.Position < length + 32L) { Truncate(complete); break; }
                var bytes = reader.ReadBytes(length); var hash = reader.ReadBytes(32);
                using (var sha = SHA256.Create()) if (!hash.AsSpan().SequenceEqual(sha.ComputeHash(bytes)))
                        throw new InvalidDataException("Journal frame checksum mismatch.");
                InventoryDecisionRecord record;
                try
                {
                    using var body = new MemoryStream(bytes);
                    using var parsed = new BinaryReader(body, Encoding.UTF8);
                    var version = parsed.ReadInt32();
                    // Version 1 frames carry no metadata and load with an empty array.
                    if (version is not 1 and not 2) throw new InvalidDataException("Unknown journal version.");
                    var id = parsed.ReadString(); var source = parsed.ReadString(); var fingerprint = parsed.ReadString();
                    Text(id); Text(source); Text(fingerprint);
                    var deadline = parsed.ReadDouble(); if (double.IsNaN(deadline) || double.IsInfinity(deadline)) throw new InvalidDataException("Invalid deadline.");
                    var state = (InventoryDecision)parsed.ReadInt32();
                    if (state != InventoryDecision.Prepared && state != InventoryDecision.Decided &&
                        state != InventoryDecision.Committed && state != InventoryDecision.Aborted)
                        throw new InvalidDataException("Invalid decision state.");
                    var before = ReadImage(parsed); var after = ReadImage(parsed);
                    var metadata = version == 2 ? ReadImage(parsed) : Array.Empty<byte>();
                    if (metadata.Length > 16384)
                    {
                        throw new InvalidDataException("Journal metadata exceeds bounds.");
                    }
                    record = new InventoryDecisionRecord(id, source, fingerprint, deadline, before, after, state, metadata);
                    // Leftover bytes mean the layout disagrees with the frame length, so the frame
                    // is rejected.
                    if (body.Position != body.Length) throw new InvalidDataException("Journal record has trailing bytes.");
                }
                catch (EndOfStreamException e) { throw new InvalidDataException("Invalid complete journal frame.", e); }
                // A repeated id must match every field of its earlier frame and follow an allowed
                // transition, including a same-state repeat.
                if (records.TryGetValue(record.Id, out var existing))
                {
                    if (record.Source != existing.Source || record.Fingerprint != existing.Fingerprint ||
                        record.Deadline != existing.Deadline || !record.Before.AsSpan().SequenceEqual(existing.Before) ||
                        !record.After.AsSpan().SequenceEqual(existing.After) ||
                        !record.Metadata.AsSpan().SequenceEqual(existing.Metadata) || !Allowed(existing.State, record.State))
                    {
                        throw new InvalidDataException("Conflicting journal history.");
                    }
                }
                else if (records.Count >= capacity || record.State != InventoryDecision.Prepared)
                {
                    // A new id must start Prepared and fit within capacity, so a file written with
                    // more ids than this instance's capacity fails to open.
                    throw new InvalidDataException("Invalid journal admission history.");
                }
                // The later frame replaces the earlier one, leaving each id's latest state in the
                // table.
                records[record.Id] = record; complete = stream.Position;
            }
            stream.Position = stream.Length;
        }
        /// <summary>
        /// The truncation reaches disk before any new frame is appended after it.
        /// </summary>
        private void Truncate(long complete) { stream.SetLength(complete); stream.Position = complete; stream.Flush(true); }
        public void Dispose()
        {
            // Repeat calls do nothing. Find and Snapshot still answer from memory afterwards, but
            // writes are refused.
            if (disposed) return;
            disposed = true;
            stream.Dispose();
        }
    }
}
