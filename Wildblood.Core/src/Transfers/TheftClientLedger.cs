/*
 * Maps a status answer to a recovery step or receipt, decodes journalled intents, and drives one
 * requester-side transfer through four durable journals that each look records up by the intent's
 * root. The usual order is Admit, RecordOutcome, PrepareSettlement, then Reconcile, which commits
 * the debit and then CommitSettlement. CommitSettlement commits the settlement image and only then
 * moves the outcome and intent records to Committed. Opening the ledger moves any Prepared debit
 * or settlement to Decided. It then rejects an Aborted intent, or a Committed intent with no
 * settlement.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ZalraRia.Wildblood.Transfers;

public static class TheftRecovery
{
    /// <summary>
    /// Recovery needs the v2 flag, a request, a 32-character lowercase-hex root and a 64-character
    /// lowercase-hex fingerprint; any one failing gives false.
    /// </summary>
    public static bool Eligible(TheftRequest? request, bool v2)
    {
        return v2 && request != null && TheftWire.IsRoot(request.Root) &&
               TheftWire.IsFingerprint(request.Fingerprint);
    }

    // Whether a participant's journal knows the outcome at all. An
    // answer that has not been recorded is not an outcome: the
    // retained carrier must stay armed until one is.
    public static TheftRecoveryStep Step(TheftStatusAnswer answer, bool outcomeKnown)
    {
        // Worked cases: not known and Unknown gives Retain; not known and Approved or Denied gives
        // Record; once known, every answer gives Settled.
        if (!outcomeKnown)
            return answer == TheftStatusAnswer.Unknown
                ? TheftRecoveryStep.Retain : TheftRecoveryStep.Record;
        return TheftRecoveryStep.Settled;
    }

    // The outcome a recovered carrier settles to. `null` means the
    // question was not answered: retry later.
    public static TheftReceipt? Receipt(TheftRequest request, TheftStatusAnswer answer)
    {
        // Approved builds an approving receipt; any other answer except Unknown, such as Denied,
        // builds a non-approving one.
        return answer == TheftStatusAnswer.Unknown ? null
            : TheftReceipt.For(request, answer == TheftStatusAnswer.Approved);
    }
}

// A decoded intent: the wire version followed by the encoded request,
// checked against the record's identity.
public sealed class TheftIntent
{
    public readonly InventoryDecisionRecord Record;
    readonly byte[] request;
    /// <summary>
    /// Decodes the stored bytes again on every access; nothing is cached.
    /// </summary>
    public TheftRequest Request => TheftMetadata.Decode(request);
    public string Root => Record.Id;
    public int WireVersion { get; }

    /// <summary>
    /// Layout is an Int32 wire version (1 or 2) followed by the raw request bytes; the request must
    /// decode, its root must equal the record's Id, and the hash of those bytes must equal the
    /// record's Fingerprint, otherwise InvalidDataException.
    /// </summary>
    internal TheftIntent(InventoryDecisionRecord record)
    {
        Record = record;
        using var stream = new MemoryStream(record.Metadata, false);
        using var reader = new BinaryReader(stream, Encoding.UTF8);
        WireVersion = reader.ReadInt32();
        if (WireVersion != 1 && WireVersion != 2)
            throw new InvalidDataException("Requester intent version.");
        // Everything after the version is the request; the checked cast throws rather than
        // wrapping if the remainder exceeded int range.
        request = reader.ReadBytes(checked((int)(stream.Length - stream.Position)));
        if (Request.Root != record.Id || TheftMetadata.Hash(request) != record.Fingerprint)
            throw new InvalidDataException("Requester intent identity.");
    }
}

// One durable domain of four journals: intents, outcomes, debits and
// settlements. Debit and settlement images are prepared and decided
// before either is applied.
public sealed class TheftClientLedger : IDisposable
{
    readonly InventoryDecisionJournal intents;
    readonly InventoryDecisionJournal outcomes;
    readonly InventoryDecisionJournal debits;
    readonly InventoryDecisionJournal settlements;

    public TheftClientLedger(string directory)
    {
        try
        {
            // Each journal is its own file in `directory`, all opened with the same 4096 argument;
            // a failure on any one falls to the catch below.
            intents = new InventoryDecisionJournal(Path.Combine(directory, "intent.bin"), 4096);
            outcomes = new InventoryDecisionJournal(Path.Combine(directory, "outcome.bin"), 4096);
            debits = new InventoryDecisionJournal(Path.Combine(directory, "debit.bin"), 4096);
            settlements = new InventoryDecisionJournal(Path.Combine(directory, "settlement.bin"), 4096);
            // Prepared images are obligations; complete the decision so
            // recovery is the single place that applies them.
            foreach (var journal in new[] { debits, settlements })
                foreach (var record in journal.Snapshot())
                    if (record.State == InventoryDecision.Prepared)
                        journal.Transition(record, InventoryDecision.Decided);
            // Enumerating `All` decodes every intent, so one malformed intent record also makes
            // construction fail.
            foreach (var intent in All)
            {
                if (intent.Record.State == InventoryDecision.Aborted)
                    throw new InvalidDataException("Requester intent was aborted.");
                if (intent.Record.State == InventoryDecision.Committed && Settlement(intent) == null)
                    throw new InvalidDataException("Requester settlement missing.");
            }
        }
        catch
        {
            // Dispose tolerates journals that were never assigned, so a constructor failing midway
            // still closes the ones already opened before the exception is rethrown.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Builds a fresh array on each call, re-reading the journal and re-validating every intent.
    /// </summary>
    public IReadOnlyList<TheftIntent> All
        => intents.Snapshot().Select(r => new TheftIntent(r)).ToArray();

    /// <summary>
    /// Anything not Committed counts, including Prepared and Decided intents.
    /// </summary>
    public IReadOnlyList<TheftIntent> Incomplete
        => All.Where(i => i.Record.State != InventoryDecision.Committed).ToArray();

    // One open incomplete intent at a time.
    public bool CanAdmit
        => intents.CanAdmit && outcomes.CanAdmit && debits.CanAdmit && settlements.CanAdmit &&
           Incomplete.Count == 0;

    /// <summary>
    /// Rejects a bad version or a busy or full ledger, checks that the request round-trips through
    /// encode and decode, frames it as version plus request, and prepares an intent keyed by the
    /// root with the request hash as fingerprint, which is what the TheftIntent constructor
    /// verifies.
    /// </summary>
    public TheftIntent Admit(TheftRequest request, byte[] before, byte[] escrow, int wireVersion = 2)
    {
        if (wireVersion != 1 && wireVersion != 2)
            throw new ArgumentOutOfRangeException(nameof(wireVersion));
        if (!CanAdmit)
            throw new InvalidOperationException("Requester already holds inventory or ledger is full.");
        var encoded = TheftMetadata.Encode(request);
        TheftMetadata.Decode(encoded);
        byte[] payload;
        using (var stream = new MemoryStream())
        {
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(wireVersion);
                // Writing a byte array adds no length prefix, which is why TheftIntent takes the
                // rest of the stream as the request.
                writer.Write(encoded);
            }
            // The writer was disposed with leaveOpen, so the stream is flushed and still readable
            // here.
            payload = stream.ToArray();
        }
        // Rejected before anything is written to the journal, so an oversized request leaves no
        // record.
        if (payload.Length > 2048)
            throw new InvalidDataException("Requester intent exceeds bound.");
        return new TheftIntent(intents.Prepare(request.Root, request.Root,
            TheftMetadata.Hash(encoded), 0, before, escrow, payload));
    }

    public bool HasOutcome(TheftIntent intent)
    {
        return outcomes.Find(intent.Root) != null;
    }

    public TheftReceipt Outcome(TheftIntent intent)
    {
        // Throws when no outcome was recorded, when the stored receipt is for a different request,
        // or when it carries the Recovery disposition.
        var record = outcomes.Find(intent.Root) ?? throw new InvalidOperationException("No authoritative outcome.");
        var receipt = TheftMetadata.Receipt(record.Metadata);
        if (!receipt.Matches(intent.Request) || receipt.Disposition == TheftDisposition.Recovery)
            throw new InvalidDataException("Unsettleable outcome.");
        return receipt;
    }

    /// <summary>
    /// Returns true when the outcome is durably recorded for this intent. A repeat of a stored
    /// outcome returns true only if its encoding is byte-identical, so a conflicting second answer
    /// yields false. A committed intent without an outcome also gets false.
    /// </summary>
    public bool RecordOutcome(TheftIntent intent, TheftReceipt receipt)
    {
        if (receipt == null || !receipt.Matches(intent.Request) || receipt.Disposition == TheftDisposition.Recovery)
            return false;
        var encoded = TheftMetadata.Encode(receipt);
        TheftMetadata.Receipt(encoded);
        var existing = outcomes.Find(intent.Root);
        if (existing != null)
            return existing.Metadata.AsSpan().SequenceEqual(encoded.AsSpan());
        if (intent.Record.State == InventoryDecision.Committed)
            return false;
        // Outcome records carry no inventory images; they stay Decided until CommitSettlement
        // commits them.
        var record = outcomes.Prepare(intent.Root, intent.Root,
            TheftMetadata.Hash(encoded), 0, Array.Empty<byte>(), Array.Empty<byte>(), encoded);
        outcomes.Transition(record, InventoryDecision.Decided);
        return true;
    }

    public InventoryDecisionRecord? Settlement(TheftIntent intent)
    {
        return settlements.Find(intent.Root);
    }

    /// <summary>
    /// Requires a valid recorded outcome (Outcome throws otherwise) and allows exactly one
    /// settlement per root; the fingerprint is the hash of the receipt encoding and the record is
    /// decided at once.
    /// </summary>
    public void PrepareSettlement(TheftIntent intent, byte[] before, byte[] after)
    {
        var receipt = Outcome(intent);
        if (Settlement(intent) != null)
            throw new InvalidOperationException("Settlement image is already immutable.");
        var record = settlements.Prepare(intent.Root, "wildblood.theft.settle." + intent.Root,
            TheftMetadata.Hash(TheftMetadata.Encode(receipt)), 0, before, after, null);
        settlements.Transition(record, InventoryDecision.Decided);
    }

    public InventoryDecision CommitDebit(TheftIntent intent, Func<InventoryDecisionJournal, IInventoryImageStore> storeFactory)
    {
        // Idempotent: a debit already present, in any state, is reused, so repeated recovery never
        // prepares a second debit for the same root.
        var debit = debits.Find(intent.Root);
        if (debit == null)
        {
            // The debit copies the intent's own fingerprint and Before and After images under a
            // source distinct from the settlement's.
            debit = debits.Prepare(intent.Root, "wildblood.theft.debit." + intent.Root, intent.Record.Fingerprint, 0, intent.Record.Before, intent.Record.After, null);
            debits.Transition(debit, InventoryDecision.Decided);
        }
        return Commit(debits, debit, storeFactory);
    }

    public InventoryDecision CommitSettlement(TheftIntent intent, Func<InventoryDecisionJournal, IInventoryImageStore> storeFactory)
    {
        // Called only for its checks: it throws if the outcome is missing or unsettleable, before
        // any commit is attempted.
        Outcome(intent);
        var settlement = Settlement(intent);
        // No settlement image yet means there is nothing to commit; the caller must run
        // PrepareSettlement first.
        if (settlement == null) return InventoryDecision.RecoveryRequired;
        var outcome = Commit(settlements, settlement, storeFactory);
        if (outcome == InventoryDecision.Committed)
        {
            // Transitions are stepwise: a Prepared record passes through Decided before Committed,
            // and the intent goes last, so a Committed intent always has a committed settlement,
            // which the constructor relies on.
            var announced = outcomes.Find(intent.Root) ?? throw new InvalidDataException("Requester outcome missing.");
            if (announced.State == InventoryDecision.Prepared)
                outcomes.Transition(announced, InventoryDecision.Decided);
            outcomes.Transition(announced, InventoryDecision.Committed);
            if (intent.Record.State == InventoryDecision.Prepared)
                intents.Transition(intent.Record, InventoryDecision.Decided);
            intents.Transition(intent.Record, InventoryDecision.Committed);
        }
        return outcome;
    }

    // A settlement whose receipt is already confirmed commits directly.
    // Otherwise recovery applies the debit first and allows the
    // settlement to commit only afterwards.
    public InventoryDecision Reconcile(TheftIntent intent, Func<InventoryDecisionJournal, IInventoryImageStore> storeFactory)
    {
        // Worked cases: a settlement whose source the checkpoint store confirms skips the debit
        // entirely; otherwise the debit result is returned unless Committed, and then Prepared
        // means the debit is done but no settlement exists yet.
        var settlement = Settlement(intent);
        if (settlement != null && storeFactory(settlements) is IInventoryCheckpointStore confirmed &&
            confirmed.ReceiptConfirmed(settlement.Source))
            return CommitSettlement(intent, storeFactory);

        var debit = CommitDebit(intent, storeFactory);
        if (debit != InventoryDecision.Committed) return debit;
        return settlement == null ? InventoryDecision.Prepared : CommitSettlement(intent, storeFactory);
    }

    public bool FinalReceiptConfirmed(TheftIntent intent, Func<InventoryDecisionJournal, IInventoryImageStore> storeFactory)
    {
        // A store that is not a checkpoint store can never confirm, so this returns false for it
        // even when the settlement is committed.
        var settlement = Settlement(intent);
        return settlement?.State == InventoryDecision.Committed &&
               storeFactory(settlements) is IInventoryCheckpointStore confirmed &&
               confirmed.ReceiptConfirmed(settlement.Source);
    }

    /// <summary>
    /// Makes sure the record is Decided, then commits it by Id through a participant whose clock
    /// always returns 0. Success needs Committed and, for a checkpoint store, a confirmed receipt
    /// for the record's source. Any other result is reported as RecoveryRequired.
    /// </summary>
    static InventoryDecision Commit(InventoryDecisionJournal journal, InventoryDecisionRecord record,
        Func<InventoryDecisionJournal, IInventoryImageStore> storeFactory)
    {
        if (record.State == InventoryDecision.Prepared)
            journal.Transition(record, InventoryDecision.Decided);
        var store = storeFactory(journal);
        var participant = new DurableInventoryParticipant(journal, store, () => 0);
        var outcome = participant.Commit(record.Id);
        return outcome == InventoryDecision.Committed &&
               (store is not IInventoryCheckpointStore confirmed || confirmed.ReceiptConfirmed(record.Source))
            ? outcome : InventoryDecision.RecoveryRequired;
    }

    /// <summary>
    /// Closes in reverse order of opening; the null checks cover a constructor that failed before
    /// assigning every journal.
    /// </summary>
    public void Dispose()
    {
        settlements?.Dispose();
        debits?.Dispose();
        outcomes?.Dispose();
        intents?.Dispose();
    }
}
