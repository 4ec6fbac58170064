/*
 * Immutable messages for a fenced luck decision, each of which validates itself. A request names
 * who asks and the owner epoch and revision it expects. A grant answers with the owner's base
 * image, a result carries decision rows and a final image, and a reply wraps a state with an
 * optional grant or result. Each constructor throws InvalidDataException when a bound fails, and
 * the expected epoch and revision must match again at each step from request to grant to result.
 * LuckRetainedOperation rebuilds a stored grant and result from decision records and derives a
 * recovery state from their states.
 */
using ZalraRia.Wildblood.Transfers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ZalraRia.Wildblood.Luck
{
    public sealed class LuckDecisionRequest
    {
        public string Id { get; }
        public long World { get; }
        public string RequesterEpoch { get; }
        public string Source { get; }
        public long SourceOwner { get; }
        public string Attacker { get; }
        public long Player { get; }
        public string Recipient { get; }
        public long RecipientOwner { get; }
        public int Level { get; }
        public string Fingerprint { get; }
        public string ExpectedOwnerEpoch { get; }
        public long ExpectedRevision { get; }
        public LuckDecisionRequest(string id, long world, string requesterEpoch, string source, long sourceOwner,
            string attacker, long player, string recipient, long recipientOwner, int level,
            string fingerprint, string expectedOwnerEpoch, long expectedRevision)
        {
            // The epoch is checked before the id because the id is rebuilt from it below.
            LuckDecisionCodec.Text(expectedOwnerEpoch, 128);
            string[] idFields = (id ?? "").Split('.');
            // The id must equal what CreateId produces for this epoch and revision, using the id's
            // own first field as nonce, so an id cannot be paired with another fence. The revision
            // must lie in 0 to long.MaxValue minus one, every owner and player id must be
            // non-zero, and the level must be 1 to 9.
            if (expectedRevision < 0 || expectedRevision == long.MaxValue || idFields.Length != 3
                || !Guid.TryParseExact(idFields[0], "N", out _)
                || id != CreateId(expectedOwnerEpoch, expectedRevision, idFields[0])
                || world == 0 || sourceOwner == 0 || player == 0 || recipientOwner == 0
                || level < 1 || level > 9)
            {
                throw new InvalidDataException("Invalid luck decision identity.");
            }
            LuckDecisionCodec.Text(requesterEpoch, 128);
            LuckDecisionCodec.Text(source, 128); LuckDecisionCodec.Text(attacker, 128); LuckDecisionCodec.Text(recipient, 128);
            LuckDecisionCodec.Digest(fingerprint);
            Id = id; World = world; RequesterEpoch = requesterEpoch; Source = source; SourceOwner = sourceOwner;
            Attacker = attacker; Player = player; Recipient = recipient; RecipientOwner = recipientOwner;
            Level = level; Fingerprint = fingerprint;
            ExpectedOwnerEpoch = expectedOwnerEpoch; ExpectedRevision = expectedRevision;
        }
        public static string CreateId(string ownerEpoch, long revision)
        {
            return CreateId(ownerEpoch, revision, Guid.NewGuid().ToString("N"));
        }
        public static string CreateId(string ownerEpoch, long revision, string nonce)
        {
            LuckDecisionCodec.Text(ownerEpoch, 128);
            // Negative revisions and long.MaxValue are refused, and the nonce must be 32 hex
            // digits in Guid "N" form.
            if (revision < 0 || revision == long.MaxValue || !Guid.TryParseExact(nonce, "N", out _))
                throw new InvalidDataException("Invalid luck operation fence.");
            // The revision is written as 16 uppercase hex digits, so revision 26 becomes
            // "000000000000001A".
            return nonce + '.' + revision.ToString("X16", CultureInfo.InvariantCulture)
                + '.' + LuckDecisionCodec.Hash(System.Text.Encoding.UTF8.GetBytes(ownerEpoch));
        }
    }

    public sealed class LuckDecisionGrant
    {
        public LuckDecisionRequest Request { get; }
        public string OwnerEpoch { get; }
        public long Revision { get; }
        public string BaseImage { get; }
        public string BaseHash { get; }
        public LuckDecisionGrant(LuckDecisionRequest request, string ownerEpoch, long revision, string baseImage)
        {
            Request = request ?? throw new ArgumentNullException("request");
            LuckDecisionCodec.Text(ownerEpoch, 128); LuckDecisionCodec.Image(baseImage);
            // This bound copy of the expectation is the grant's single fence authority.
            if (revision < 0 || revision == long.MaxValue || revision != request.ExpectedRevision || ownerEpoch != request.ExpectedOwnerEpoch)
                throw new InvalidDataException("Invalid luck decision revision or owner epoch.");
            OwnerEpoch = ownerEpoch; Revision = revision; BaseImage = baseImage;
            // The hash is taken over the UTF-8 bytes of the base image, and results carry only
            // this hash, not the image.
            BaseHash = LuckDecisionCodec.Hash(System.Text.Encoding.UTF8.GetBytes(baseImage));
        }
    }

    public sealed class LuckDecisionResult
    {
        public LuckDecisionRequest Request { get; }
        public string OwnerEpoch { get; }
        public long Revision { get; }
        public string BaseHash { get; }
        public IReadOnlyList<string> Decisions { get; }
        public string FinalImage { get; }
        public LuckDecisionResult(LuckDecisionGrant grant, IReadOnlyList<string> decisions, string finalImage)
            : this(grant.Request, grant.OwnerEpoch, grant.Revision, grant.BaseHash, decisions, finalImage)
        {
        }
        internal LuckDecisionResult(LuckDecisionRequest request, string ownerEpoch, long revision,
            string baseHash, IReadOnlyList<string> decisions, string finalImage)
        {
            Request = request ?? throw new ArgumentNullException("request");
            LuckDecisionCodec.Text(ownerEpoch, 128); LuckDecisionCodec.Digest(baseHash); LuckDecisionCodec.Image(finalImage);
            // The fence is checked again because the internal constructor can be called without a
            // grant; at most 128 rows are allowed.
            if (revision < 0 || revision == long.MaxValue || revision != request.ExpectedRevision || ownerEpoch != request.ExpectedOwnerEpoch
                || decisions == null || decisions.Count > 128)
                throw new InvalidDataException("Invalid luck result bounds.");
            // Rows are checked and stored from this array copy, so later changes to the caller's
            // list do not reach Decisions.
            string[] copy = decisions.ToArray();
            foreach (string row in copy)
            {
                LuckDecisionCodec.Text(row, 256);
                // Each row must be at most 256 characters and a valid LuckDelta wire string with
                // chance in (0, BadLuckThreshold].
                if (!LuckDelta.TryParse(row, out LuckDelta parsed)
                    || parsed.Consumed < 0 || parsed.NewCounter < -1
                    || !(parsed.Chance > 0 && parsed.Chance <= Loot.LootMath.BadLuckThreshold))
                    throw new InvalidDataException("Invalid luck decision row.");
            }
            OwnerEpoch = ownerEpoch; Revision = revision; BaseHash = baseHash;
            Decisions = Array.AsReadOnly(copy); FinalImage = finalImage;
        }
    }

    public sealed class LuckDecisionReply
    {
        public LuckDecisionState State { get; }
        public LuckDecisionGrant Grant { get; }
        public LuckDecisionResult Result { get; }
        /// <summary>
        /// Grant and result default to null, so a reply may carry a state alone.
        /// </summary>
        internal LuckDecisionReply(LuckDecisionState state, LuckDecisionGrant grant = null,
            LuckDecisionResult result = null)
        {
            State = state; Grant = grant; Result = result;
        }
    }

    public sealed class LuckRetainedOperation
    {
        readonly byte[] grantBytes;
        readonly byte[] resultBytes;
        public LuckDecisionGrant Grant { get; }
        public LuckDecisionResult Result { get; }
        public InventoryDecision GrantState { get; }
        public InventoryDecision? ResultState { get; }
        public LuckRecoveryState State { get; }
        public string GrantDigest { get; }
        public string ResultDigest { get; }
        /// <summary>
        /// Bytes are handed out as clones, so callers cannot change the retained bytes behind the
        /// digests.
        /// </summary>
        public byte[] GrantBytes { get { return (byte[])grantBytes.Clone(); } }
        public byte[] ResultBytes { get { return resultBytes == null ? null : (byte[])resultBytes.Clone(); } }
        internal LuckRetainedOperation(LuckDecisionGrant grant, LuckDecisionResult result,
            InventoryDecisionRecord grantRecord, InventoryDecisionRecord resultRecord, bool recoveredTerminal = false)
        {
            Grant = grant; Result = result; GrantState = grantRecord.State;
            ResultState = resultRecord == null ? (InventoryDecision?)null : resultRecord.State;
            grantBytes = grantRecord.Metadata; resultBytes = resultRecord == null ? null : resultRecord.After;
            // The grant digest covers the grant record's Metadata, and the result digest covers
            // the result record's After bytes, or is null without a result record.
            GrantDigest = LuckDecisionCodec.Hash(grantBytes);
            ResultDigest = resultBytes == null ? null : LuckDecisionCodec.Hash(resultBytes);
            // A restarted drain settles its reflection first, so the grant is decided while the
            // durable result already records the applied world.
            if (recoveredTerminal && GrantState == InventoryDecision.Decided && ResultState == InventoryDecision.Committed) State = LuckRecoveryState.RecoveredTerminal;
            else if (GrantState == InventoryDecision.Committed && ResultState == InventoryDecision.Committed) State = LuckRecoveryState.Acknowledged;
            else if (GrantState == InventoryDecision.Prepared || ResultState == InventoryDecision.Prepared) State = LuckRecoveryState.Prepared;
            else if (GrantState == InventoryDecision.Decided)
            {
                // With the grant decided, no result and no record is unresolved. A result with a
                // decided record is durable but not yet applied, and a committed record means
                // applied and awaiting a receipt. Any other mix, such as a record without a
                // result, is unsupported.
                State = result == null && resultRecord == null ? LuckRecoveryState.UnresolvedNoResult
                    : result != null && ResultState == InventoryDecision.Decided ? LuckRecoveryState.DurableResultPendingApply
                    : result != null && ResultState == InventoryDecision.Committed ? LuckRecoveryState.AppliedAwaitingReceipt
                    : LuckRecoveryState.Unsupported;
            }
            else State = LuckRecoveryState.Unsupported;
        }
    }
}
