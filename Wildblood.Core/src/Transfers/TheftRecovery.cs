using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ZalraRia.Wildblood.Transfers;

// A bounded set of received transfer outcomes, one row per root.
public sealed class TheftOutcomeArchive
{
    public const int Capacity = 32;
    readonly List<(string Root, string Fingerprint, bool Approved)> entries = new();
    public int Count => entries.Count;
    public bool CanRecord => entries.Count < Capacity;
    public IReadOnlyList<(string Root, string Fingerprint, bool Approved)> Entries => entries.AsReadOnly();

    public TheftStatusAnswer Find(string root, string fingerprint)
    {
        // Rows are unique per root, so the first match decides the answer. A root stored with a
        // different fingerprint answers Unknown rather than Denied.
        foreach (var entry in entries)
            if (entry.Root == root)
                return entry.Fingerprint != fingerprint ? TheftStatusAnswer.Unknown
                    : entry.Approved ? TheftStatusAnswer.Approved : TheftStatusAnswer.Denied;
        return TheftStatusAnswer.Unknown;
    }

    public bool Contains(string root) { return entries.Any(e => e.Root == root); }

    // Records one outcome. A repeated root must carry the identical
    // answer; a different answer is a protocol violation and refused.
    public bool Record(string root, string fingerprint, bool approved)
    {
        if (!TheftWire.IsRoot(root) || !TheftWire.IsFingerprint(fingerprint)) return false;
        foreach (var entry in entries)
            if (entry.Root == root) return entry.Fingerprint == fingerprint && entry.Approved == approved;
        // A full archive refuses a new root. Acknowledge frees a row.
        if (!CanRecord) return false;
        entries.Add((root, fingerprint, approved));
        return true;
    }

    // Releases the row for the given root and fingerprint.
    public bool Acknowledge(string root, string fingerprint)
    {
        int index = entries.FindIndex(e => e.Root == root && e.Fingerprint == fingerprint);
        if (index < 0) return false;
        entries.RemoveAt(index);
        return true;
    }

    public byte[] Encode()
    {
        using var stream = new MemoryStream();
        using (var w = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            // Format version 1, then the count, then the rows. Decode expects the same order.
            w.Write(1);
            w.Write(entries.Count);
            foreach (var (root, fingerprint, approved) in entries)
            {
                w.Write(root);
                w.Write(fingerprint);
                w.Write(approved);
            }
        }
        return stream.ToArray();
    }

    public static TheftOutcomeArchive Decode(byte[]? bytes)
    {
        var archive = new TheftOutcomeArchive();
        if (bytes == null || bytes.Length == 0) return archive;
        // 3208 is 8 header bytes plus 32 rows of 100 bytes each. A row is a 1-byte length prefix
        // with 32 root characters, a 1-byte prefix with 64 fingerprint characters, and 1 bool
        // byte.
        if (bytes.Length > 3208)
            throw new InvalidDataException("Theft outcome archive exceeds its bound.");
        using var reader = new BinaryReader(new MemoryStream(bytes, false), Encoding.UTF8);
        try
        {
            if (reader.ReadInt32() != 1)
                throw new InvalidDataException("Theft outcome archive version.");
            int count = reader.ReadInt32();
            if (count < 0 || count > Capacity)
                throw new InvalidDataException("Theft outcome archive count.");
            for (int i = 0; i < count; i++)
            {
                string root = reader.ReadString();
                string fingerprint = reader.ReadString();
                bool approved = reader.ReadBoolean();
                // A duplicate root is refused, which keeps the one-row-per-root rule that Find and
                // Record rely on.
                if (!TheftWire.IsRoot(root) || !TheftWire.IsFingerprint(fingerprint) || archive.Contains(root))
                    throw new InvalidDataException("Theft outcome archive row.");
                archive.entries.Add((root, fingerprint, approved));
            }
            if (reader.BaseStream.Position != bytes.Length)
                throw new InvalidDataException("Theft outcome archive trailing data.");
            return archive;
        }
        catch (EndOfStreamException)
        {
            throw new InvalidDataException("Theft outcome archive truncated.");
        }
    }
}

