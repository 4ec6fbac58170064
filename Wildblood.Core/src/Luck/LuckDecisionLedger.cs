/*
 * Keeps a durable ledger of luck decisions for one world and player on top of an inventory
 * decision journal. Each request becomes a grant record, then a result record, and may later gain
 * a recovery receipt or be folded into a checkpoint. Ask, Submit, MarkApplied and Acknowledge must
 * run in that order, each moving one record through Prepared, Decided and Committed. A per-(world,
 * player) revision counter advances to the result revision plus one when a result commits. Loading
 * replays and cross-checks every record, throwing on any inconsistency. A file-backed ledger also
 * holds an exclusive owner marker and compacts itself at capacity by archiving the journal and
 * carrying one entry forward behind a floor file or a checkpoint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ZalraRia.Wildblood.Transfers;

namespace ZalraRia.Wildblood.Luck;

/// <summary>
/// Write failures in compaction, recovery, marker updates and RecoverApplied set the unavailable
/// flag, and so does Dispose. After that, Ask, Submit, MarkApplied, Acknowledge and the recovery
/// and counter-plan methods refuse or return false. Revision, Held and RetainedOperations still
/// answer from memory.
/// </summary>
public sealed class LuckDecisionLedger : IDisposable
{
    /// <summary>
    /// Source tags say which payload a journal record carries. Load rejects any journal that holds
    /// a record with a tag outside these four.
    /// </summary>
    private const string GrantSource = "wildblood.luck.grant.v1";
    private const string ResultSource = "wildblood.luck.result.v1";
    private const string ReceiptSource = "wildblood.luck.recovery-receipt.v1";
    /// <summary>
    /// A journal may contain at most one checkpoint record, and it must use the fixed CheckpointId
    /// below.
    /// </summary>
    private const string CheckpointSource = "wildblood.luck.checkpoint.v2";
    private const string CheckpointId = "luck.checkpoint/v2";

    /// <summary>
    /// Not readonly because both compaction paths dispose this journal and open a new one at the
    /// same path.
    /// </summary>
    private InventoryDecisionJournal journal;
    private readonly string ownerEpoch;
    private readonly int maximumOperations;
    /// <summary>
    /// Null when the ledger wraps a caller-supplied journal. Such a ledger has no store identity:
    /// MatchesStore is false, so recovery and counter-plan calls fail, while Ask accepts any world
    /// and player.
    /// </summary>
    private readonly string? path;
    private readonly long storeWorld;
    private readonly long storePlayer;
    /// <summary>
    /// Handle on the .owner marker, opened with FileShare.None and kept for the ledger's lifetime,
    /// so a second file-backed ledger on the same path cannot open it.
    /// </summary>
    private FileStream? storeLock;
    private LuckRecoveryCheckpoint? checkpoint;
    private bool unavailable;
    /// <summary>
    /// One Entry per retained grant, keyed by request id with ordinal comparison, so ids differing
    /// only in case are distinct.
    /// </summary>
    private readonly Dictionary<string, Entry> entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Next expected revision per (world, player). A committed result at revision r raises it to r
    /// + 1, and a missing key reads as 0.
    /// </summary>
    private readonly Dictionary<(long World, long Player), long> revisions = new();

    public LuckDecisionLedger(
        InventoryDecisionJournal journal,
        string ownerEpoch,
        int maximumOperations = 128)
    {
        // If Load fails, it disposes this journal before rethrowing. On success the journal stays
        // the caller's to dispose, because Dispose closes the journal only when the ledger opened
        // it from a path.
        this.journal = journal ?? throw new ArgumentNullException(nameof(journal));
        // Passes ownerEpoch through the codec's text check with a limit of 128 before anything is
        // stored or loaded.
        LuckDecisionCodec.Text(ownerEpoch, 128);
        if (maximumOperations is < 1 or > 256) throw new ArgumentOutOfRangeException(nameof(maximumOperations));
        this.ownerEpoch = ownerEpoch;
        this.maximumOperations = maximumOperations;
        Load();
    }

    /// <summary>
    /// Replays the journal in fixed passes: checkpoint, grants, results, then receipts. Each later
    /// pass looks up entries built by an earlier one, so a result or receipt without its grant is
    /// rejected. Every pass calls Snapshot again and filters by source tag.
    /// </summary>
    private void Load()
    {
        try
        {
            // Unknown sources are rejected up front, so the later passes can assume each record
            // belongs to exactly one of them.
            if (journal.Snapshot().Any(static record =>
                    record.Source is not GrantSource and not ResultSource and not ReceiptSource and not CheckpointSource))
                throw new InvalidDataException("Unsupported luck journal record.");
            foreach (var record in journal.Snapshot().Where(static record => record.Source == CheckpointSource))
            {
                // A second checkpoint fails the checkpoint-not-null test. The record must be
                // committed, with zero deadline, empty Before and Metadata, and a fingerprint
                // equal to the hash of its payload.
                if (checkpoint is not null || record.Id != CheckpointId ||
                    record.State != InventoryDecision.Committed || record.Deadline != 0d ||
                    record.Before.Length != 0 || record.Metadata.Length != 0 ||
                    record.Fingerprint != LuckDecisionCodec.Hash(record.After))
                    throw new InvalidDataException("Invalid luck checkpoint record.");
                checkpoint = LuckRecoveryCheckpoint.Decode(record.After);
                // Seeds the counter from the checkpoint head. Committed results may only raise it
                // later, because the result pass takes Math.Max.
                revisions[(checkpoint.World, checkpoint.Player)] = checkpoint.HeadRevision;
            }
            foreach (var record in journal.Snapshot().Where(static record => record.Source == GrantSource))
            {
                var grant = LuckDecisionCodec.DecodeGrant(record.Metadata);
                var hash = RequestHash(grant.Request);
                // A grant record's id must derive from its request id, and its fingerprint must be
                // the request hash. Before and After must both equal the UTF-8 base image, it must
                // not be aborted, and its request id must be unique.
                if (record.Id != GrantId(grant.Request.Id) || record.Fingerprint != hash ||
                    !record.Before.SequenceEqual(System.Text.Encoding.UTF8.GetBytes(grant.BaseImage)) ||
                    !record.Before.SequenceEqual(record.After) ||
                    record.State is InventoryDecision.Aborted || entries.ContainsKey(grant.Request.Id))
                    throw new InvalidDataException("Conflicting retained luck grant.");
                entries.Add(grant.Request.Id, new Entry(grant, record));
            }
            // Two grants for the same world, player and revision would be separate operations
            // built on the same base, so any such group fails the load.
            var admittedRevisions = entries.Values.GroupBy(entry =>
                (entry.Grant.Request.World, entry.Grant.Request.Player, entry.Grant.Revision));
            if (admittedRevisions.Any(group => group.Count() != 1))
                throw new InvalidDataException("Conflicting luck operations share a recipient revision.");
            foreach (var record in journal.Snapshot().Where(static record => record.Source == ResultSource))
            {
                var result = LuckDecisionCodec.DecodeResult(record.After);
                // A result must belong to an existing grant with the same request, owner epoch,
                // revision and base hash. Its Before must repeat the grant's base image, and each
                // grant accepts only one non-aborted result.
                if (!entries.TryGetValue(result.Request.Id, out var entry) ||
                    record.Id != ResultId(result.Request.Id) || !Matches(entry.Grant, result) ||
                    record.Fingerprint != RequestHash(result.Request) ||
                    !record.Before.SequenceEqual(System.Text.Encoding.UTF8.GetBytes(entry.Grant.BaseImage)) ||
                    entry.Result is not null || record.State == InventoryDecision.Aborted)
                    throw new InvalidDataException("Conflicting retained luck result.");
                entry.Result = result;
                entry.ResultRecord = record;
                if (record.State == InventoryDecision.Committed)
                {
                    var key = Key(result.Request);
                    revisions.TryGetValue(key, out var revision);
                    // Only committed results move the counter. Example: a committed result at
                    // revision 7 makes the counter at least 8. `checked` throws on long.MaxValue,
                    // and the catch below then closes the journal.
                    revisions[key] = Math.Max(revision, checked(result.Revision + 1));
                }
            }
            foreach (var entry in entries.Values)
            {
                // Acknowledge commits a grant only after its result has committed, so a committed
                // grant without a committed result breaks that order and the load fails.
                if (entry.GrantRecord.State == InventoryDecision.Committed &&
                    entry.ResultRecord?.State != InventoryDecision.Committed)
                    throw new InvalidDataException("Acknowledged luck grant has no applied result.");
            }
            foreach (var record in journal.Snapshot().Where(static record => record.Source == ReceiptSource))
            {
                var proof = LuckRecoveryCheckpoint.Decode(record.After);
                var grant = LuckDecisionCodec.DecodeGrant(proof.GrantBytes);
                var result = LuckDecisionCodec.DecodeResult(proof.ResultBytes);
                // A receipt closes an operation that was applied but never acknowledged. Its grant
                // must still be Decided and its result Committed, and it may appear only once. Its
                // proof must have head revision equal to result revision + 1 and head image equal
                // to the final image. It must hold exactly one anchor at the grant's revision and
                // base image, and its embedded bytes must equal the stored grant and result bytes.
                if (!entries.TryGetValue(grant.Request.Id, out var entry) ||
                    entry.ReceiptRecord is not null || record.Id != ReceiptId(grant.Request.Id) ||
                    record.Fingerprint != RequestHash(grant.Request) ||
                    !record.Before.SequenceEqual(new byte[0]) || !record.Metadata.SequenceEqual(new byte[0]) ||
                    record.Deadline != 0d ||
                    record.State is InventoryDecision.Aborted ||
                    proof.HeadRevision != result.Revision + 1 || proof.HeadImage != result.FinalImage ||
                    proof.Anchors.Count != 1 || proof.Anchors[0].Revision != grant.Revision ||
                    proof.Anchors[0].Image != grant.BaseImage ||
                    entry.GrantRecord.State != InventoryDecision.Decided ||
                    entry.ResultRecord?.State != InventoryDecision.Committed ||
                    !proof.GrantBytes.SequenceEqual(entry.GrantRecord.Metadata) ||
                    !proof.ResultBytes.SequenceEqual(entry.ResultRecord.After))
                    throw new InvalidDataException("Invalid retained recovery receipt.");
                entry.Receipt = proof;
                entry.ReceiptRecord = record;
            }
        }
        catch
        {
            // Closes the journal on any failure, including one the caller passed in, and rethrows
            // the original exception.
            journal.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Opens a store at path for exactly one world and player. It creates or locks the owner
    /// marker, opens the journal, loads it, and rejects entries or checkpoints for any other
    /// identity.
    /// </summary>
    public LuckDecisionLedger(string path, string ownerEpoch, long world, long player, int maximumOperations = 128)
    {
        LuckDecisionCodec.Text(ownerEpoch, 128);
        // Zero ids are rejected. File-backed capacity starts at 2 because compaction leaves one
        // carried entry, and with capacity 1 that entry alone would make Ask refuse every request.
        if (world == 0 || player == 0 || maximumOperations is < 2 or > 256)
            throw new InvalidDataException("Invalid luck store identity or segment capacity.");
        this.path = Path.GetFullPath(path);
        storeWorld = world; storePlayer = player;
        this.ownerEpoch = ownerEpoch;
        this.maximumOperations = maximumOperations;
        // Assigned in OpenStore. The catch below uses `journal?.` because OpenStore can fail
        // before assigning it.
        journal = null!;
        try
        {
            OpenStore();
            Load();
            if (entries.Values.Any(entry => Key(entry.Grant.Request) != (world, player)))
                throw new InvalidDataException("Foreign luck store identity.");
            if (checkpoint is not null && (checkpoint.World != world || checkpoint.Player != player))
                throw new InvalidDataException("Foreign luck checkpoint identity.");
            var floor = ReadFloor();
            // The counter is the larger of the retirement floor and the value rebuilt from the
            // journal. Example: floor 12 and committed results reaching 10 give 12.
            revisions[(world, player)] = Math.Max(floor,
                revisions.TryGetValue((world, player), out var current) ? current : 0);
            // A checkpoint is written at the counter's head, so a floor above the checkpoint head
            // contradicts it.
            if (checkpoint is not null && floor > checkpoint.HeadRevision)
                throw new InvalidDataException("Luck floor exceeds recovery checkpoint.");
            // Ask sets the marker's admitted byte before writing its first grant. An admitted
            // marker beside a journal with no entries and no checkpoint therefore means records
            // are gone, and loading fails.
            if (entries.Count == 0 && checkpoint is null && AdmittedStore())
                throw new InvalidDataException("Admitted luck journal is empty.");
            InitializeStoreMarker();
            // Marks the store admitted whenever it already holds entries or a checkpoint, so later
            // opens detect an emptied journal.
            if (entries.Count != 0 || checkpoint is not null) MarkStoreAdmitted();
            // A store reopened at capacity with only terminal entries tries compaction right away,
            // carrying the entry with the highest grant revision. Without it, Ask would refuse
            // every new request.
            if (entries.Count >= maximumOperations && entries.Values.All(Terminal))
                Compact(entries.Values.OrderByDescending(static entry => entry.Grant.Revision).First());
        }
        catch
        {
            journal?.Dispose(); storeLock?.Dispose(); throw;
        }
    }

    public string OwnerEpoch => ownerEpoch;
    /// <summary>
    /// False after a failure or Dispose, for wrapped-journal ledgers, and for any other world or
    /// player.
    /// </summary>
    public bool MatchesStore(long world, long player)
        => !unavailable && path is not null && storeWorld == world && storePlayer == player;
    public long Revision(long world, long player)
        => revisions.TryGetValue((world, player), out var revision) ? revision : 0;

    /// <summary>
    /// Any entry for the pair that is not terminal blocks a new Ask with Busy. Each player
    /// therefore has at most one operation in flight.
    /// </summary>
    public bool Held(long world, long player) => entries.Values.Any(entry =>
        Key(entry.Grant.Request) == (world, player) && !Terminal(entry));

    /// <summary>
    /// Orders entries by grant revision, then request id. The final flag is true only for terminal
    /// entries whose grant was never acknowledged, which by Terminal's definition are exactly the
    /// recovered ones.
    /// </summary>
    public IReadOnlyList<LuckRetainedOperation> RetainedOperations()
    {
        if (entries.Count > maximumOperations)
            throw new InvalidDataException("Retained luck operations exceed configured capacity.");
        return Array.AsReadOnly(entries.Values
            .OrderBy(static entry => entry.Grant.Revision)
            .ThenBy(static entry => entry.Grant.Request.Id, StringComparer.Ordinal)
            .Select(entry => new LuckRetainedOperation(
                entry.Grant, entry.Result, entry.GrantRecord, entry.ResultRecord,
                entry.GrantRecord.State != InventoryDecision.Committed && Terminal(entry))).ToArray());
    }

    // Applying the result value is not a caller assertion: this accepted value must match
    // the immutable journal record, and callers must supply the store snapshot that it produced.
    public bool RecoverApplied(long world, long player, LuckRetainedOperation retained,
        string confirmedFinalImage)
    {
        // Any mismatch returns false instead of throwing. The checks cover store identity,
        // recovery state, an unacknowledged grant, a result that is Decided or Committed, the
        // confirmed image, both digests and both payloads compared with the journal's own records.
        if (unavailable || path is null || storeWorld != world || storePlayer != player ||
            retained is null || (retained.State is not
                    LuckRecoveryState.DurableResultPendingApply and
                    not LuckRecoveryState.AppliedAwaitingReceipt) || retained.Result is null ||
            Key(retained.Grant.Request) != (world, player) ||
            !entries.TryGetValue(retained.Grant.Request.Id, out var entry) || entry.Result is null ||
            entry.ResultRecord is null || entry.GrantRecord.State != InventoryDecision.Decided ||
            entry.ResultRecord.State is not InventoryDecision.Decided and not InventoryDecision.Committed ||
            confirmedFinalImage != entry.Result.FinalImage ||
            retained.GrantDigest != LuckDecisionCodec.Hash(entry.GrantRecord.Metadata) ||
            retained.ResultDigest != LuckDecisionCodec.Hash(entry.ResultRecord.After) ||
            !retained.GrantBytes.SequenceEqual(entry.GrantRecord.Metadata) ||
            retained.ResultBytes is null ||
            !retained.ResultBytes.SequenceEqual(entry.ResultRecord.After)) return false;
        // If the result is already committed, the call succeeds only when the counter already
        // equals result revision + 1.
        var expected = checked(entry.Result.Revision + 1);
        if (entry.ResultRecord.State == InventoryDecision.Committed)
            return Revision(world, player) == expected;
        // The counter must still equal the result's own revision, so a result commits only on the
        // base it was computed from. Example: a result at revision 9 commits while the counter is
        // 9 and then moves it to 10.
        if (Revision(world, player) != entry.Result.Revision) return false;
        // A failed transition marks the ledger unavailable and rethrows before the counter moves.
        try { journal.Transition(entry.ResultRecord, InventoryDecision.Committed); }
        catch { unavailable = true; throw; }
        revisions[(world, player)] = expected;
        return true;
    }

    public LuckDecisionReply Ask(LuckDecisionRequest request, string currentAuthorityImage)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));
        // A file-backed ledger refuses requests for any other world or player. A wrapped ledger
        // skips this identity test.
        if (unavailable || path is not null && Key(request) != (storeWorld, storePlayer)) return Refused();
        // Retrying a known id is idempotent and returns the current reply. Refusal follows if the
        // request bytes differ, or if another owner epoch holds the grant and has not acknowledged
        // it.
        if (entries.TryGetValue(request.Id, out var existing))
        {
            if (!Same(existing.Grant.Request, request) ||
                (existing.Grant.OwnerEpoch != ownerEpoch && existing.GrantRecord.State != InventoryDecision.Committed))
                return Refused();
            return Reply(existing);
        }
        if (Held(request.World, request.Player)) return new(LuckDecisionState.Busy, null, null);
        // Stale means the caller's expected owner epoch or revision no longer matches. Example:
        // expecting revision 4 while the counter is 5 returns Stale.
        if (request.ExpectedOwnerEpoch != ownerEpoch || request.ExpectedRevision != Revision(request.World, request.Player))
            return new(LuckDecisionState.Stale, null, null);
        // Refuses at capacity or when the journal cannot admit another record.
        if (entries.Count >= maximumOperations || !journal.CanAdmit) return Refused();
        LuckDecisionCodec.Image(currentAuthorityImage);
        // Once receipts or a checkpoint exist, the counter plan must prove its head image, and a
        // new grant must start from exactly that image.
        if (HasRecoveryReceipts &&
            (!TryCounterPlan(request.World, request.Player, currentAuthorityImage,
                    out var counterPlan) ||
             counterPlan is null || counterPlan.FinalImage != currentAuthorityImage))
            return Refused();
        revisions.TryGetValue(Key(request), out var current);
        // The grant records the counter as its revision. The result must carry the same revision,
        // and committing it moves the counter one past it.
        var grant = new LuckDecisionGrant(request, ownerEpoch, current, currentAuthorityImage);
        var bytes = LuckDecisionCodec.EncodeGrant(grant, LuckDecisionMessageKind.Grant);
        var baseBytes = System.Text.Encoding.UTF8.GetBytes(currentAuthorityImage);
        // Sets the admitted byte before the first grant reaches the journal. That order is what
        // lets the constructor treat an admitted but empty journal as lost.
        MarkStoreAdmitted();
        // The grant record stores the base image as both Before and After, and the encoded grant
        // in Metadata. Load checks exactly this layout.
        var record = journal.Prepare(GrantId(request.Id), GrantSource, RequestHash(request), 0,
            baseBytes, baseBytes, bytes);
        entries.Add(request.Id, new Entry(grant, record));
        journal.Transition(record, InventoryDecision.Decided);
        return Reply(entries[request.Id]);
    }

    public LuckDecisionReply Submit(LuckDecisionResult result, string validatedFinalImage)
    {
        if (result is null) throw new ArgumentNullException(nameof(result));
        // Refuses results for unknown or recovered operations, results that do not match the
        // grant, and results whose final image differs from the image the caller validated.
        if (unavailable || !entries.TryGetValue(result.Request.Id, out var entry) ||
            Recovered(entry) || !Matches(entry.Grant, result) || result.FinalImage != validatedFinalImage)
            return Refused();
        var bytes = LuckDecisionCodec.EncodeResult(result);
        // A repeated Submit succeeds only with byte-identical encoding. A different result for the
        // same grant is refused.
        if (entry.Result is not null)
        {
            if (!bytes.SequenceEqual(LuckDecisionCodec.EncodeResult(entry.Result))) return Refused();
            return Reply(entry);
        }
        // Only the owner epoch that issued the grant may submit, and only while the grant is still
        // Decided.
        if (entry.Grant.OwnerEpoch != ownerEpoch ||
            entry.GrantRecord.State != InventoryDecision.Decided) return Refused();
        var baseBytes = System.Text.Encoding.UTF8.GetBytes(entry.Grant.BaseImage);
        // The result record repeats the base image in Before and holds the encoded result in
        // After, with no metadata.
        var resultRecord = journal.Prepare(ResultId(result.Request.Id), ResultSource,
            RequestHash(result.Request), 0, baseBytes, bytes, null);
        entry.Result = result;
        entry.ResultRecord = resultRecord;
        journal.Transition(resultRecord, InventoryDecision.Decided);
        return Reply(entry);
    }

    public LuckDecisionReply MarkApplied(LuckDecisionResult result)
    {
        if (unavailable || !entries.TryGetValue(result.Request.Id, out var entry) ||
            Recovered(entry) || entry.Result is null || entry.ResultRecord is null ||
            entry.Grant.OwnerEpoch != ownerEpoch ||
            !LuckDecisionCodec.EncodeResult(result).SequenceEqual(LuckDecisionCodec.EncodeResult(entry.Result)))
            return Refused();
        // A Prepared result means Submit's Decided transition never completed, so there is nothing
        // to apply yet.
        if (entry.ResultRecord.State == InventoryDecision.Prepared) return Refused();
        // Idempotent: only the first call commits the result and sets the counter to result
        // revision + 1. Later calls just report the state.
        if (entry.ResultRecord.State != InventoryDecision.Committed)
        {
            journal.Transition(entry.ResultRecord, InventoryDecision.Committed);
            revisions[Key(result.Request)] = checked(result.Revision + 1);
        }
        return Reply(entry);
    }

    public LuckDecisionReply Acknowledge(LuckDecisionGrant grant)
    {
        // Acknowledge requires the exact grant bytes, this owner epoch and a committed result,
        // matching the order Load enforces.
        if (unavailable || !entries.TryGetValue(grant.Request.Id, out var entry) ||
            Recovered(entry) ||
            !LuckDecisionCodec.EncodeGrant(grant, LuckDecisionMessageKind.Grant).SequenceEqual(
                LuckDecisionCodec.EncodeGrant(entry.Grant, LuckDecisionMessageKind.Grant)) ||
            entry.Grant.OwnerEpoch != ownerEpoch ||
            entry.ResultRecord?.State != InventoryDecision.Committed) return Refused();
        // Records whether this call is the first acknowledgement before the transition, so only
        // that call can trigger compaction.
        var acknowledge = entry.GrantRecord.State != InventoryDecision.Committed;
        journal.Transition(entry.GrantRecord, InventoryDecision.Committed);
        var reply = Reply(entry);
        // The reply is computed before compaction, which may rebuild the entries. Compaction runs
        // only on a first acknowledgement in a file-backed ledger at capacity.
        if (!acknowledge || path is null || entries.Count < maximumOperations) return reply;
        Compact(entry);
        return reply;
    }

    /// <summary>
    /// Reads the .floor file, the lowest revision the store may resume from after compaction has
    /// archived journal history.
    /// </summary>
    private long ReadFloor()
    {
        var floorPath = path + ".floor";
        if (Directory.Exists(floorPath)) throw new InvalidDataException("Luck retirement floor is not a file.");
        // A missing floor is acceptable unless retired archives exist beside the journal and no
        // checkpoint stands in for the floor.
        if (!File.Exists(floorPath))
        {
            var directory = Path.GetDirectoryName(path)!;
            var stored = Path.GetFileName(path) + ".retired-*";
            if (checkpoint is null && Directory.GetFiles(directory, stored).Length != 0)
                throw new InvalidDataException("Luck retirement floor is missing.");
            return 0;
        }
        var info = new FileInfo(floorPath);
        // Layout: a 28-byte body (int32 version 1, int64 world, int64 player, int64 revision),
        // then 32 bytes equal to the hex-decoded hash of the body. The length is checked before
        // and after reading to catch concurrent changes.
        if (info.Length != 60) throw new InvalidDataException("Invalid luck retirement floor.");
        var payload = File.ReadAllBytes(floorPath);
        if (payload.Length != 60)
            throw new InvalidDataException("Luck retirement floor changed during read.");
        var body = payload[..28];
        var checksum = payload[28..];
        if (!checksum.SequenceEqual(HexBytes(LuckDecisionCodec.Hash(body))))
            throw new InvalidDataException("Luck retirement checksum mismatch.");
        using var stream = new MemoryStream(body);
        using var reader = new BinaryReader(stream);
        if (reader.ReadInt32() != 1 || reader.ReadInt64() != storeWorld || reader.ReadInt64() != storePlayer)
            throw new InvalidDataException("Foreign luck retirement floor.");
        var revision = reader.ReadInt64();
        // Negative revisions are rejected, as is long.MaxValue, because the counter could not
        // advance past it.
        if (revision < 0 || revision == long.MaxValue)
            throw new InvalidDataException("Invalid luck retirement revision.");
        return revision;
    }

    /// <summary>
    /// Turns each pair of hex digits into one byte and drops an odd trailing digit. Example: "0aff"
    /// gives 0x0A, 0xFF.
    /// </summary>
    private static byte[] HexBytes(string text)
        => Enumerable.Range(0, text.Length / 2)
            .Select(i => Convert.ToByte(text.Substring(i * 2, 2), 16)).ToArray();

    /// <summary>
    /// Retires history with a floor file when no receipts exist and every grant is acknowledged;
    /// otherwise it returns without change. It writes the floor, archives the journal, starts a
    /// fresh journal holding only the carried entry, verifies it, and prunes old archives.
    /// </summary>
    private void Compact(Entry last)
    {
        if (HasRecoveryReceipts) { CompactRecovery(last); return; }
        if (entries.Values.Any(static entry => entry.GrantRecord.State != InventoryDecision.Committed)) return;
        try
        {
            using var content = new MemoryStream();
            using (var writer = new BinaryWriter(content, System.Text.Encoding.UTF8, true))
            {
                // Writes the same 28-byte body that ReadFloor expects, with the current counter as
                // the floor.
                writer.Write(1); writer.Write(storeWorld);
                writer.Write(storePlayer); writer.Write(Revision(storeWorld, storePlayer));
            }
            var bytes = content.ToArray();
            // Writes to a uniquely named staging file opened with CreateNew. The checksum is
            // appended and flushed to disk before the rename.
            var staged = path! + ".floor-" + Guid.NewGuid().ToString("N");
            using (var stage = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stage.Write(bytes, 0, bytes.Length);
                var checksum = HexBytes(LuckDecisionCodec.Hash(bytes));
                stage.Write(checksum, 0, checksum.Length);
                stage.Flush(true);
            }
            // File.Replace keeps the previous floor as .floor.bak. A first compaction moves the
            // staged file into place instead.
            if (File.Exists(path + ".floor")) File.Replace(staged, path + ".floor", path + ".floor.bak");
            else File.Move(staged, path + ".floor");
            journal.Dispose();
            // The archive name holds the counter and a GUID in "N" form, the exact pattern
            // PruneArchives parses.
            var archive = path + ".retired-" + Revision(storeWorld, storePlayer).ToString(CultureInfo.InvariantCulture) +
                "-" + Guid.NewGuid().ToString("N");
            File.Move(path!, archive);
            journal = new InventoryDecisionJournal(path!, 4096);
            entries.Clear();
            // Rewrites the carried entry result before grant, each through Decided to Committed.
            // At every step the journal then keeps Load's rule that a committed grant has a
            // committed result.
            var carried = last.Grant; var result = last.Result;
            var baseBytes = System.Text.Encoding.UTF8.GetBytes(carried.BaseImage);
            var grantRecord = journal.Prepare(GrantId(carried.Request.Id), GrantSource, RequestHash(carried.Request),
                0, baseBytes, baseBytes, LuckDecisionCodec.EncodeGrant(carried, LuckDecisionMessageKind.Grant));
            journal.Transition(grantRecord, InventoryDecision.Decided);
            var resultRecord = journal.Prepare(ResultId(carried.Request.Id), ResultSource,
                RequestHash(carried.Request), 0, baseBytes, LuckDecisionCodec.EncodeResult(result), null);
            journal.Transition(resultRecord, InventoryDecision.Decided);
            journal.Transition(resultRecord, InventoryDecision.Committed);
            journal.Transition(grantRecord, InventoryDecision.Committed);
            entries.Add(carried.Request.Id, new Entry(carried, grantRecord)
            { Result = result, ResultRecord = resultRecord });
            // After the rebuild, the floor must read back as the counter and every record in the
            // new journal must be committed.
            if (ReadFloor() != Revision(storeWorld, storePlayer) ||
                journal.Snapshot().Any(static record => record.State != InventoryDecision.Committed))
                throw new InvalidDataException("Luck retirement checkpoint verification failed.");
            PruneArchives();
        }
        catch { unavailable = true; throw; }
    }

    /// <summary>
    /// Deletes old retired journals, keeping the three newest that pass validation. An archive is
    /// deleted only if it fully loads as a terminal history for this store at or below the proven
    /// head, and only if its bytes are unchanged since validation.
    /// </summary>
    private void PruneArchives()
    {
        var prefix = Path.GetFileName(path) + ".retired-";
        // Uses the checkpoint head when there is one, otherwise the floor. Archives named above it
        // are left untouched.
        var provenHead = checkpoint?.HeadRevision ?? ReadFloor();
        var candidates = new List<(string File, long Revision, string Hash)>();
        foreach (var file in Directory.GetFiles(Path.GetDirectoryName(path)!, prefix + "*"))
        {
            var name = Path.GetFileName(file)[prefix.Length..];
            var separator = name.IndexOf('-');
            // Names must be "<revision>-<guid>". Files that do not parse are skipped, never
            // deleted.
            if (separator < 1 || !long.TryParse(name[..separator], NumberStyles.None,
                    CultureInfo.InvariantCulture, out var revision) ||
                !Guid.TryParseExact(name[(separator + 1)..], "N", out _)) continue;
            if (revision > provenHead) continue;
            // The archive is read once into memory and opened as a journal only through a private
            // copy. The copy must still match those bytes afterwards, or the archive is not a
            // candidate.
            var inspection = path + ".inspect-" + Guid.NewGuid().ToString("N");
            try
            {
                var archive = new FileInfo(file);
                // Reparse points and files over 256 MiB are skipped without reading.
                if ((archive.Attributes & FileAttributes.ReparsePoint) != 0 ||
                    archive.Length > 256L * 1024 * 1024) continue;
                var snapshot = File.ReadAllBytes(file);
                File.WriteAllBytes(inspection, snapshot);
                using (var retired = new InventoryDecisionJournal(inspection, 4096))
                {
                    if (retired.Snapshot().Count == 0) continue;
                    // Loads with capacity 256, the maximum, so an archive written under any
                    // configured capacity can load. The nested ledger has no path, so it leaves
                    // the copy's journal to the using block above.
                    using var loaded = new LuckDecisionLedger(retired, ownerEpoch, 256);
                    // Every entry must be terminal and belong to this store, the rebuilt counter
                    // must equal the revision in the file name, and any checkpoint must name this
                    // store.
                    if (loaded.entries.Values.Any(entry =>
                            Key(entry.Grant.Request) != (storeWorld, storePlayer) ||
                            !loaded.Terminal(entry)) ||
                        loaded.Revision(storeWorld, storePlayer) != revision ||
                        (loaded.checkpoint is not null &&
                         (loaded.checkpoint.World != storeWorld ||
                          loaded.checkpoint.Player != storePlayer)))
                        continue;
                    if (loaded.HasRecoveryReceipts && !loaded.ValidateArchiveProof(storeWorld, storePlayer))
                        continue;
                }
                if (!snapshot.SequenceEqual(File.ReadAllBytes(inspection))) continue;
                candidates.Add((file, revision, LuckDecisionCodec.Hash(snapshot)));
            }
            catch (InvalidDataException) { continue; }
            catch (IOException) { continue; }
            catch (UnauthorizedAccessException) { continue; }
            finally { if (File.Exists(inspection)) File.Delete(inspection); }
        }
        // Sorts by revision, then name, both descending, and keeps the first three. Example: valid
        // archives at 40, 30, 20 and 10 lead to deleting only 10, and only if its hash still
        // matches.
        foreach (var stale in candidates.OrderByDescending(static a => a.Revision)
            .ThenByDescending(static a => a.File, StringComparer.Ordinal).Skip(3))
            if (LuckDecisionCodec.Hash(File.ReadAllBytes(stale.File)) == stale.Hash) File.Delete(stale.File);
    }

    public void Dispose()
    {
        unavailable = true;
        // A journal passed to the wrapping constructor is not closed here.
        if (path is not null) journal.Dispose();
        storeLock?.Dispose();
    }

    /// <summary>
    /// Maps record states to a reply. Acknowledged wins, then a committed result (Applied), then a
    /// decided result (Granted), then a decided grant without a result (Prepared), otherwise Busy.
    /// Recovered entries always get Refused.
    /// </summary>
    private LuckDecisionReply Reply(Entry entry)
    {
        if (Recovered(entry)) return Refused();
        LuckDecisionState state;
        if (entry.GrantRecord.State == InventoryDecision.Committed) state = LuckDecisionState.Acknowledged;
        else if (entry.ResultRecord?.State == InventoryDecision.Committed) state = LuckDecisionState.Applied;
        else if (entry.ResultRecord?.State == InventoryDecision.Decided) state = LuckDecisionState.Granted;
        else state = entry.GrantRecord.State == InventoryDecision.Decided && entry.ResultRecord is null
            ? LuckDecisionState.Prepared : LuckDecisionState.Busy;
        return new(state, entry.Grant, entry.Result);
    }

    private static LuckDecisionReply Refused() => new(LuckDecisionState.Refused, null, null);
    private static (long World, long Player) Key(LuckDecisionRequest request)
        => (request.World, request.Player);
    private static string GrantId(string id) => "luck.grant/" + id;
    private static string ResultId(string id) => "luck.result/" + id;
    private static string RequestHash(LuckDecisionRequest request)
        => LuckDecisionCodec.Hash(LuckDecisionCodec.EncodeRequest(request, LuckDecisionMessageKind.Request));
    /// <summary>
    /// Compares requests by their encoded bytes, so every encoded field must match.
    /// </summary>
    private static bool Same(LuckDecisionRequest left, LuckDecisionRequest right)
        => LuckDecisionCodec.EncodeRequest(left, LuckDecisionMessageKind.Request).SequenceEqual(
            LuckDecisionCodec.EncodeRequest(right, LuckDecisionMessageKind.Request));
    /// <summary>
    /// A result matches its grant when the request, issuing owner epoch, revision and base hash are
    /// all equal.
    /// </summary>
    private static bool Matches(LuckDecisionGrant grant, LuckDecisionResult result)
        => Same(grant.Request, result.Request) && grant.OwnerEpoch == result.OwnerEpoch &&
           grant.Revision == result.Revision && grant.BaseHash == result.BaseHash;

    /// <summary>
    /// The .owner marker is 21 bytes: int32 version 1, int64 world, int64 player and one admitted
    /// byte that is 0 or 1. An empty marker counts as new and is written later by
    /// InitializeStoreMarker.
    /// </summary>
    private void OpenStore()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path!)!);
        var marker = path + ".owner";
        var existed = File.Exists(marker);
        storeLock = new FileStream(marker, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        if (existed && storeLock.Length != 0)
        {
            if (storeLock.Length != 21) throw new InvalidDataException("Invalid luck store marker.");
            using var reader = new BinaryReader(storeLock, System.Text.Encoding.UTF8, true);
            if (reader.ReadInt32() != 1 || reader.ReadInt64() != storeWorld ||
                reader.ReadInt64() != storePlayer || reader.ReadByte() > 1)
                throw new InvalidDataException("Foreign or invalid luck store marker.");
            // An initialized marker without its journal file means the journal was removed, so
            // opening fails rather than starting a new empty journal.
            if (!File.Exists(path)) throw new InvalidDataException("Initialized luck journal is missing.");
        }
        journal = new InventoryDecisionJournal(path!, 4096);
    }

    private void InitializeStoreMarker()
    {
        // Writes only into an empty marker, with the admitted byte 0, and flushes to disk.
        if (storeLock is null || storeLock.Length != 0) return;
        using var writer = new BinaryWriter(storeLock, System.Text.Encoding.UTF8, true);
        writer.Write(1); writer.Write(storeWorld); writer.Write(storePlayer); writer.Write((byte)0);
        writer.Flush();
        storeLock.Flush(true);
    }

    private bool AdmittedStore()
    {
        if (storeLock is null || storeLock.Length == 0) return false;
        // Offset 20 is the admitted byte, after 4 + 8 + 8 bytes of header.
        storeLock.Position = 20;
        return storeLock.ReadByte() == 1;
    }

    private void MarkStoreAdmitted()
    {
        // Setting the byte again is skipped. A failed write marks the ledger unavailable, because
        // Ask relies on this byte being durable before it writes a grant.
        if (storeLock is null || AdmittedStore()) return;
        try
        {
            storeLock.Position = 20;
            storeLock.WriteByte(1);
            storeLock.Flush(true);
        }
        catch { unavailable = true; throw; }
    }

    /// <summary>
    /// Retires history that includes recovered operations by building a one-record checkpoint. It
    /// proceeds only when every entry is terminal. The checkpoint and the carried entry are staged
    /// in a separate journal, verified by loading it as a ledger, swapped into place with the old
    /// journal kept as an archive, then reloaded and verified again.
    /// </summary>
    private void CompactRecovery(Entry last)
    {
        if (entries.Values.Any(entry => !Terminal(entry))) return;
        // A counter proof is required because the checkpoint is built from it. Without one the
        // ledger becomes unavailable and throws.
        if (!TryCounterProof(out var checkpointPlan) || checkpointPlan is null)
        {
            unavailable = true;
            throw new InvalidDataException("Luck counter proof cannot be retired.");
        }
        var candidate = path + ".checkpoint-" + Guid.NewGuid().ToString("N");
        var archive = path + ".retired-" + checkpointPlan.Revision.ToString(CultureInfo.InvariantCulture) +
            "-" + Guid.NewGuid().ToString("N");
        try
        {
            var proofBytes = LuckRecoveryCheckpoint.Create(storeWorld, storePlayer,
                checkpointPlan.Revision, checkpointPlan.FinalImage, checkpointPlan.Recovery.RecoveryOwnerEpoch,
                checkpointPlan.Recovery.GrantBytes, checkpointPlan.Recovery.ResultBytes,
                checkpointPlan.Anchors, maximumOperations).Encode();
            // The checkpoint record goes first, so Load's checkpoint pass can match the copied
            // entry against it.
            using (var candidateJournal = new InventoryDecisionJournal(candidate, 4096))
            {
                var record = candidateJournal.Prepare(CheckpointId, CheckpointSource,
                    LuckDecisionCodec.Hash(proofBytes), 0, Array.Empty<byte>(), proofBytes, null);
                candidateJournal.Transition(record, InventoryDecision.Decided);
                candidateJournal.Transition(record, InventoryDecision.Committed);
                CopyEntry(candidateJournal, last);
            }
            var candidateBytes = File.ReadAllBytes(candidate);
            using (var verifiedDurable = new InventoryDecisionJournal(candidate, true))
            using (var verified = new LuckDecisionLedger(verifiedDurable, ownerEpoch, maximumOperations))
            {
                // The staged journal must load with the same checkpoint bytes, exactly one
                // terminal entry, and a counter equal to the planned revision.
                if (verified.checkpoint is null ||
                    !verified.checkpoint.Encode().SequenceEqual(proofBytes) ||
                    verified.entries.Count != 1 || verified.entries.Values.Any(entry => !verified.Terminal(entry)) ||
                    verified.Revision(storeWorld, storePlayer) != checkpointPlan.Revision)
                    throw new InvalidDataException("Staged luck checkpoint verification failed.");
            }
            if (!candidateBytes.SequenceEqual(File.ReadAllBytes(candidate)))
                throw new InvalidDataException("Staged luck journal changed during validation.");
            journal.Dispose();
            // Moves the staged journal onto path and keeps the previous journal under an archive
            // name carrying the plan revision.
            File.Replace(candidate, path!, archive);
            journal = new InventoryDecisionJournal(path!, true);
            using (var installed = new FileStream(path!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var actual = new MemoryStream())
            {
                installed.CopyTo(actual);
                // Reads the installed file directly and requires it to match the staged bytes
                // exactly.
                if (!candidateBytes.SequenceEqual(actual.ToArray()))
                    throw new InvalidDataException("Installed luck checkpoint differs from staged proof.");
            }
            // State is cleared before Load because Load only adds to these collections and would
            // reject the carried entry as a duplicate.
            entries.Clear(); revisions.Clear(); checkpoint = null;
            Load();
            // After reloading, the checkpoint, counter and a fresh counter proof must all match
            // the plan used to build it.
            if (checkpoint is null || !checkpoint.Encode().SequenceEqual(proofBytes) ||
                Revision(storeWorld, storePlayer) != checkpointPlan.Revision ||
                !TryCounterProof(out var verifiedPlan) || verifiedPlan is null ||
                verifiedPlan.FinalImage != checkpointPlan.FinalImage)
                throw new InvalidDataException("Installed luck checkpoint verification failed.");
            PruneArchives();
        }
        catch { unavailable = true; throw; }
    }

    /// <summary>
    /// Writes the entry into target in the same order as the live path. The grant is committed only
    /// if it was acknowledged in the source, so a recovered entry stays recovered through the
    /// checkpoint.
    /// </summary>
    private static void CopyEntry(InventoryDecisionJournal target, Entry entry)
    {
        var carried = entry.Grant; var result = entry.Result;
        var baseBytes = System.Text.Encoding.UTF8.GetBytes(carried.BaseImage);
        var grantRecord = target.Prepare(GrantId(carried.Request.Id), GrantSource, RequestHash(carried.Request),
            0, baseBytes, baseBytes, LuckDecisionCodec.EncodeGrant(carried, LuckDecisionMessageKind.Grant));
        target.Transition(grantRecord, InventoryDecision.Decided);
        var resultRecord = target.Prepare(ResultId(carried.Request.Id), ResultSource, RequestHash(carried.Request),
            0, baseBytes, LuckDecisionCodec.EncodeResult(result), null);
        target.Transition(resultRecord, InventoryDecision.Decided);
        target.Transition(resultRecord, InventoryDecision.Committed);
        if (entry.GrantRecord.State == InventoryDecision.Committed)
            target.Transition(grantRecord, InventoryDecision.Committed);
    }

    public bool HasRecoveryReceipts => checkpoint is not null ||
        entries.Values.Any(static entry => entry.ReceiptRecord is not null);
    private static string ReceiptId(string id) => "luck.recovery/" + id;
    /// <summary>
    /// True when the proof embeds this entry's exact grant and result bytes and names its world and
    /// player.
    /// </summary>
    private static bool OriginalMatches(LuckRecoveryCheckpoint proof, Entry entry)
        => entry.ResultRecord is not null &&
           proof.GrantBytes.SequenceEqual(entry.GrantRecord.Metadata) &&
           proof.ResultBytes.SequenceEqual(entry.ResultRecord.After) &&
           proof.World == entry.Grant.Request.World && proof.Player == entry.Grant.Request.Player;
    /// <summary>
    /// An entry is recovered when its result committed but its grant was never acknowledged, and
    /// either a matching committed receipt or the checkpoint covers it.
    /// </summary>
    private bool Recovered(Entry entry) =>
        entry.GrantRecord.State == InventoryDecision.Decided &&
        entry.ResultRecord?.State == InventoryDecision.Committed &&
        (entry.ReceiptRecord?.State == InventoryDecision.Committed &&
         entry.Receipt is not null && OriginalMatches(entry.Receipt, entry) ||
         checkpoint is not null && OriginalMatches(checkpoint, entry));
    /// <summary>
    /// Terminal means the result has committed and the operation is either acknowledged or
    /// recovered.
    /// </summary>
    private bool Terminal(Entry entry) => entry.ResultRecord?.State == InventoryDecision.Committed &&
                                          (entry.GrantRecord.State == InventoryDecision.Committed || Recovered(entry));

    /// <summary>
    /// Closes an applied but unacknowledged operation by committing a recovery receipt. It returns
    /// true when the operation is already closed, or when the receipt is written and read back.
    /// </summary>
    public bool RecoverTerminal(long world, long player, LuckRetainedOperation retained,
        string confirmedFinalImage)
    {
        if (!MatchesStore(world, player) || retained?.Result is null ||
            retained.Grant.Request.World != world || retained.Grant.Request.Player != player ||
            confirmedFinalImage != retained.Result.FinalImage ||
            retained.ResultBytes is null) return false;
        // With no entry, the operation counts as closed only if the checkpoint embeds exactly
        // these grant and result bytes.
        if (!entries.TryGetValue(retained.Grant.Request.Id, out var entry))
            return checkpoint is not null && checkpoint.World == world && checkpoint.Player == player &&
                   checkpoint.GrantBytes.SequenceEqual(retained.GrantBytes) &&
                   checkpoint.ResultBytes.SequenceEqual(retained.ResultBytes);
        if (entry.GrantRecord.State != InventoryDecision.Decided ||
            entry.ResultRecord?.State != InventoryDecision.Committed ||
            entry.Result is null || confirmedFinalImage != entry.Result.FinalImage ||
            retained.GrantDigest != LuckDecisionCodec.Hash(entry.GrantRecord.Metadata) ||
            retained.ResultDigest != LuckDecisionCodec.Hash(entry.ResultRecord.After) ||
            !retained.GrantBytes.SequenceEqual(entry.GrantRecord.Metadata) ||
            !retained.ResultBytes.SequenceEqual(entry.ResultRecord.After)) return false;
        // Already recovered, so the call is idempotent.
        if (Recovered(entry)) return true;
        // The result must already be applied, with the counter at result revision + 1.
        if (Revision(world, player) != checked(entry.Result.Revision + 1)) return false;
        // Reuses a receipt from the journal, or builds one with a single anchor at the grant's
        // revision and base image and the applied result as head.
        var proof = entry.Receipt ?? LuckRecoveryCheckpoint.Create(world, player,
            checked(entry.Result.Revision + 1), confirmedFinalImage, ownerEpoch,
            entry.GrantRecord.Metadata, entry.ResultRecord.After, new[] {
                new LuckCounterAnchor(entry.Grant.Revision, entry.Grant.BaseImage) }, 128);
        if (!OriginalMatches(proof, entry) || proof.HeadRevision != entry.Result.Revision + 1 ||
            proof.HeadImage != confirmedFinalImage || proof.Anchors.Count != 1 ||
            proof.Anchors[0].Revision != entry.Grant.Revision ||
            proof.Anchors[0].Image != entry.Grant.BaseImage) return false;
        var proofBytes = proof.Encode();
        var record = entry.ReceiptRecord;
        // A receipt record left by an earlier attempt must have the same id, source, fingerprint
        // and payload, and may only be Prepared or Decided.
        if (record is not null && (record.Id != ReceiptId(entry.Grant.Request.Id) ||
                                   record.Source != ReceiptSource || record.Fingerprint != RequestHash(entry.Grant.Request) ||
                                   record.Deadline != 0 || !record.Before.SequenceEqual(Array.Empty<byte>()) ||
                                   !record.Metadata.SequenceEqual(Array.Empty<byte>()) ||
                                   !record.After.SequenceEqual(proofBytes) ||
                                   record.State is not InventoryDecision.Prepared and not InventoryDecision.Decided))
            return false;
        try
        {
            if (record is null)
            {
                record = journal.Prepare(ReceiptId(entry.Grant.Request.Id), ReceiptSource,
                    RequestHash(entry.Grant.Request), 0, Array.Empty<byte>(), proofBytes, null);
                entry.Receipt = proof; entry.ReceiptRecord = record;
            }
            if (record.State == InventoryDecision.Prepared)
                journal.Transition(record, InventoryDecision.Decided);
            journal.Transition(record, InventoryDecision.Committed);
            // The journal's record for this id must be this same object, committed, and still
            // decode to the same proof bytes.
            if (!ReferenceEquals(journal.Find(record.Id), record) ||
                record.State != InventoryDecision.Committed ||
                !record.After.SequenceEqual(proofBytes) ||
                !LuckRecoveryCheckpoint.Decode(record.After).Encode().SequenceEqual(proofBytes))
                throw new InvalidDataException("Recovery receipt readback failed.");
            // Compacts once the ledger is at capacity.
            if (entries.Count >= maximumOperations) Compact(entry);
            return true;
        }
        catch { unavailable = true; throw; }
    }

    /// <summary>
    /// Returns a plan only for this store, and only if the image is the proven head or one of the
    /// retained anchors.
    /// </summary>
    public bool TryCounterPlan(long world, long player, string image, out LuckCounterPlan? plan)
    {
        plan = null;
        if (!MatchesStore(world, player) || !TryCounterProof(out var candidate) ||
            candidate is null || !ContainsImage(candidate, image)) return false;
        plan = candidate; return true;
    }

    /// <summary>
    /// A plan stays valid only while a freshly computed proof has the same digests, head and
    /// recovery operation, and still contains the image.
    /// </summary>
    public bool ValidateCounterPlan(LuckCounterPlan? plan, string image)
        => plan is not null && MatchesStore(plan.World, plan.Player) &&
           plan.OwnerEpoch == ownerEpoch && TryCounterProof(out var current) &&
           current is not null && current.ProofDigest == plan.ProofDigest &&
           current.RecoveryReceiptDigest == plan.RecoveryReceiptDigest &&
           current.Revision == plan.Revision && current.FinalImage == plan.FinalImage &&
           current.RecoveryOperationId == plan.RecoveryOperationId && ContainsImage(current, image);

    private static bool ContainsImage(LuckCounterPlan plan, string image)
        => image == plan.FinalImage || plan.Anchors.Any(anchor => anchor.Image == image);

    private bool TryCounterProof(out LuckCounterPlan? plan)
        => TryCounterProof(storeWorld, storePlayer, requireStore: true, out plan);

    /// <summary>
    /// Only a ledger without a path passes, which is how PruneArchives checks archive proofs
    /// without a store.
    /// </summary>
    private bool ValidateArchiveProof(long world, long player)
        => path is null && world != 0 && player != 0 &&
           TryCounterProof(world, player, requireStore: false, out _);

    /// <summary>
    /// Builds the chain of revision-image anchors that proves how the counter reached its head. It
    /// then hashes identity, checkpoint bytes, every record's bytes and state, and the retained
    /// anchors into one digest. Any break in the chain, any foreign or unfinished entry, or a head
    /// differing from the counter gives false.
    /// </summary>
    private bool TryCounterProof(long world, long player, bool requireStore, out LuckCounterPlan? plan)
    {
        plan = null;
        if (unavailable || world == 0 || player == 0 ||
            (requireStore && !MatchesStore(world, player)) ||
            !HasRecoveryReceipts ||
            entries.Count > maximumOperations ||
            entries.Values.Any(entry => Key(entry.Grant.Request) != (world, player) || !Terminal(entry)))
            return false;
        var current = checkpoint;
        var anchors = new List<LuckCounterAnchor>();
        // Starts the chain from the checkpoint's anchors followed by its head.
        if (checkpoint is not null)
        {
            if (checkpoint.World != world || checkpoint.Player != player) return false;
            anchors.AddRange(checkpoint.Anchors);
            anchors.Add(new LuckCounterAnchor(checkpoint.HeadRevision, checkpoint.HeadImage));
        }
        using var buffer = new MemoryStream();
        using (var writer = new BinaryWriter(buffer, System.Text.Encoding.UTF8, true))
        {
            writer.Write(world);
            writer.Write(player);
            writer.Write(ownerEpoch);
            var checkpointProof = checkpoint?.Encode() ?? Array.Empty<byte>();
            writer.Write(checkpointProof.Length);
            writer.Write(checkpointProof);
            foreach (var entry in entries.Values.OrderBy(static e => e.Grant.Revision)
                         .ThenBy(static e => e.Grant.Request.Id, StringComparer.Ordinal))
            {
                var grant = entry.Grant; var result = entry.Result;
                if (entry.ResultRecord is null || !Matches(grant, result)) return false;
                var grantBytes = entry.GrantRecord.Metadata;
                var resultBytes = entry.ResultRecord.After;
                writer.Write(grantBytes.Length);
                writer.Write(grantBytes);
                writer.Write((int)entry.GrantRecord.State);
                writer.Write(resultBytes.Length);
                writer.Write(resultBytes);
                writer.Write((int)entry.ResultRecord.State);
                var receiptBytes = entry.ReceiptRecord?.After ?? Array.Empty<byte>();
                writer.Write(receiptBytes.Length);
                writer.Write(receiptBytes);
                writer.Write((int)(entry.ReceiptRecord?.State ?? InventoryDecision.Rejected));
                if (entry.ReceiptRecord is not null)
                {
                    if (entry.ReceiptRecord.State != InventoryDecision.Committed ||
                        entry.Receipt is null || !OriginalMatches(entry.Receipt, entry)) return false;
                    // The plan's recovery comes from the checkpoint or the receipt with the
                    // highest result revision seen while walking entries in revision order.
                    if (current is null ||
                        LuckDecisionCodec.DecodeResult(current.ResultBytes).Revision < result.Revision)
                        current = entry.Receipt;
                }
                // Entries below the checkpoint head are either the checkpoint's own operation or
                // must map to existing anchors at revision and revision + 1.
                if (checkpoint is not null && grant.Revision < checkpoint.HeadRevision)
                {
                    var original = OriginalMatches(checkpoint, entry);
                    var source = anchors.FirstOrDefault(anchor => anchor.Revision == grant.Revision);
                    var target = anchors.FirstOrDefault(anchor => anchor.Revision == grant.Revision + 1);
                    if (!original && (source is null || target is null ||
                        source.Image != grant.BaseImage || target.Image != result.FinalImage)) return false;
                }
                else
                {
                    // Later entries must start exactly at the chain's last anchor. Example:
                    // without a checkpoint, grants at 3 (A to B) and 4 (B to C) give anchors
                    // (3,A), (4,B), (5,C).
                    if (anchors.Count == 0) anchors.Add(new LuckCounterAnchor(grant.Revision, grant.BaseImage));
                    var source = anchors[^1];
                    if (grant.Revision != source.Revision || grant.BaseImage != source.Image) return false;
                    anchors.Add(new LuckCounterAnchor(checked(result.Revision + 1), result.FinalImage));
                }
            }
            if (current is null || anchors.Count < 2) return false;
            var head = anchors[^1];
            if (head.Revision != Revision(world, player)) return false;
            // Keeps at most maximumOperations anchors before the head. Example: five anchors and
            // capacity 2 keep the third and fourth.
            var retained = anchors.Take(anchors.Count - 1).Skip(Math.Max(0, anchors.Count - 1 - maximumOperations)).ToArray();
            writer.Write(head.Revision); writer.Write(head.Image);
            foreach (var anchor in retained) { writer.Write(anchor.Revision); writer.Write(anchor.Image); }
            writer.Flush();
            plan = new LuckCounterPlan(world, player, head.Revision, head.Image, ownerEpoch,
                current, retained, LuckDecisionCodec.Hash(buffer.ToArray()));
            return true;
        }
    }

    /// <summary>
    /// Ties one request's grant to its optional result and receipt, together with the journal
    /// records that hold each of them.
    /// </summary>
    private sealed class Entry
    {
        internal readonly LuckDecisionGrant Grant;
        internal readonly InventoryDecisionRecord GrantRecord;
        internal LuckDecisionResult? Result;
        internal InventoryDecisionRecord? ResultRecord;
        internal InventoryDecisionRecord? ReceiptRecord;
        internal LuckRecoveryCheckpoint? Receipt;
        internal Entry(LuckDecisionGrant grant, InventoryDecisionRecord record)
        { Grant = grant; GrantRecord = record; }
    }
}
