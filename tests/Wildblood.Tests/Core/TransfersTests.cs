/*
 * Unit tests for durable inventory transfers. They cover an append-only decision journal on disk,
 * a participant that moves stored inventory images only through that journal, the client ledger
 * and wire format for thefts, and a ledger that creates each pouch drop once. Every file lives in
 * a TempDir that is disposed at the end of its test. Reopening the same path acts as a restart:
 * whatever the second instance still sees was persisted. Time comes from a lambda over a local, so
 * a deadline is passed simply by assigning it.
 */
using System;
using System.IO;
using System.Linq;
using ZalraRia.Wildblood.Transfers;
using Xunit;

namespace Wildblood.Tests.Core;

public class TransfersTests
{
    /// <summary>
    /// Two distinct inventory images used as before and after states.
    /// </summary>
    static readonly byte[] A = { 1, 2 }, B = { 3, 4 };

    [Fact]
    public void Journal_keeps_the_last_state_across_reopen_and_refuses_bad_moves()
    {
        using var dir = new TempDir();
        string path = dir.File("j.bin");
        using (var journal = new InventoryDecisionJournal(path))
        {
            // A record starts Prepared, and the optional last argument is kept as its metadata.
            var record = journal.Prepare("t1", "chest", "fp", 5, A, B, new byte[] { 9 });
            // Prepared cannot jump to Committed; it must pass Decided first. Committed is final,
            // so Aborted is refused afterwards.
            Assert.Throws<InvalidOperationException>(() => journal.Transition(record, InventoryDecision.Committed));
            // A second Prepare under the same transfer id is refused while the first is open.
            Assert.Throws<InvalidOperationException>(() => journal.Prepare("t1", "chest", "fp", 5, A, B));
            journal.Transition(record, InventoryDecision.Decided);
            journal.Transition(record, InventoryDecision.Committed);
            Assert.Throws<InvalidOperationException>(() => journal.Transition(record, InventoryDecision.Aborted));
        }
        // A torn append at the tail is cut back; the complete frames load.
        File.AppendAllText(path, "torn");
        using (var journal = new InventoryDecisionJournal(path))
        {
            // Find returns the last state written for the id, with its after image and metadata
            // intact.
            var record = journal.Find("t1");
            Assert.Equal(InventoryDecision.Committed, record.State);
            Assert.Equal(B, record.After);
            Assert.Equal(new byte[] { 9 }, record.Metadata);
        }
        // A flipped byte inside a complete frame is corruption.
        var bytes = File.ReadAllBytes(path);
        // Flipping every bit of one byte breaks a complete frame, and the reopen fails instead of
        // dropping it as it did the torn tail.
        bytes[20] ^= 0xFF;
        File.WriteAllBytes(path, bytes);
        Assert.Throws<InvalidDataException>(() => new InventoryDecisionJournal(path));
    }

    [Fact]
    public void Participant_moves_an_inventory_only_through_the_journal()
    {
        using var dir = new TempDir();
        using var journal = new InventoryDecisionJournal(dir.File("j.bin"));
        var store = new MemoryStore();
        store.Images["chest"] = A;
        double now = 0;
        // The participant reads the clock through this lambda, so setting now moves it past
        // deadlines.
        var participant = new DurableInventoryParticipant(journal, store, () => now);

        // The expected before image B does not match the stored A, so Prepare is refused and
        // nothing is held.
        Assert.Equal(InventoryDecision.Rejected, participant.Prepare("t1", "chest", "fp", B, A));
        Assert.Equal(InventoryDecision.Prepared, participant.Prepare("t1", "chest", "fp", A, B));
        Assert.True(participant.IsHeld("chest"));
        // While t1 holds the chest, another transfer on it is refused.
        Assert.Equal(InventoryDecision.Rejected, participant.Prepare("t2", "chest", "fp", A, B));
        Assert.Equal(InventoryDecision.Committed, participant.Commit("t1"));
        Assert.Equal(B, store.Images["chest"]);
        Assert.Equal(new[] { "chest" }, store.Saved);
        // Committing again returns Committed without a second save.
        Assert.Equal(InventoryDecision.Committed, participant.Commit("t1"));
        Assert.Single(store.Saved);

        // The inventory changed after preparing: the exchange never happened.
        Assert.Equal(InventoryDecision.Prepared, participant.Prepare("t3", "chest", "fp", B, A));
        store.Images["chest"] = new byte[] { 7 };
        // The stored image is no longer B, so Commit aborts instead of writing A over it.
        Assert.Equal(InventoryDecision.Aborted, participant.Commit("t3"));

        // Prepared records expire at the deadline and are aborted again on restart.
        store.Images["chest"] = B;
        Assert.Equal(InventoryDecision.Prepared, participant.Prepare("t4", "chest", "fp", B, A));
        // By time 10 the deadline of t4 has passed, so Status reports it Aborted.
        now = 10;
        Assert.Equal(InventoryDecision.Aborted, participant.Status("t4"));
        Assert.Equal(InventoryDecision.Prepared, participant.Prepare("t5", "chest", "fp", B, A));
        // Constructing a second participant over the same journal aborts the still-prepared t5;
        // the instance itself is not kept.
        new DurableInventoryParticipant(journal, store, () => now);
        Assert.Equal(InventoryDecision.Aborted, journal.Find("t5").State);
        // A transfer id the journal never saw is Rejected.
        Assert.Equal(InventoryDecision.Rejected, participant.Rollback("none"));
    }

