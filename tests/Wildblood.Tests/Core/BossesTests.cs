/*
 * Exercises the boss summon ledger, the boss progression counter and the progress-message flight
 * gate through their public contracts. The ledger test walks one summon from Start through
 * AttachBosses, Observe and DeliverRefund. Each step returns a new snapshot, which the test then
 * encodes, decodes and commits via SummonLedgerTransition into a durable participant backed by a
 * journal file and an in-memory store. The rules test checks which reversals and foreign kills the
 * ledger and its transitions reject. The last two tests check strict text and byte formats, the
 * distinct-kill cap, and the gate that lets only one flight run per fact.
 */
using System;
using System.IO;
using ZalraRia.Wildblood.Bosses;
using ZalraRia.Wildblood.Transfers;
using Xunit;

namespace Wildblood.Tests.Core;

public class BossesTests
{
    /// <summary>
    /// One offering of two TrophyDeer, reused so every snapshot built in a test carries an
    /// identical cost.
    /// </summary>
    static readonly SummonOffering[] Cost = { new("TrophyDeer", 2) };

    [Fact]
    public void Summon_ledger_refunds_an_abandoned_summon_once_and_commits_each_step()
    {
        var start = SummonLedgerSnapshot.Start(7, "altar", "s1", Cost, "ctx");
        var alive = start.AttachBosses(new[] { "boss-a" });
        // With the second flag false the ledger starts an absence clock at time 100. The last
        // argument, 300, is the length of the window.
        var clock = alive.Observe(true, false, true, true, 100, 300);
        Assert.Equal(100, clock.AbsentSince);
        // At 399 only 299 ticks have passed, so Observe returns the very same instance and nothing
        // changes.
        Assert.Same(clock, clock.Observe(true, false, true, true, 399, 300));
        // Setting the second flag true clears the clock, which shows as AbsentSince -1.
        Assert.Equal(-1, clock.Observe(true, true, true, true, 200, 300).AbsentSince);
        // 400 - 100 = 300 reaches the window, so the refund is decided.
        var decided = clock.Observe(true, false, true, true, 400, 300);
        Assert.Equal(SummonStage.RefundDecided, decided.Stage);
        var delivered = decided.DeliverRefund();
        // A second DeliverRefund returns the same snapshot, which is how the refund is paid only
        // once.
        Assert.Same(delivered, delivered.DeliverRefund());
        Assert.False(delivered.BlocksSummon);
        // Four matches the state-changing steps after Start: attach, clock start, decision and
        // delivery. The no-op calls add nothing.
        Assert.Equal(4, delivered.Revision);

        // Encoding is canonical: a decoded snapshot re-encodes to identical bytes, and the refund
        // id is the summon id plus a ":refund" suffix.
        var decoded = SummonLedgerSnapshot.Decode(delivered.Encode());
        Assert.Equal(delivered.Encode(), decoded.Encode());
        Assert.Equal("ctx", decoded.Context);
        Assert.Equal("s1:refund", decoded.RefundId);

        using var dir = new TempDir();
        using var journal = new InventoryDecisionJournal(dir.File("summon.wal"));
        var store = new MemoryStore();
        // A transition from null is the creation step. Its Source keys the store image, which is
        // seeded empty before the first commit.
        var first = new SummonLedgerTransition(null, start);
        store.Images[first.Source] = Array.Empty<byte>();
        var participant = new DurableInventoryParticipant(journal, store, () => 0);
        Assert.Equal(InventoryDecision.Committed, first.Commit(participant));
        Assert.Equal(InventoryDecision.Committed, new SummonLedgerTransition(start, alive).Commit(participant));
        // After both commits the store holds the latest snapshot's encoding under the same source
        // key.
        Assert.Equal(alive.Encode(), store.Images[first.Source]);
    }

    [Fact]
    public void Summon_rules_refuse_reversals_and_foreign_kills()
    {
        var alive = SummonLedgerSnapshot.Start(7, "altar", "s1", Cost).AttachBosses(new[] { "a", "b" });
        // Attaching bosses a second time is a state error, while killing a boss id that was never
        // attached is a data error.
        Assert.Throws<InvalidOperationException>(() => alive.AttachBosses(new[] { "c" }));
        Assert.Throws<InvalidDataException>(() => alive.MarkKilled("c"));
        var oneDown = alive.MarkKilled("a");
        // One kill already forbids any refund. Killing the same boss again returns the same
        // instance, and killing the second boss of the pair moves the stage to Killed.
        Assert.False(oneDown.RefundAllowed);
        Assert.Same(oneDown, oneDown.MarkKilled("a"));
        Assert.Equal(SummonStage.Killed, oneDown.MarkKilled("b").Stage);
        Assert.Throws<InvalidOperationException>(() => oneDown.DeliverRefund());
        // No refund once a boss died, however long the altar stays empty.
        Assert.Equal(SummonStage.Alive, oneDown.Observe(true, false, true, true, 1000, 1).Observe(true, false, true, true, 5000, 1).Stage);

        // Transitions reject a different summon id as a state error, and mismatched kills or a
        // different altar as data errors.
        Assert.Throws<InvalidOperationException>(() => new SummonLedgerTransition(alive, SummonLedgerSnapshot.Start(7, "altar", "s2", Cost)));
        Assert.Throws<InvalidDataException>(() => new SummonLedgerTransition(alive.MarkKilled("a"), alive.MarkKilled("b")));
        Assert.Throws<InvalidDataException>(() => new SummonLedgerTransition(alive, SummonLedgerSnapshot.Start(7, "other", "s1", Cost)));
        // A single trailing byte makes Decode throw, so the format admits no extra data.
        var bytes = alive.Encode();
        Array.Resize(ref bytes, bytes.Length + 1);
        Assert.Throws<InvalidDataException>(() => SummonLedgerSnapshot.Decode(bytes));
    }