// The owner's single answer rule. An archived outcome answers first;
// otherwise a fingerprint still in the owner's pouch is approved, and
// anything else is Unknown.
public static class TheftOwnerStatus
{
    public static TheftStatusAnswer Answer(TheftOutcomeArchive archive,
        Func<string, string, bool> pouchHolds, string root, string fingerprint)
    {
        if (!TheftWire.IsRoot(root) || !TheftWire.IsFingerprint(fingerprint))
            return TheftStatusAnswer.Unknown;
        // An archived root always answers from the archive, even when the pouch would hold it. A
        // fingerprint mismatch there yields Unknown.
        if (archive.Contains(root)) return archive.Find(root, fingerprint);
        if (!pouchHolds(root, fingerprint)) return TheftStatusAnswer.Unknown;
        return TheftStatusAnswer.Approved;
    }

    // Answers like `Answer`; a valid root that is neither archived nor
    // held is denied and recorded, or stays Unknown if the archive is full.
    public static TheftStatusAnswer Decide(TheftOutcomeArchive archive,
        Func<string, string, bool> pouchHolds, string root, string fingerprint,
        out bool recorded)
    {
        recorded = false;
        var answer = Answer(archive, pouchHolds, root, fingerprint);
        // Only a valid, unarchived, unheld pair reaches the denial record, so an existing row is
        // never overwritten.
        if (answer != TheftStatusAnswer.Unknown || !TheftWire.IsRoot(root) ||
            !TheftWire.IsFingerprint(fingerprint) || archive.Contains(root))
            return answer;
        // When the archive is full the answer stays Unknown instead of Denied, because a denial
        // that was not recorded could later turn into an approval.
        if (!archive.Record(root, fingerprint, false)) return TheftStatusAnswer.Unknown;
        recorded = true;
        return TheftStatusAnswer.Denied;
    }
}

// World-save carrier for the outcome archive: one key/value pair per
// root, "wildblood_theft_<root>" -> fingerprint plus a 0/1 flag.
public static class TheftWorldArchive
{
    public const string Prefix = "wildblood_theft_";
    public const int Capacity = 256;
    public static string Key(string root) { return Prefix + root; }

    // One row as "<key> <value>".
    public static string Entry(string root, string fingerprint, bool approved)
    {
        if (!TheftWire.IsRoot(root) || !TheftWire.IsFingerprint(fingerprint))
            throw new InvalidDataException("Theft world archive row.");
        return Key(root) + " " + Value(fingerprint, approved);
    }

    public static string Value(string fingerprint, bool approved)
    {
        return fingerprint + (approved ? "1" : "0");
    }

    // Decodes the value stored under `Key(root)`, given the fingerprint
    // the request carried for it. Anything that is not exactly the
    // fingerprint plus a 0/1 tag is not an answer the writer could have
    // produced, so it reads back as Unknown rather than an outcome.
    public static TheftStatusAnswer Read(string value, string fingerprint)
    {
        // 65 is the 64-character fingerprint plus one tag character. The prefix check is ordinal,
        // so a row stored for another fingerprint reads as Unknown.
        if (value == null || value.Length != 64 + 1 || !TheftWire.IsFingerprint(fingerprint) ||
            !value.StartsWith(fingerprint, StringComparison.Ordinal))
            return TheftStatusAnswer.Unknown;
        switch (value[64])
        {
            case '1': return TheftStatusAnswer.Approved;
            case '0': return TheftStatusAnswer.Denied;
            default: return TheftStatusAnswer.Unknown;
        }
    }

    // The whole archive as rows, in arrival order.
    public static IReadOnlyList<string> Rows(TheftOutcomeArchive archive)
    {
        return archive.Entries.Select(e => Entry(e.Root, e.Fingerprint, e.Approved)).ToArray();
    }

    // Whether adding `adding` new rows to a carrier holding `existing`
    // stays within its bound; `lastChance` admits them regardless.
    public static bool Admit(int existing, int adding, bool lastChance)
    {
        // With existing 250, adding 6 is admitted and adding 7 is not, unless lastChance is set.
        // Adding nothing is always admitted.
        return adding == 0 || lastChance || existing + adding <= Capacity;
    }
}