    [Fact]
    public void Decided_records_need_recovery_until_the_store_is_back_and_confirmed()
    {
        using var dir = new TempDir();
        using var journal = new InventoryDecisionJournal(dir.File("j.bin"));
        // This store records failure codes and keeps a set of confirmed bindings.
        var store = new CheckpointStore();
        store.Images["chest"] = A;
        var participant = new DurableInventoryParticipant(journal, store, () => 0);
        Assert.Equal(InventoryDecision.Prepared, participant.Prepare("t1", "chest", "fp", A, B));
        // With the image removed, the binding is unavailable when Commit runs.
        store.Images.Remove("chest");
        Assert.Equal(InventoryDecision.RecoveryRequired, participant.Commit("t1"));
        Assert.Equal(new[] { "BindingUnavailable" }, store.Codes);
        // Rollback is refused the same way and answers RecoveryRequired instead of undoing
        // anything.
        Assert.Equal(InventoryDecision.RecoveryRequired, participant.Rollback("t1"));

        store.Images["chest"] = A;
        // With the image back, the same Commit completes and writes B.
        Assert.Equal(InventoryDecision.Committed, participant.Commit("t1"));
        Assert.Equal(B, store.Images["chest"]);
        // Committed without a confirmed receipt still holds the source.
        Assert.Equal(InventoryDecision.RecoveryRequired, participant.Status("t1"));
        Assert.True(participant.IsHeld("chest"));
        // Confirming the binding lets Status reach Committed and releases the hold on the chest.
        store.Confirmed.Add("chest");
        Assert.Equal(InventoryDecision.Committed, participant.Status("t1"));
        Assert.False(participant.IsHeld("chest"));
    }

    /// <summary>
    /// Builds a request with a 32-character root, a 64-character fingerprint and the given counter;
    /// the other fields are fixed.
    /// </summary>
    static TheftRequest Request(int counter = 1) => new(new string('a', 32), 1, 2, 3, 4, 5, counter, 0, 0, "session", new string('b', 64));

    [Fact]
    public void Theft_ledger_debits_then_settles_to_the_recorded_outcome()
    {
        using var dir = new TempDir();
        var request = Request();
        string root = request.Root;
        var store = new MemoryStore();
        // Store keys join a theft prefix with the request root: one key for the debit, one for the
        // settlement.
        store.Images["wildblood.theft.debit." + root] = A;
        store.Images["wildblood.theft.settle." + root] = new byte[] { 5 };
        using (var ledger = new TheftClientLedger(dir.Path))
        {
            // Admit records the intent with its before and after images. While it is open, no
            // second theft is admitted.
            var intent = ledger.Admit(request, A, B);
            Assert.False(ledger.CanAdmit);
            Assert.Throws<InvalidOperationException>(() => ledger.Admit(Request(2), A, B));
            // Reconcile writes the debit's after image B into the store and reports Prepared,
            // since nothing is settled yet.
            Assert.Equal(InventoryDecision.Prepared, ledger.Reconcile(intent, _ => store));
            Assert.Equal(B, store.Images["wildblood.theft.debit." + root]);

            // A receipt with another fingerprint does not match the request and is not recorded.
            Assert.False(ledger.RecordOutcome(intent, new TheftReceipt(root, new string('c', 64), TheftDisposition.Stored)));
            var receipt = TheftRecovery.Receipt(request, TheftStatusAnswer.Approved);
            Assert.Equal(TheftDisposition.Stored, receipt.Disposition);
            Assert.True(ledger.RecordOutcome(intent, receipt));
            // Once an outcome is recorded, a different one for the same intent is refused.
            Assert.False(ledger.RecordOutcome(intent, TheftReceipt.For(request, false)));
            ledger.PrepareSettlement(intent, new byte[] { 5 }, new byte[] { 6 });
            // With settlement prepared, Reconcile writes the settle image and the intent
            // completes. That frees the ledger for the next admission.
            Assert.Equal(InventoryDecision.Committed, ledger.Reconcile(intent, _ => store));
            Assert.Equal(new byte[] { 6 }, store.Images["wildblood.theft.settle." + root]);
            Assert.Empty(ledger.Incomplete);
            Assert.True(ledger.CanAdmit);
        }
        using (var reopened = new TheftClientLedger(dir.Path))
            Assert.Equal(TheftDisposition.Stored, reopened.Outcome(reopened.All.Single()).Disposition);
    }