    /// <summary>
    /// Two random ids of 32 lowercase hex digits, fresh for each run, used as boss keys.
    /// </summary>
    static readonly string T1 = Guid.NewGuid().ToString("N"), T2 = Guid.NewGuid().ToString("N");

    [Fact]
    public void Progression_counts_distinct_kills_up_to_the_cap()
    {
        // Decoding empty text gives a progression with no kills. Complete returns true only for an
        // id it has not yet counted.
        var progress = BossProgression.Decode("");
        Assert.True(progress.Complete(T1));
        Assert.False(progress.Complete(T1));
        Assert.True(progress.Complete(T2));
        Assert.Equal(2f, progress.StarBoost(true));
        Assert.Equal(1f, progress.StarBoost(false));
        var back = BossProgression.Decode(progress.Encode());
        Assert.Equal(2, back.Count);
        // The text has the form count|comma-list. Decode rejects a duplicated id and a count that
        // disagrees with the list.
        Assert.Throws<FormatException>(() => BossProgression.Decode("1|" + T1 + "," + T1));
        Assert.Throws<FormatException>(() => BossProgression.Decode("2|" + T1));
        // An uppercased id is refused outright rather than treated as new or as a duplicate.
        Assert.Throws<ArgumentException>(() => progress.Complete(T1.ToUpperInvariant()));
        // Twenty more new ids overrun the cap, and Count stops at Maximum.
        for (int i = 0; i < 20; i++) progress.Complete(Guid.NewGuid().ToString("N"));
        Assert.Equal(BossProgression.Maximum, progress.Count);
        Assert.Equal("boss_defeated_cap", BossProgression.HintKey(BossProgression.Maximum, true));
        Assert.Equal("boss_defeated_once", BossProgression.HintKey(1, true));
        Assert.Equal("", BossProgression.HintKey(3, false));
    }

    [Fact]
    public void Progress_message_round_trips_and_one_flight_runs_per_fact()
    {
        var message = new BossProgressMessage(true, false, 9, 11, 12, "Eikthyr", T1);
        var back = BossProgressMessage.Decode(message.Encode());
        Assert.Equal(message.FlightKey, back.FlightKey);
        var bytes = message.Encode();
        // Changing byte 1 to 2 and dropping the last byte both make Decode throw, as does a zero
        // in the third constructor argument.
        bytes[1] = 2;
        Assert.Throws<FormatException>(() => BossProgressMessage.Decode(bytes));
        Assert.Throws<FormatException>(() => BossProgressMessage.Decode(message.Encode()[..^1]));
        Assert.Throws<FormatException>(() => new BossProgressMessage(true, false, 0, 11, 12, "Eikthyr", T1));

        // Start hands out one lease per flight key. A decoded copy with the same key gets Existing
        // and the same lease, and Finish succeeds only with the matching lease.
        var gate = new BossProgressFlightGate();
        Assert.Equal(BossProgressFlightStart.Started, gate.Start(message, out long lease));
        Assert.Equal(BossProgressFlightStart.Existing, gate.Start(back, out long again));
        Assert.Equal(lease, again);
        Assert.False(gate.Finish(message, lease + 1));
        Assert.True(gate.Finish(message, lease));
        // Capacity distinct keys, varied through the fifth argument, fill the gate. The original
        // fact, though finished, is then refused with Full and a zero lease.
        for (uint i = 0; i < BossProgressFlightGate.Capacity; i++)
            gate.Start(new BossProgressMessage(true, false, 9, 11, 100 + i, "Eikthyr", T1), out _);
        Assert.Equal(BossProgressFlightStart.Full, gate.Start(message, out long none));
        Assert.Equal(0, none);
        // Owner ids parse only in canonical decimal form, so a leading zero is refused.
        Assert.True(BossProgressMessage.TryAuthenticatedOwner("42", out long owner) && owner == 42);
        Assert.False(BossProgressMessage.TryAuthenticatedOwner("042", out _));
    }
}
