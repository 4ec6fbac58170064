/*
 * Prunes four decision journals that share root ids and keeps them consistent if the process stops
 * partway. Run first calls Recover to settle any half-finished swap. Prune then reads every
 * journal and refuses to retire anything while a record is not Committed or an intent lacks
 * receipts. Otherwise it picks the roots to drop and records them in the pending manifest before
 * Compact rewrites each journal through a staged copy and File.Replace. The manifest carries
 * queued roots across runs. Staged and backup files use fixed suffixes that Recover resolves.
 */
namespace ZalraRia.Wildblood.Transfers;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public static class TheftJournalCleanup
{
    /// <summary>
    /// Once count pruning triggers, this many intents with the highest Counter survive: 70 intents
    /// with Trigger 64 retire the 38 with the lowest counters.
    /// </summary>
    public const int KeepRecent = 32;
    /// <summary>
    /// Count pruning starts only when intents strictly exceed this, so exactly 64 intents retire
    /// nothing by count.
    /// </summary>
    public const int Trigger = 64;
    public const string Manifest = "cleanup.pending";

    /// <summary>
    /// Order matters: index 0 is the intent journal, whose existence gates Prune and whose records
    /// define the known roots, and the other three are treated as receipt journals.
    /// </summary>
    private static readonly string[] Journals =
    {
        "intent.bin", "outcome.bin", "debit.bin", "settlement.bin"
    };
    private const string Copy = ".cleanup-new";
    private const string Backup = ".cleanup-old";

    public static string DebitSource(string root) =>
        "wildblood.theft.debit." + root;
    public static string SettleSource(string root) =>
        "wildblood.theft.settle." + root;
    public static IEnumerable<string> Sources(string root)
    {
        yield return DebitSource(root);
        yield return SettleSource(root);
    }

    /// <summary>
    /// Settles leftovers of an interrupted Compact or WriteManifest. If the live journal exists,
    /// its backup is stale and is deleted, and if the live file is gone the backup is moved back in
    /// its place. Staged copies are never kept and are deleted.
    /// </summary>
    public static void Recover(string directory)
    {
        if (!Directory.Exists(directory))
        {
            return;
        }
        foreach (string name in Journals)
        {
            string path = Path.Combine(directory, name);
            string previous = path + Backup;
            string staged = path + Copy;
            if (File.Exists(previous))
            {
                if (File.Exists(path)) File.Delete(previous);
                else File.Move(previous, path);
            }
            if (File.Exists(staged)) File.Delete(staged);
        }
        string manifest = Path.Combine(directory, Manifest) + Copy;
        if (File.Exists(manifest)) File.Delete(manifest);
    }

    public static TheftCleanupResult Run(
        string directory, Func<string, bool> receiptSaved)
    {
        // Recovery runs first so Prune never reads a set of journals in which a swap was left half
        // done.
        Recover(directory);
        try
        {
            return Prune(directory, receiptSaved, KeepRecent, Trigger, null);
        }
        catch (Exception error)
        {
            // A second Recover clears the staged files from the failed attempt, and the error's
            // type name is returned instead of being thrown.
            Recover(directory);
            return new TheftCleanupResult(
                Array.Empty<TheftRequest>(), Array.Empty<string>(), 0, 0, null,
                error.GetType().Name);
        }
    }