    [Fact]
    public void Theft_recovery_steps_and_wire_answers()
    {
        // Unknown is retained while unsettled and Denied is recorded. A settled intent counts as
        // settled whatever the answer.
        Assert.Equal(TheftRecoveryStep.Retain, TheftRecovery.Step(TheftStatusAnswer.Unknown, false));
        Assert.Equal(TheftRecoveryStep.Record, TheftRecovery.Step(TheftStatusAnswer.Denied, false));
        Assert.Equal(TheftRecoveryStep.Settled, TheftRecovery.Step(TheftStatusAnswer.Unknown, true));
        // Only a definite answer yields a receipt, and Denied maps to EquippedSelection.
        Assert.Null(TheftRecovery.Receipt(Request(), TheftStatusAnswer.Unknown));
        Assert.Equal(TheftDisposition.EquippedSelection, TheftRecovery.Receipt(Request(), TheftStatusAnswer.Denied).Disposition);

        string root = new string('a', 32), fp = new string('b', 64);
        var answer = TheftWire.DecodeAnswer(TheftWire.EncodeAnswer(root, fp, TheftStatusAnswer.Denied));
        Assert.Equal((root, fp, TheftStatusAnswer.Denied), (answer.Root, answer.Fingerprint, answer.Answer));
        Assert.Equal(TheftStatusAnswer.Unknown, TheftWire.DecodeStatus(TheftWire.EncodeStatus(root, fp)).Answer);
        // Encoding checks its input: an undefined answer value and an uppercase root both throw.
        Assert.Throws<InvalidDataException>(() => TheftWire.EncodeAnswer(root, fp, (TheftStatusAnswer)9));
        Assert.Throws<InvalidDataException>(() => TheftWire.EncodeStatus(root.ToUpperInvariant(), fp));

        var receipt = TheftReceipt.For(Request(), true);
        var decoded = TheftMetadata.Receipt(TheftMetadata.Encode(receipt));
        // A decoded receipt matches only the request with the same counter.
        Assert.True(decoded.Matches(Request()));
        Assert.False(decoded.Matches(Request(2)));
        Assert.Throws<InvalidDataException>(() => TheftMetadata.Encode(new TheftReceipt(root, fp, (TheftDisposition)7)));
        // A counter of 0 is refused when encoding.
        Assert.Throws<InvalidDataException>(() => TheftMetadata.Encode(Request(0)));
    }

    [Fact]
    public void Pouch_drops_are_handed_out_once_and_created_once()
    {
        using var dir = new TempDir();
        byte[] item = { 42 };
        // The two keys differ only in the fourth argument, so each index gets its own key for the
        // same root and item.
        string key = PouchDropKeys.Entry(1, 2, 3, 1, "root", item);
        string other = PouchDropKeys.Entry(1, 2, 3, 2, "root", item);
        Assert.True(PouchDropKeys.IsKey(key));
        Assert.NotEqual(key, other);
        // A small ledger: one segment holding two entries.
        using (var ledger = new PouchDropLedger(dir.Path, segmentCapacity: 2, maxSegments: 1))
        {
            Assert.Equal(PouchDropState.None, ledger.State(key));
            // A key marked elsewhere but unknown to this ledger answers Unknown.
            Assert.Equal(PouchDropDecision.Unknown, ledger.Begin(other, markedElsewhere: true));
            Assert.Equal(PouchDropDecision.Create, ledger.Begin(key, false, item));
            // A key that was begun but not completed answers Unknown rather than Create, so the
            // drop is not created twice, and it stays Unresolved.
            Assert.Equal(PouchDropDecision.Unknown, ledger.Begin(key, false, item));
            Assert.Equal(new[] { key }, ledger.Unresolved);
            // Completing again with the same identity succeeds, but another identity is refused.
            Assert.True(ledger.Complete(key, "zdo-1"));
            Assert.True(ledger.Complete(key, "zdo-1"));
            Assert.False(ledger.Complete(key, "zdo-2"));
            Assert.Equal(PouchDropDecision.Unavailable, ledger.Begin(other, false));
            // Keys must come in the PouchDropKeys form; any other string throws.
            Assert.Throws<ArgumentException>(() => ledger.Begin("not-a-key", false));
        }
        using (var reopened = new PouchDropLedger(dir.Path, segmentCapacity: 2, maxSegments: 1))
        {
            Assert.Equal(PouchDropState.Created, reopened.State(key));
            // After the reopen, a created key answers Created, with its identity and marked item
            // restored.
            Assert.Equal(PouchDropDecision.Created, reopened.Begin(key, false));
            Assert.Equal("zdo-1", reopened.CreatedIdentity(key));
            Assert.Equal(item, reopened.MarkedItem(key));
            Assert.Empty(reopened.Unresolved);
        }
    }
}
