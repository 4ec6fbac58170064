/*
 * Tests the raid stake plan encoding and the two-journal protocol around it. An authority journal
 * prepares the decision, and an owner journal may accept only what the authority has decided.
 * Checkpoints are recorded in stage order against the authority's record, and an undecided debit
 * can be aborted on both sides. Each journal is a file in a temporary directory that is disposed
 * with the test.
 */
using System.IO;
using ZalraRia.Wildblood.Raids;
using ZalraRia.Wildblood.Transfers;
using Xunit;

namespace Wildblood.Tests.Core;

public class RaidsTests
{
    /// <summary>
    /// Fixed ids of 32 lowercase characters. The chest id must be lowercase, since the uppercased
    /// copy below is refused.
    /// </summary>
    const string Chest = "0123456789abcdef0123456789abcdef", Root = "11111111111111111111111111111111",
        RequestId = "22222222222222222222222222222222";
    /// <summary>
    /// Distinct one-byte before and after images. The fingerprint depends on their order and
    /// refuses a pair that is equal.
    /// </summary>
    static readonly byte[] Before = { 1 }, After = { 2 };

    /// <summary>
    /// Every plan field is fixed except tier and world, and world 5 is what the owner must later
    /// match.
    /// </summary>
    static RaidStakePlan Plan(byte tier = 3, long world = 5) => new(world, Chest, Root, RequestId, 77, "raid_trolls", "Troll raid",
        10, 1.5f, 2, tier, 100, 1.25f, 1000, 901000, 21000, 1000, 5000, 1, 2, true, 8, 9);

    /// <summary>
    /// Prepares the authority intent keyed by the plan's event root, carrying the plan's encoding
    /// as metadata.
    /// </summary>
    static InventoryDecisionRecord Authority(InventoryDecisionJournal journal, RaidStakePlan plan) =>
        journal.Prepare(plan.EventRoot, plan.Source, plan.Fingerprint(Before, After), 0, Before, After, plan.Encode());

    [Fact]
    public void Stake_plan_has_one_encoding_and_refuses_out_of_range_facts()
    {
        var plan = Plan();
        Assert.Equal(plan.Encode(), RaidStakePlan.Decode(plan.Encode()).Encode());
        // Tier 7 switches the format version from 1 to 2, and both versions round-trip.
        Assert.Equal(1, plan.FormatVersion);
        Assert.Equal(2, Plan(tier: 7).FormatVersion);
        Assert.Equal(Plan(tier: 7).Encode(), RaidStakePlan.Decode(Plan(tier: 7).Encode()).Encode());
        Assert.True(plan.Alone);
        Assert.NotEqual(plan.Fingerprint(Before, After), plan.Fingerprint(After, Before));
        Assert.Throws<InvalidDataException>(() => plan.Fingerprint(Before, Before));
        // Tier 8 is out of range, an uppercase chest id is refused, and a truncated encoding fails
        // to decode.
        Assert.Throws<InvalidDataException>(() => Plan(tier: 8));
        Assert.Throws<InvalidDataException>(() => new RaidStakePlan(5, Chest.ToUpperInvariant(), Root, RequestId, 77, "n", "d",
            10, 1.5f, 2, 3, 100, 1.25f, 1000, 901000, 21000, 1000, 5000, 1, 2, true, 8, 9));
        var bytes = plan.Encode();
        Assert.Throws<InvalidDataException>(() => RaidStakePlan.Decode(bytes[..^1]));
    }

    [Fact]
    public void Owner_follows_the_authority_decision_and_checkpoints_run_in_order()
    {
        using var dir = new TempDir();
        using var authority = new InventoryDecisionJournal(dir.File("authority.wal"));
        using var owner = new InventoryDecisionJournal(dir.File("owner.wal"));
        var plan = Plan();
        var intent = Authority(authority, plan);
        // Accept throws while the authority intent is still undecided, and throws again for world
        // 6, which the plan does not carry.
        Assert.Throws<InvalidDataException>(() => RaidStakeOwnerDecision.Accept(owner, intent, 5, Chest));
        authority.Transition(intent, InventoryDecision.Decided);
        Assert.Throws<InvalidDataException>(() => RaidStakeOwnerDecision.Accept(owner, intent, 6, Chest));
        var accepted = RaidStakeOwnerDecision.Accept(owner, intent, 5, Chest);
        Assert.Equal(InventoryDecision.Decided, accepted.State);
        // Accepting again returns the same record, so repeating the call changes nothing.
        Assert.Same(accepted, RaidStakeOwnerDecision.Accept(owner, intent, 5, Chest));

        using var proofs = new InventoryDecisionJournal(dir.File("proofs.wal"));
        // Checkpoints read the authority's record through its Find method.
        var checkpoints = new RaidStakeCheckpoints(proofs, authority.Find);
        Assert.Null(checkpoints.Latest(Root));
        // Debited must come before EventCommitted, and repeating Debited is allowed.
        Assert.Throws<InvalidDataException>(() => checkpoints.Record(Root, RaidStakeStage.EventCommitted));
        checkpoints.Record(Root, RaidStakeStage.Debited);
        checkpoints.Record(Root, RaidStakeStage.Debited);
        // Terminal is refused before EventCommitted. After it, Terminal is still refused when the
        // last argument is 10 instead of 2000.
        Assert.Throws<InvalidDataException>(() => checkpoints.Record(Root, RaidStakeStage.Terminal, 1, 2000));
        checkpoints.Record(Root, RaidStakeStage.EventCommitted);
        Assert.Throws<InvalidDataException>(() => checkpoints.Record(Root, RaidStakeStage.Terminal, 1, 10));
        var end = checkpoints.Record(Root, RaidStakeStage.Terminal, 1, 2000);
        Assert.Equal(RaidStakeStage.Terminal, checkpoints.Latest(Root).Stage);
        Assert.Equal(end.Encode(), RaidStakeReceipt.Decode(end.Encode()).Encode());
    }

    [Fact]
    public void An_undecided_debit_aborts_only_while_nothing_took_effect()
    {
        using var dir = new TempDir();
        using var authority = new InventoryDecisionJournal(dir.File("authority.wal"));
        using var owner = new InventoryDecisionJournal(dir.File("owner.wal"));
        var plan = Plan();
        var intent = Authority(authority, plan);
        // The owner prepares with the authority's id, fingerprint and metadata. AbortUndecided
        // then refuses the After image and a true flag, and with Before and false it aborts both
        // journals.
        owner.Prepare(intent.Id, intent.Source, intent.Fingerprint, 0, Before, After, intent.Metadata);
        Assert.Throws<InvalidDataException>(() => RaidStakeOwnerDecision.AbortUndecided(owner, authority, 5, Chest, Root, After, false));
        Assert.Throws<InvalidDataException>(() => RaidStakeOwnerDecision.AbortUndecided(owner, authority, 5, Chest, Root, Before, true));
        RaidStakeOwnerDecision.AbortUndecided(owner, authority, 5, Chest, Root, Before, false);
        Assert.Equal(InventoryDecision.Aborted, owner.Find(Root).State);
        Assert.Equal(InventoryDecision.Aborted, authority.Find(Root).State);
    }
}