    public static TheftCleanupResult Prune(
        string directory,
        Func<string, bool> receiptSaved,
        int keep,
        int trigger,
        Action<string>? step)
    {
        // keep must be at least 1 and trigger at least keep, otherwise this throws before any file
        // is touched.
        if (keep < 1 || trigger < keep)
        {
            throw new ArgumentOutOfRangeException(nameof(trigger));
        }
        if (!File.Exists(Path.Combine(directory, Journals[0])))
        {
            return TheftCleanupResult.None;
        }

        var all = Journals.ToDictionary(n => n,
            n => Read(Path.Combine(directory, n)));
        var intents = all[Journals[0]].Select(r => new TheftIntent(r)).ToList();
        var present = new HashSet<string>(all.Values.SelectMany(
            l => l.Select(r => r.Id)), StringComparer.Ordinal);
        // A queued root stays only while some journal still holds it or any of its sources reports
        // a saved receipt, and the others drop out of the rewritten manifest.
        var pending = ReadManifest(directory).Where(root =>
            present.Contains(root) ||
            Sources(root).Any(receiptSaved)).ToList();

        // Any record that is not Committed, in any journal, blocks retirement for this run, but
        // the manifest is still rewritten below.
        string? stop =
            all.Values.SelectMany(l => l).Any(r => r.State != InventoryDecision.Committed)
                ? "unsettled"
                : null;
        if (stop == null)
        {
            var receipts = all
                .Where(p => p.Key != Journals[0])
                .Select(p => p.Value)
                .ToList();
            foreach (var intent in intents)
            {
                // Each receipt journal must hold the intent's root and both sources must report
                // saved receipts, and one failing intent stops the whole run.
                if (receipts.Any(l => l.All(r => r.Id != intent.Root)) ||
                    !Sources(intent.Root).All(receiptSaved))
                {
                    stop = "unconfirmed";
                    break;
                }
            }
        }

        List<TheftIntent> retire = new();
        HashSet<string> remove = new(StringComparer.Ordinal);
        if (stop == null)
        {
            // Takes the intents beyond the keep newest by Counter, but only when the count exceeds
            // trigger, plus every intent whose root is queued in the manifest.
            retire = (intents.Count <= trigger
                ? Enumerable.Empty<TheftIntent>()
                : intents.OrderByDescending(i => i.Request.Counter).Skip(keep))
                .Concat(intents.Where(i => pending.Contains(i.Root)))
                .Distinct()
                .ToList();
            remove.UnionWith(retire.Select(i => i.Root));
            var known = new HashSet<string>(
                intents.Select(i => i.Root), StringComparer.Ordinal);
            // Ids found in a journal that match no intent are removed too, which clears orphaned
            // receipt records.
            remove.UnionWith(present.Where(id => !known.Contains(id)));
        }
        // The manifest is written before any journal changes, so if compaction is interrupted the
        // roots stay queued for the next run.
        var manifest = pending.Concat(remove).Distinct(StringComparer.Ordinal).ToList();
        // Reported as waiting: queued roots already gone from the journals, or being removed in
        // this run.
        var waiting = manifest.Where(r => !present.Contains(r) || remove.Contains(r))
            .ToList();
        WriteManifest(directory, manifest);
        // With nothing to compact, the result is None only when the manifest is empty and nothing
        // blocked the run, otherwise it reports the stop reason and the waiting roots.
        if (remove.Count == 0)
        {
            return manifest.Count == 0 && stop == null
                ? TheftCleanupResult.None
                : new TheftCleanupResult(
                    Array.Empty<TheftRequest>(), waiting, 0, intents.Count, stop, null);
        }
        step?.Invoke("manifest");
        int records = 0;
        foreach (string name in Journals)
        {
            records += Compact(directory, name, all[name], remove, step);
        }
        return new TheftCleanupResult(retire.Select(i => i.Request).ToList(),
            waiting, records, intents.Count - retire.Count, null, null);
    }

    private static IReadOnlyList<InventoryDecisionRecord> Read(string path)
    {
        if (!File.Exists(path))
        {
            return Array.Empty<InventoryDecisionRecord>();
        }
        // Opened with the same arguments that Compact uses for its check, then read as a snapshot.
        using var journal = new InventoryDecisionJournal(path, true);
        return journal.Snapshot();
    }

