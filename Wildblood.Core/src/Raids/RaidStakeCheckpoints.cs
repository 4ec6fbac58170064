/*
 * Keeps a crash-recoverable chain of per-stage checkpoints for a raid stake, each stored as a
 * journal record bound to an authority decision. RaidStakePlan is the binary plan carried in
 * decision metadata, hashed together with the before and after inventory images into a
 * fingerprint. RaidStakeReceipt is the fixed-size per-stage record whose fields tie back to that
 * plan and fingerprint, and StakeWire holds the strict codec helpers both share.
 * RaidStakeOwnerDecision moves the owner journal's copy of a debit decision to Decided or Aborted
 * in step with the authority's. RaidStakeCheckpoints revalidates and commits every stored
 * checkpoint when constructed, and Record then appends stages strictly in order.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using ZalraRia.Wildblood.Transfers;

namespace ZalraRia.Wildblood.Raids;

/// <summary>
/// Checkpoint records live in the supplied journal under ids built from the event root and stage,
/// while the intent delegate resolves each root to its authority decision record; every read and
/// write is checked against that record's plan and fingerprint.
/// </summary>
public sealed class RaidStakeCheckpoints
{
    readonly InventoryDecisionJournal journal;
    readonly Func<string, InventoryDecisionRecord> intent;

    public RaidStakeCheckpoints(
        InventoryDecisionJournal journal,
        Func<string, InventoryDecisionRecord> intent)
    {
        this.journal = journal ?? throw new ArgumentNullException(nameof(journal));
        this.intent = intent ?? throw new ArgumentNullException(nameof(intent));

        // Every stored checkpoint is validated against its authority intent before anything is
        // transitioned, so one conflicting record fails construction without any record having
        // been committed.
        foreach (InventoryDecisionRecord proof in journal.Snapshot()) {
            RaidStakeReceipt receipt = RaidStakeReceipt.Decode(proof.Metadata);
            InventoryDecisionRecord owner = Intent(receipt.EventRoot, out RaidStakePlan plan);
            Validate(proof, owner, plan, receipt);
        }
        // The second pass runs Latest once per distinct root, which rejects stage gaps and drives
        // any Prepared or Decided checkpoint on to Committed, completing writes interrupted by a
        // crash.
        foreach (string root in journal.Snapshot().Select(r => RaidStakeReceipt.Decode(r.Metadata).EventRoot).Distinct())
            Latest(root);
    }

    /// <summary>
    /// Resolves the authority record for root, decodes its plan and verifies the binding against
    /// the record's own fingerprint, then accepts it only if it is Decided or Committed; an unknown
    /// root throws. The plan goes back through out for the caller's receipt checks.
    /// </summary>
    InventoryDecisionRecord Intent(string root, out RaidStakePlan plan)
    {
        InventoryDecisionRecord owner = intent(root)
            ?? throw new InvalidDataException("Raid checkpoint has no authority decision.");
        plan = RaidStakePlan.Decode(owner.Metadata);
        RaidStakePlan.Verify(owner, plan.WorldUid, plan.ChestToken,
            root, plan.RequestId, owner.Fingerprint);
        if (owner.State != InventoryDecision.Decided && owner.State != InventoryDecision.Committed)
            throw new InvalidDataException("Raid checkpoint requires a decided authority intent.");
        return owner;
    }

    /// <summary>
    /// The checkpoint id is the root, a colon and the stage's numeric value, so Find can look up a
    /// given stage of a root directly.
    /// </summary>
    static string Id(string root, RaidStakeStage stage) => root + ":" + (byte)stage;
    /// <summary>
    /// The proof source extends the intent's source with ":proof:" and the stage value; Validate
    /// requires an exact match.
    /// </summary>
    static string Source(InventoryDecisionRecord intent, RaidStakeStage stage) => intent.Source + ":proof:" + (byte)stage;

    /// <summary>
    /// Checks that a checkpoint belongs to the given intent. The receipt must be bound to the plan
    /// and fingerprint, and the record's id, source, fingerprint and both images must equal what
    /// Record writes. An Aborted checkpoint counts as a conflict.
    /// </summary>
    static void Validate(InventoryDecisionRecord proof,
        InventoryDecisionRecord original, RaidStakePlan plan, RaidStakeReceipt receipt)
    {
        receipt.Verify(plan, original.Fingerprint);
        if (proof.Id != Id(plan.EventRoot, receipt.Stage)
            || proof.Source != Source(original, receipt.Stage)
            || proof.Fingerprint != original.Fingerprint
            || !proof.Before.AsSpan().SequenceEqual(original.Before)
            || !proof.After.AsSpan().SequenceEqual(original.After)
            || proof.State == InventoryDecision.Aborted)
            throw new InvalidDataException("Conflicting raid checkpoint.");
    }

    /// <summary>
    /// Moves a checkpoint forward one state at a time, Prepared to Decided to Committed. The second
    /// check reads State again after the first Transition, so a Prepared record can pass both steps
    /// in one call. Anything still not Committed afterwards throws.
    /// </summary>
    void Finish(InventoryDecisionRecord proof)
    {
        if (proof.State == InventoryDecision.Prepared)
            journal.Transition(proof, InventoryDecision.Decided);
        if (proof.State == InventoryDecision.Decided)
            journal.Transition(proof, InventoryDecision.Committed);
        if (proof.State != InventoryDecision.Committed)
            throw new InvalidDataException("Uncommitted raid checkpoint.");
    }

    /// <summary>
    /// Walks stages from Debited to Terminal in byte order and returns the highest receipt, or null
    /// when no stage exists. Once a stage is absent, any later present stage throws, so stored
    /// checkpoints must form a contiguous prefix. Each present one is validated, merged onto the
    /// previous receipt and committed.
    /// </summary>
    public RaidStakeReceipt? Latest(string root)
    {
        InventoryDecisionRecord owner = Intent(root, out RaidStakePlan plan);
        RaidStakeReceipt? latest = null;
        bool missing = false;
        for (RaidStakeStage stage = RaidStakeStage.Debited;
            stage <= RaidStakeStage.Terminal; stage = (RaidStakeStage)((byte)stage + 1)) {
            InventoryDecisionRecord? proof = journal.Find(Id(root, stage));
            if (proof is null) { missing = true; continue; }
            if (missing) throw new InvalidDataException("Raid checkpoint skips a stage.");
            RaidStakeReceipt receipt = RaidStakeReceipt.Decode(proof.Metadata);
            Validate(proof, owner, plan, receipt);
            if (receipt.Stage != stage)
                throw new InvalidDataException("Raid checkpoint stage mismatch.");
            // The first present stage becomes latest as is. Later ones go through Merge, which
            // returns the newer receipt only when its stage is exactly one higher.
            latest = latest?.Merge(receipt, plan, owner.Fingerprint) ?? receipt;
            Finish(proof);
        }
        return latest;
    }

    /// <summary>
    /// Appends the checkpoint for stage and returns its receipt. The receipt constructor requires
    /// endReason 1 to 5 and a nonnegative endedAtMs for Terminal, and both zero for every other
    /// stage.
    /// </summary>
    public RaidStakeReceipt Record(string root, RaidStakeStage stage,
        byte endReason = 0, long endedAtMs = 0)
    {
        InventoryDecisionRecord owner = Intent(root, out RaidStakePlan plan);
        RaidStakeReceipt next = new(plan.WorldUid, plan.ChestToken, root,
            plan.RequestId, owner.Fingerprint, stage, endReason, endedAtMs);
        // Calling Latest first commits any half-finished checkpoints and rejects gaps before the
        // new stage is judged.
        RaidStakeReceipt? latest = Latest(root);
        InventoryDecisionRecord? existing = journal.Find(Id(root, stage));
        if (existing is not null) {
            // A crash may land after the durable tick but before the gameplay
            // callback repeats it. Recognize only that exact redelivery.
            RaidStakeReceipt written = RaidStakeReceipt.Decode(existing.Metadata);
            // Merge with an equal stage throws unless reason and end time match, so a redelivery
            // carrying different terminal facts is rejected. For an exact repeat, the stored
            // receipt is returned and nothing new is written.
            written.Merge(next, plan, owner.Fingerprint);
            return written;
        }
        // With no prior stage, only Debited may start the chain. Otherwise Merge requires next to
        // be exactly one stage past latest: latest at stage value 1 accepts 2 and rejects 3.
        if (latest is null) {
            if (stage != RaidStakeStage.Debited)
                throw new InvalidDataException("Raid checkpoint must begin with debit.");
        } else {
            latest.Merge(next, plan, owner.Fingerprint);
        }
        // The new record copies the intent's fingerprint and images with a zero deadline, which is
        // what Validate later demands, and Finish commits it at once.
        InventoryDecisionRecord proof = journal.Prepare(Id(root, stage), Source(owner, stage),
            owner.Fingerprint, 0, owner.Before, owner.After, next.Encode());
        Finish(proof);
        return next;
    }
}

/// <summary>
/// Keeps the owner journal's copy of a raid debit in step with the authority journal; both are
/// looked up by the event root.
/// </summary>
public static class RaidStakeOwnerDecision
{
    /// <summary>
    /// Aborts a debit only when nothing could have happened yet. The owner record must still be
    /// Prepared and the authority Prepared or already Aborted, with no confirmed receipt and the
    /// live inventory still equal to the Before image. Owner and authority must also agree on
    /// metadata and images. Any other case throws.
    /// </summary>
    public static void AbortUndecided(
        InventoryDecisionJournal owner,
        InventoryDecisionJournal authority,
        long world, string chest, string root,
        byte[] current, bool receiptConfirmed)
    {
        InventoryDecisionRecord authorityRecord = authority.Find(root)
            ?? throw new InvalidDataException("Missing retained raid authority intent.");
        RaidStakePlan plan = RaidStakePlan.Decode(authorityRecord.Metadata);
        RaidStakePlan.Verify(authorityRecord, world, chest, root, plan.RequestId, authorityRecord.Fingerprint);
        InventoryDecisionRecord ownerRecord = owner.Find(root)
            ?? throw new InvalidDataException("Missing raid owner intent.");
        // The owner record is verified against the authority's fingerprint rather than its own, so
        // a copy with a different plan or images fails here.
        RaidStakePlan.Verify(ownerRecord, world, chest, root, plan.RequestId, authorityRecord.Fingerprint);
        if (ownerRecord.State != InventoryDecision.Prepared
            || (authorityRecord.State != InventoryDecision.Prepared
                && authorityRecord.State != InventoryDecision.Aborted)
            || receiptConfirmed
            || !current.SequenceEqual(ownerRecord.Before)
            || !ownerRecord.Metadata.SequenceEqual(authorityRecord.Metadata)
            || !ownerRecord.Before.SequenceEqual(authorityRecord.Before)
            || !ownerRecord.After.SequenceEqual(authorityRecord.After))
            throw new InvalidDataException("Cannot abort uncertain raid debit.");
        // The authority is aborted before the owner. If a crash lands in between, the authority is
        // Aborted and the owner still Prepared, which the checks above accept, so the call can be
        // repeated. The reverse order would leave an Aborted owner that fails the Prepared check.
        if (authorityRecord.State == InventoryDecision.Prepared)
            authority.Transition(authorityRecord, InventoryDecision.Aborted);
        owner.Transition(ownerRecord, InventoryDecision.Aborted);
    }

    /// <summary>
    /// Copies a decided authority record into the owner journal, or reuses the existing copy, and
    /// advances it to Decided. A repeated call finds the existing record and returns it unchanged
    /// once it is Decided or Committed; an Aborted or differing copy throws.
    /// </summary>
    public static InventoryDecisionRecord Accept(InventoryDecisionJournal owner,
        InventoryDecisionRecord? authority, long world, string chest)
    {
        if (authority is null)
            throw new InvalidDataException("Missing retained raid authority decision.");
        RaidStakePlan plan = RaidStakePlan.Decode(authority.Metadata);
        // The plan's own root and request serve as expected values, so this checks
        // self-consistency, the id and source binding, and the fingerprint.
        RaidStakePlan.Verify(authority, world, chest, plan.EventRoot, plan.RequestId, authority.Fingerprint);
        if (authority.State != InventoryDecision.Decided
            && authority.State != InventoryDecision.Committed)
            throw new InvalidDataException("Authority has not decided raid debit.");
        InventoryDecisionRecord? existing = owner.Find(authority.Id);
        InventoryDecisionRecord record = existing
            ?? owner.Prepare(authority.Id, authority.Source, authority.Fingerprint,
                authority.Deadline, authority.Before, authority.After, authority.Metadata);
        RaidStakePlan.Verify(record, world, chest, plan.EventRoot, plan.RequestId, authority.Fingerprint);
        if (!record.Metadata.SequenceEqual(authority.Metadata)
            || !record.Before.SequenceEqual(authority.Before)
            || !record.After.SequenceEqual(authority.After)
            || record.State == InventoryDecision.Aborted)
            throw new InvalidDataException("Owner and authority raid decisions conflict.");
        if (record.State == InventoryDecision.Prepared)
            owner.Transition(record, InventoryDecision.Decided);
        return record;
    }
}

/// <summary>
/// Immutable plan carried in authority metadata. The constructor enforces every codec bound, so any
/// instance, built directly or decoded, can be encoded again.
/// </summary>
public sealed class RaidStakePlan
{
    public const int MaxImageBytes = 2080768;
    public const int MaxMetadataBytes = 16 * 1024;
    /// <summary>
    /// (1 &lt;&lt; 30) - 1 is 1073741823, the largest accepted stake.
    /// </summary>
    public const int MaxStake = (1 << 30) - 1;

    public long WorldUid { get; }
    public string ChestToken { get; }
    public string EventRoot { get; }
    public string RequestId { get; }
    public long AskerCharacterId { get; }
    public string EventName { get; }
    public string DisplayName { get; }
    public int Stake { get; }
    public float Heat { get; }
    public byte Band { get; }
    public byte Tier { get; }
    public int CoinBudget { get; }
    public float Drops { get; }
    public long StartedAtMs { get; }
    public long DeadlineMs { get; }
    public long CountdownUntilMs { get; }
    public long SeenAtMs { get; }
    public long CooldownUntilMs { get; }
    public ushort PresencePlayers { get; }
    public byte PresenceStrongestTier { get; }
    public bool LocalNear { get; }
    public long InitialRunnerPeer { get; }
    public long InitialServerSession { get; }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the check passes with no players present, or with
    /// exactly one who is local.
    /// </summary>
    public bool Alone => PresencePlayers == 0 || PresencePlayers == 1 && LocalNear;

    /// <summary>
    /// Invariant culture keeps the world id's digits independent of locale, and Verify compares
    /// Source strings exactly.
    /// </summary>
    public string ChestKey => "raid-stake:" + WorldUid.ToString(
        System.Globalization.CultureInfo.InvariantCulture) + ":" + ChestToken;
    public string Source => ChestKey + ":" + EventRoot;
    /// <summary>
    /// Version 2 is chosen exactly when either tier exceeds RaidTiers.BeforeDeepNorth. Decode
    /// rejects any other pairing, so each plan has a single encoding and therefore a single
    /// fingerprint.
    /// </summary>
    public ushort FormatVersion => Tier > RaidTiers.BeforeDeepNorth || PresenceStrongestTier > RaidTiers.BeforeDeepNorth ? (ushort)2 : (ushort)1;

    public RaidStakePlan(
        long worldUid, string chestToken, string eventRoot, string requestId,
        long askerCharacterId, string eventName, string displayName,
        int stake, float heat, byte band, byte tier, int coinBudget, float drops,
        long startedAtMs, long deadlineMs, long countdownUntilMs, long seenAtMs,
        long cooldownUntilMs, ushort presencePlayers, byte presenceStrongestTier,
        bool localNear, long initialRunnerPeer, long initialServerSession)
    {
        StakeWire.Require(worldUid != 0 && askerCharacterId != 0, "Missing world/asker identity.");
        StakeWire.Id(chestToken); StakeWire.Id(eventRoot); StakeWire.Id(requestId);
        StakeWire.Text(eventName, 256);
        StakeWire.Text(displayName, 512);
        StakeWire.Require(stake >= 1 && stake <= MaxStake && StakeWire.Finite(heat) && heat > 0 && heat <= 32768f * 327.68f,
            "Stake/heat outside codec bounds.");
        StakeWire.Require(band <= 4 && tier <= RaidTiers.Top && coinBudget >= 0 && StakeWire.Finite(drops)
            && drops >= 0.1f && drops <= 5f, "Raid table fields outside codec bounds.");
        // The start bound is long.MaxValue minus 900000, so startedAtMs + 900000 cannot overflow.
        // The deadline must be start plus 900000 ms, the countdown start plus 20000 ms, and
        // SeenAtMs equal to start.
        StakeWire.Require(startedAtMs >= 0 && startedAtMs <= 9223372036853875807L
            && deadlineMs == startedAtMs + 900000L
            && countdownUntilMs == startedAtMs + 20000L && seenAtMs == startedAtMs
            && cooldownUntilMs >= startedAtMs, "Invalid initial raid clocks.");
        // localNear requires at least one present player, matching Alone; the runner peer and
        // server session must both be nonzero.
        StakeWire.Require(presencePlayers <= 1024 && presenceStrongestTier <= RaidTiers.Top
            && (presencePlayers != 0 || !localNear) && initialRunnerPeer != 0 && initialServerSession != 0,
            "Invalid initial presence.");
        WorldUid = worldUid; ChestToken = chestToken; EventRoot = eventRoot; RequestId = requestId;
        AskerCharacterId = askerCharacterId; EventName = eventName; DisplayName = displayName; Stake = stake; Heat = heat;
        Band = band; Tier = tier; CoinBudget = coinBudget; Drops = drops;
        StartedAtMs = startedAtMs; DeadlineMs = deadlineMs; CountdownUntilMs = countdownUntilMs;
        SeenAtMs = seenAtMs; CooldownUntilMs = cooldownUntilMs; PresencePlayers = presencePlayers;
        PresenceStrongestTier = presenceStrongestTier; LocalNear = localNear;
        InitialRunnerPeer = initialRunnerPeer; InitialServerSession = initialServerSession;
    }

    /// <summary>
    /// The layout is magic, version, world, the three ids as 16 raw bytes each, asker, both texts
    /// length-prefixed, then stake, table fields, clocks and presence in declaration order, and the
    /// two initial ids. Decode reads the same order.
    /// </summary>
    public byte[] Encode()
    {
        using var bytes = new MemoryStream();
        using (var writer = new BinaryWriter(bytes, StakeWire.Utf8, leaveOpen: true)) {
            writer.Write(0x5352574Du); // little-endian magic
            writer.Write(FormatVersion); WriteCommon(writer, ChestToken, EventRoot, RequestId, WorldUid);
            writer.Write(AskerCharacterId); StakeWire.WriteText(writer, EventName, 256); StakeWire.WriteText(writer, DisplayName, 512);
            writer.Write(Stake); writer.Write(Heat); writer.Write(Band); writer.Write(Tier); writer.Write(CoinBudget); writer.Write(Drops);
            writer.Write(StartedAtMs); writer.Write(DeadlineMs); writer.Write(CountdownUntilMs); writer.Write(SeenAtMs); writer.Write(CooldownUntilMs);
            writer.Write(PresencePlayers); writer.Write(PresenceStrongestTier); writer.Write(LocalNear ? (byte)1 : (byte)0);
            writer.Write(InitialRunnerPeer); writer.Write(InitialServerSession);
        }
        return bytes.ToArray();
    }

    /// <summary>
    /// Rejects input over 16 KiB before parsing and reads fields in Encode's order. It rebuilds the
    /// plan through the constructor, so every bound is rechecked. Trailing bytes and a version that
    /// disagrees with FormatVersion throw, and a short buffer's EndOfStreamException is rethrown as
    /// InvalidDataException.
    /// </summary>
    public static RaidStakePlan Decode(byte[] bytes)
    {
        StakeWire.Require(bytes is not null && bytes.Length <= MaxMetadataBytes, "Metadata exceeds bounds.");
        try {
            using var input = new MemoryStream(bytes!, writable: false);
            using (var reader = new BinaryReader(input, StakeWire.Utf8, leaveOpen: true)) {
                StakeWire.Require(reader.ReadUInt32() == 0x5352574Du, "Unknown raid metadata format.");
                ushort version = reader.ReadUInt16();
                StakeWire.Require(version == 1 || version == 2, "Unknown raid metadata format.");
                long world = reader.ReadInt64();
                string chest = StakeWire.ReadHex(reader, 16), root = StakeWire.ReadHex(reader, 16), request = StakeWire.ReadHex(reader, 16);
                long asker = reader.ReadInt64();
                string name = StakeWire.ReadText(reader, 256), display = StakeWire.ReadText(reader, 512);
                int stake = reader.ReadInt32(); float heat = reader.ReadSingle();
                byte band = reader.ReadByte(), tier = reader.ReadByte(); int coins = reader.ReadInt32(); float drops = reader.ReadSingle();
                long started = reader.ReadInt64(), deadline = reader.ReadInt64(), countdown = reader.ReadInt64(), seen = reader.ReadInt64(), cooldown = reader.ReadInt64();
                ushort players = reader.ReadUInt16(); byte strongest = reader.ReadByte(); byte near = reader.ReadByte();
                StakeWire.Require(near <= 1, "Invalid presence boolean.");
                // C# evaluates arguments left to right, so the two trailing ReadInt64 calls yield
                // the runner peer and then the server session, matching Encode.
                var plan = new RaidStakePlan(world, chest, root, request, asker, name, display,
                    stake, heat, band, tier, coins, drops,
                    started, deadline, countdown, seen, cooldown,
                    players, strongest, near == 1, reader.ReadInt64(), reader.ReadInt64());
                StakeWire.Require(input.Position == input.Length, "Trailing raid metadata bytes.");
                StakeWire.Require(version == plan.FormatVersion, "Noncanonical raid metadata format.");
                return plan;
            }
        } catch (EndOfStreamException exception) {
            throw new InvalidDataException("Truncated raid metadata.", exception);
        }
    }

    /// <summary>
    /// Hashes the length-prefixed sequence of encoded plan, Before and After with SHA-256 and
    /// returns 64 lowercase hex digits. The 4-byte length prefixes keep boundaries unambiguous:
    /// Before [1,2] with After [3] hashes differently from Before [1] with After [2,3].
    /// </summary>
    public string Fingerprint(byte[] before, byte[] after)
    {
        Images(before, after);
        using var preimage = new MemoryStream();
        using (var writer = new BinaryWriter(preimage, StakeWire.Utf8, leaveOpen: true)) {
            foreach (byte[] part in new[] { Encode(), before, after }) { writer.Write(part.Length); writer.Write(part); }
            // Flush pushes buffered bytes into the stream before ToArray reads it, since the
            // writer is still open here.
            writer.Flush();
            using var sha = System.Security.Cryptography.SHA256.Create();
            return StakeWire.ToHex(sha.ComputeHash(preimage.ToArray()));
        }
    }

    /// <summary>
    /// Both images must be 1 to MaxImageBytes long and must differ, so a debit that leaves the
    /// image unchanged is rejected.
    /// </summary>
    static void Images(byte[] before, byte[] after) => StakeWire.Require(before is not null && after is not null
        && before.Length is >= 1 and <= MaxImageBytes
        && after.Length is >= 1 and <= MaxImageBytes && !before.AsSpan().SequenceEqual(after), "Invalid raid debit images.");

    /// <summary>
    /// Binds a journal record to an expected world, chest, root, request and hash. The record id
    /// must equal the root and its source the plan's Source. The fingerprint recomputed from
    /// metadata and images must equal both the stored and the expected value.
    /// </summary>
    public static RaidStakePlan Verify(InventoryDecisionRecord record,
        long expectedWorld, string expectedChest, string expectedRoot, string expectedRequest, string expectedHash)
    {
        // Hex with length 32 returns 32 bytes or throws, so this requires a 64-character lowercase
        // hex hash.
        StakeWire.Require(record is not null && StakeWire.Hex(expectedHash, 32, false).Length == 32, "Missing raid journal record.");
        var plan = Decode(record!.Metadata);
        StakeWire.Require(plan.WorldUid == expectedWorld && plan.ChestToken == expectedChest
            && plan.EventRoot == expectedRoot && plan.RequestId == expectedRequest
            && record.Id == expectedRoot && record.Source == plan.Source, "Raid journal binding mismatch.");
        string actual = plan.Fingerprint(record.Before, record.After);
        StakeWire.Require(record.Fingerprint == actual && expectedHash == actual, "Raid journal fingerprint mismatch.");
        return plan;
    }

    /// <summary>
    /// World is written before the ids regardless of parameter order, matching Decode; ids go out
    /// as 16 raw bytes, not text.
    /// </summary>
    static void WriteCommon(BinaryWriter writer, string chest, string root, string request, long world)
    { writer.Write(world); writer.Write(StakeWire.Hex(chest, 16, true)); writer.Write(StakeWire.Hex(root, 16, true)); writer.Write(StakeWire.Hex(request, 16, true)); }
}

/// <summary>
/// Strict codec helpers shared by plan and receipt; failures are reported as InvalidDataException.
/// </summary>
static class StakeWire
{
    /// <summary>
    /// No BOM is emitted on encode, and invalid bytes or unpaired surrogates raise exceptions, so
    /// text either round-trips exactly or fails.
    /// </summary>
    internal static readonly System.Text.UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    internal static void Require(bool condition, string error) { if (!condition) throw new InvalidDataException(error); }
    internal static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    internal static void Id(string value) => Hex(value, 16, true);

    /// <summary>
    /// Accepts only exactly length*2 lowercase hex digits, so each id or hash has a single string
    /// form. With nonzero set, a string of only '0' digits is rejected. For length 16, the string
    /// needs 32 characters and yields 16 bytes.
    /// </summary>
    internal static byte[] Hex(string value, int length, bool nonzero)
    {
        Require(value is not null && value.Length == length * 2 && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f')
            && (!nonzero || value.Any(c => c != '0')), "Noncanonical raid identity/hash.");
        var bytes = new byte[length];
        for (int i = 0; i < length; i++) bytes[i] = Convert.ToByte(value![(i * 2)..(i * 2 + 2)], 16);
        return bytes;
    }

    /// <summary>
    /// Emits lowercase hex without separators, the same form Hex accepts, so decoded ids compare
    /// equal to the strings they were encoded from.
    /// </summary>
    internal static string ToHex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();

    internal static string ReadHex(BinaryReader reader, int length)
    {
        // ReadBytes returns fewer bytes at end of stream rather than throwing, hence the explicit
        // length check.
        byte[] bytes = reader.ReadBytes(length); Require(bytes.Length == length, "Truncated raid identity/hash."); return ToHex(bytes);
    }

    /// <summary>
    /// Text must not be blank or contain control characters or U+FEFF, and it must fit within
    /// maximum UTF-8 bytes. The encoded bytes are returned so WriteText reuses this check.
    /// </summary>
    internal static byte[] Text(string value, int maximum)
    {
        Require(!string.IsNullOrWhiteSpace(value) && !value.Any(char.IsControl)
            && value!.IndexOf('\uFEFF') < 0, "Invalid raid text.");
        try { byte[] bytes = Utf8.GetBytes(value!); Require(bytes.Length <= maximum, "Raid text exceeds byte limit."); return bytes; }
        catch (EncoderFallbackException exception) { throw new InvalidDataException("Invalid raid UTF-8 text.", exception); }
    }

    internal static void WriteText(BinaryWriter writer, string value, int maximum)
    { byte[] bytes = Text(value, maximum); writer.Write(bytes.Length); writer.Write(bytes); }

    internal static string ReadText(BinaryReader reader, int maximum)
    {
        // The length must be 1 to maximum bytes, checked before ReadBytes allocates the buffer.
        int length = reader.ReadInt32(); Require(length >= 1 && length <= maximum, "Raid text length exceeds bounds.");
        byte[] bytes = reader.ReadBytes(length); Require(bytes.Length == length, "Truncated raid text.");
        // The decoded string passes through Text again, so values read obey the same rules as
        // values written.
        try { string value = Utf8.GetString(bytes); Text(value, maximum); return value; }
        catch (DecoderFallbackException exception) { throw new InvalidDataException("Invalid raid UTF-8 bytes.", exception); }
    }
}

/// <summary>
/// Fixed-size record of which stage a raid reached, bound to a plan by world, chest, root, request
/// and plan hash.
/// </summary>
public sealed class RaidStakeReceipt
{
    /// <summary>
    /// 4 + 2 + 8 + 48 + 32 + 2 + 8 = 104 bytes: magic, version, world, three 16-byte ids, the
    /// 32-byte hash, stage and end-reason bytes, and end time.
    /// </summary>
    const int EncodedLength = 4 + sizeof(ushort) + sizeof(long) + 16 * 3 + 32 + 2 + sizeof(long);

    public long WorldUid { get; }
    public string ChestToken { get; }
    public string EventRoot { get; }
    public string RequestId { get; }
    public string PlanHash { get; }
    public RaidStakeStage Stage { get; }
    public byte EndReason { get; }
    public long EndedAtMs { get; }

    public RaidStakeReceipt(long worldUid, string chestToken, string eventRoot, string requestId,
        string planHash, RaidStakeStage stage, byte endReason = 0, long endedAtMs = 0)
    {
        StakeWire.Require(worldUid != 0, "Missing receipt world.");
        StakeWire.Id(chestToken); StakeWire.Id(eventRoot); StakeWire.Id(requestId);
        StakeWire.Hex(planHash, 32, false);
        StakeWire.Require(stage is >= RaidStakeStage.Debited and <= RaidStakeStage.Terminal, "Unknown receipt stage.");
        // Only Terminal carries end facts, a reason of 1 to 5 and a nonnegative time. Every other
        // stage must have both zero, so two receipts for the same earlier stage cannot differ in
        // them.
        StakeWire.Require(stage == RaidStakeStage.Terminal
            ? endReason is >= 1 and <= 5 && endedAtMs >= 0
            : endReason == 0 && endedAtMs == 0, "Invalid receipt terminal facts.");
        WorldUid = worldUid; ChestToken = chestToken; EventRoot = eventRoot; RequestId = requestId;
        PlanHash = planHash; Stage = stage; EndReason = endReason; EndedAtMs = endedAtMs;
    }

    public byte[] Encode()
    {
        using var bytes = new MemoryStream();
        using (var writer = new BinaryWriter(bytes, StakeWire.Utf8, leaveOpen: true)) {
            writer.Write(0x5252574Du); writer.Write((ushort)1); writer.Write(WorldUid);
            writer.Write(StakeWire.Hex(ChestToken, 16, true)); writer.Write(StakeWire.Hex(EventRoot, 16, true))
                ; writer.Write(StakeWire.Hex(RequestId, 16, true)); writer.Write(StakeWire.Hex(PlanHash, 32, false));
            writer.Write((byte)Stage); writer.Write(EndReason); writer.Write(EndedAtMs);
        }
        return bytes.ToArray();
    }

    public static RaidStakeReceipt Decode(byte[] bytes)
    {
        // Every field is fixed size, so this exact length check stands in for a trailing-bytes
        // check.
        StakeWire.Require(bytes is not null && bytes.Length == EncodedLength, "Invalid raid receipt size.");
        try {
            using var input = new MemoryStream(bytes!, writable: false);
            using (var reader = new BinaryReader(input, StakeWire.Utf8, leaveOpen: true)) {
                StakeWire.Require(reader.ReadUInt32() == 0x5252574Du && reader.ReadUInt16() == 1, "Unknown raid receipt format.");
                return new RaidStakeReceipt(reader.ReadInt64(), StakeWire.ReadHex(reader, 16), StakeWire.ReadHex(reader, 16),
                    StakeWire.ReadHex(reader, 16), StakeWire.ReadHex(reader, 32), (RaidStakeStage)reader.ReadByte(), reader.ReadByte(), reader.ReadInt64());
            }
        } catch (EndOfStreamException exception) { throw new InvalidDataException("Truncated raid receipt.", exception); }
    }

    /// <summary>
    /// The receipt must match the plan's identity and the expected hash, and a Terminal receipt may
    /// not end before the plan's start time.
    /// </summary>
    public void Verify(RaidStakePlan plan, string expectedHash)
    {
        StakeWire.Hex(expectedHash, 32, false);
        StakeWire.Require(plan is not null && WorldUid == plan!.WorldUid && ChestToken == plan.ChestToken
            && EventRoot == plan.EventRoot && RequestId == plan.RequestId && PlanHash == expectedHash, "Raid receipt binding mismatch.");
        StakeWire.Require(Stage != RaidStakeStage.Terminal || EndedAtMs >= plan!.StartedAtMs, "Receipt ends before raid started.");
    }

    /// <summary>
    /// Combines this receipt with a later update after verifying both. Equal stages must agree on
    /// end facts and return this, so repeats change nothing. Otherwise next must be exactly one
    /// stage higher, for example stage value 1 to 2, and is returned; skips and reversals throw.
    /// </summary>
    public RaidStakeReceipt Merge(RaidStakeReceipt next, RaidStakePlan plan, string expectedHash)
    {
        Verify(plan, expectedHash);
        StakeWire.Require(next is not null, "Missing receipt update."); next!.Verify(plan, expectedHash);
        if (Stage == next.Stage) {
            StakeWire.Require(EndReason == next.EndReason && EndedAtMs == next.EndedAtMs, "Conflicting terminal facts.");
            return this;
        }
        StakeWire.Require((byte)next.Stage == (byte)Stage + 1, "Receipt cannot skip or reverse a checkpoint.");
        return next;
    }
}