    /// <summary>
    /// Rewrites one journal without the removed ids and returns how many records were dropped. A
    /// journal with nothing to drop is left untouched.
    /// </summary>
    private static int Compact(
        string directory,
        string name,
        IReadOnlyList<InventoryDecisionRecord> all,
        HashSet<string> remove,
        Action<string>? step)
    {
        var keep = all.Where(r => !remove.Contains(r.Id)).ToList();
        if (keep.Count == all.Count)
        {
            return 0;
        }
        string path = Path.Combine(directory, name), copy = path + Copy,
            backup = path + Backup;
        if (File.Exists(copy)) File.Delete(copy);

        using (var fresh = new InventoryDecisionJournal(copy, 4096))
        {
            foreach (var record in keep)
            {
                // Each record is replayed as Prepare followed by the transitions from Steps, so
                // the copy reaches the same state through the journal's own calls.
                var started = fresh.Prepare(record.Id, record.Source,
                    record.Fingerprint, record.Deadline, record.Before,
                    record.After, record.Metadata);
                foreach (var state in Steps(record.State))
                {
                    fresh.Transition(started, state);
                }
            }
        }
        // Reopens the copy and compares the count and every field before the swap. A mismatch
        // throws and leaves the live journal as it was, and Recover later deletes the copy.
        using (var check = new InventoryDecisionJournal(copy, true))
        {
            if (check.Snapshot().Count != keep.Count ||
                keep.Any(r => !Same(r, check.Find(r.Id))))
            {
                throw new InvalidDataException(
                    "Theft journal copy differs from the kept records.");
            }
        }
        step?.Invoke(name + ".copied");
        // Replace keeps the old file as a backup until the next line deletes it, and Recover
        // handles an interruption at either point.
        File.Replace(copy, path, backup);
        step?.Invoke(name + ".swapped");
        File.Delete(backup);
        return all.Count - keep.Count;
    }

    /// <summary>
    /// Maps a final state to the transitions that reach it after Prepare, and any other state
    /// yields none. Prune compacts only when every record is Committed, so that is the case used
    /// there.
    /// </summary>
    private static IEnumerable<InventoryDecision> Steps(InventoryDecision state)
    {
        switch (state)
        {
            case InventoryDecision.Decided:
                yield return InventoryDecision.Decided;
                break;
            case InventoryDecision.Committed:
                yield return InventoryDecision.Decided;
                yield return InventoryDecision.Committed;
                break;
            case InventoryDecision.Aborted:
                yield return InventoryDecision.Aborted;
                break;
        }
    }

    /// <summary>
    /// Compares two records field by field, with the sequences compared element by element, and
    /// returns false when the copy has no record for the id.
    /// </summary>
    private static bool Same(
        InventoryDecisionRecord left, InventoryDecisionRecord right) =>
        right != null && left.Id == right.Id &&
        left.Source == right.Source && left.Fingerprint == right.Fingerprint &&
        left.Deadline.Equals(right.Deadline) && left.State == right.State &&
        left.Before.SequenceEqual(right.Before) &&
        left.After.SequenceEqual(right.After) &&
        left.Metadata.SequenceEqual(right.Metadata);

    private static List<string> ReadManifest(string directory)
    {
        string path = Path.Combine(directory, Manifest);
        if (!File.Exists(path))
        {
            return new List<string>();
        }
        try
        {
            var lines = File.ReadAllLines(path).Where(l => l.Length != 0).ToList();
            // One malformed line discards the whole manifest rather than part of it, and duplicate
            // roots collapse to one.
            return lines.All(TheftWire.IsRoot)
                ? lines.Distinct(StringComparer.Ordinal).ToList()
                : new List<string>();
        }
        catch (IOException)
        {
            // An unreadable manifest counts as having no pending roots.
            return new List<string>();
        }
    }

    private static void WriteManifest(string directory, IReadOnlyCollection<string> roots)
    {
        string path = Path.Combine(directory, Manifest);
        // An empty set deletes the manifest, so a missing manifest means nothing is pending.
        if (roots.Count == 0)
        {
            if (File.Exists(path)) File.Delete(path);
            return;
        }
        string copy = path + Copy;
        using (var stream = new FileStream(
            copy, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var writer = new StreamWriter(stream))
        {
            foreach (string root in roots)
            {
                writer.WriteLine(root);
            }
            writer.Flush();
            // Flush(true) pushes the data to disk before the staged file takes the place of the
            // live manifest.
            stream.Flush(true);
        }
        // Replace needs an existing target, so the first write moves the copy instead.
        if (File.Exists(path)) File.Replace(copy, path, null);
        else File.Move(copy, path);
    }
}
