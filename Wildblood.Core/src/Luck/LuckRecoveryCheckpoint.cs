/*
 * Builds, serializes and validates a recovery checkpoint for one world and player. It holds a head
 * revision and counter image, the grant and result packets of a finished luck decision, and a
 * contiguous run of earlier revision anchors ending just below the head. Every instance passes
 * through the private constructor, which cross-checks the receipts against each other and against
 * the anchors, so Create and Decode return only consistent checkpoints. Create trims the oldest
 * anchors until the encoding fits MaximumBytes, and EncodeCore and Decode share one little-endian
 * layout that starts with a magic number and a version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZalraRia.Wildblood.Luck
{
    public sealed class LuckCounterAnchor
    {
        public long Revision { get; }
        public string Image { get; }

        public LuckCounterAnchor(long revision, string image)
        {
            // The revision must lie from 0 to long.MaxValue - 1, and the image must pass
            // LuckDecisionCodec.Image.
            if (revision < 0 || revision == long.MaxValue)
            {
                throw new InvalidDataException("Invalid counter anchor revision.");
            }

            LuckDecisionCodec.Image(image);
            Revision = revision;
            Image = image;
        }
    }

    public sealed class LuckRecoveryCheckpoint
    {
        /// <summary>
        /// Written first with Version and checked first on decode.
        /// </summary>
        private const int Magic = 0x574C4350;
        private const int Version = 1;
        /// <summary>
        /// Caps an encoded checkpoint at 1 MiB.
        /// </summary>
        public const int MaximumBytes = 1024 * 1024;
        public const int MaximumAnchors = 256;
        /// <summary>
        /// Written into every encoding and required on decode; Reason always returns it.
        /// </summary>
        public const string RecoveryReason = "RecipientRecovered";
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        private readonly byte[] grantBytes;
        private readonly byte[] resultBytes;
        public long World { get; }
        public long Player { get; }
        public long HeadRevision { get; }
        public string HeadImage { get; }
        public string RecoveryOwnerEpoch { get; }
        public string Reason { get { return RecoveryReason; } }
        /// <summary>
        /// Both getters return copies, so callers cannot alter the stored receipt bytes that
        /// encodings and digests are built from.
        /// </summary>
        public byte[] GrantBytes { get { return (byte[])grantBytes.Clone(); } }
        public byte[] ResultBytes { get { return (byte[])resultBytes.Clone(); } }
        public IReadOnlyList<LuckCounterAnchor> Anchors { get; }

        private LuckRecoveryCheckpoint(long world, long player, long headRevision, string headImage,
                                       string recoveryOwnerEpoch, byte[] grant, byte[] result,
                                       IReadOnlyList<LuckCounterAnchor> anchors)
        {
            // World and player must be non-zero, and the head revision must lie from 1 to
            // long.MaxValue - 1.
            if (world == 0 || player == 0 || headRevision <= 0 || headRevision == long.MaxValue)
            {
                throw new InvalidDataException("Invalid checkpoint identity or revision.");
            }

            LuckDecisionCodec.Image(headImage);
            LuckDecisionCodec.Text(recoveryOwnerEpoch, 128);
            if (grant == null || result == null || grant.Length > LuckDecisionCodec.MaximumPacketBytes ||
                result.Length > LuckDecisionCodec.MaximumPacketBytes)
            {
                throw new InvalidDataException("Invalid checkpoint receipt envelopes.");
            }

            LuckDecisionGrant decodedGrant = LuckDecisionCodec.DecodeGrant(grant);
            LuckDecisionResult decodedResult = LuckDecisionCodec.DecodeResult(result);
            // Re-encoding must reproduce the stored bytes exactly. This ties the grant to the
            // Grant kind byte, EncodeGrant's default, and rules out any other encoding of the same
            // values. The two receipts must also agree on world, player, owner epoch, revision,
            // base hash and the full request, and the decision must sit below the head.
            if (!grant.SequenceEqual(LuckDecisionCodec.EncodeGrant(decodedGrant)) ||
                !result.SequenceEqual(LuckDecisionCodec.EncodeResult(decodedResult)) ||
                decodedGrant.Request.World != world || decodedGrant.Request.Player != player ||
                decodedResult.OwnerEpoch != decodedGrant.OwnerEpoch ||
                decodedResult.Revision != decodedGrant.Revision ||
                decodedResult.BaseHash != decodedGrant.BaseHash ||
                !LuckDecisionCodec.EncodeRequest(decodedGrant.Request)
                    .SequenceEqual(LuckDecisionCodec.EncodeRequest(decodedResult.Request)) ||
                decodedResult.Revision >= headRevision)
            {
                throw new InvalidDataException("Checkpoint receipt does not match its store or original grant.");
            }

            if (anchors == null || anchors.Count < 1 || anchors.Count > MaximumAnchors)
            {
                throw new InvalidDataException("Invalid checkpoint anchor count.");
            }

            // Anchors must rise by exactly one with no gaps and stay below the head. An anchor at
            // the grant revision must hold the grant's base image, and one at the next revision
            // must hold the result's final image. With grant revision 7, head 10 and anchors 5 to
            // 9, anchor 7 must equal the base image and anchor 8 the final image.
            long previous = -1;
            foreach (LuckCounterAnchor anchor in anchors)
            {
                if (anchor == null || anchor.Revision >= headRevision ||
                    (previous >= 0 && anchor.Revision != previous + 1))
                {
                    throw new InvalidDataException("Checkpoint anchors are not a contiguous trailing sequence.");
                }
                if ((anchor.Revision == decodedGrant.Revision && anchor.Image != decodedGrant.BaseImage) ||
                    (anchor.Revision == decodedGrant.Revision + 1 && anchor.Image != decodedResult.FinalImage))
                {
                    throw new InvalidDataException("Checkpoint anchor conflicts with its receipt edge.");
                }

                previous = anchor.Revision;
            }

            // The last anchor must be head - 1. When the head is the revision right after the
            // decision, the head image must also equal the final image.
            if (previous != headRevision - 1 ||
                (headRevision == decodedResult.Revision + 1 && headImage != decodedResult.FinalImage))
            {
                throw new InvalidDataException("Checkpoint head does not match the trailing proof.");
            }

            World = world;
            Player = player;
            HeadRevision = headRevision;
            HeadImage = headImage;
            RecoveryOwnerEpoch = recoveryOwnerEpoch;
            // The receipts and anchors are copied, so later changes to the caller's arrays or list
            // do not affect this instance.
            grantBytes = (byte[])grant.Clone();
            resultBytes = (byte[])result.Clone();
            Anchors = Array.AsReadOnly(anchors.ToArray());
        }

        /// <summary>
        /// Keeps the newest maximumAnchors entries of a contiguous provenAnchors sequence, dropping
        /// from the front as it reads. With the default 128, anchors at revisions 0 to 199 keep 72
        /// to 199. An empty sequence reaches the constructor and fails its count check.
        /// </summary>
        public static LuckRecoveryCheckpoint Create(long world, long player, long headRevision,
                                                    string headImage, string recoveryOwnerEpoch,
                                                    byte[] grantBytes, byte[] resultBytes,
                                                    IEnumerable<LuckCounterAnchor> provenAnchors,
                                                    int maximumAnchors = 128)
        {
            if (maximumAnchors < 1 || maximumAnchors > MaximumAnchors || provenAnchors == null)
            {
                throw new InvalidDataException("Invalid checkpoint proof capacity.");
            }

            List<LuckCounterAnchor> selected = new List<LuckCounterAnchor>();
            long expected = -1;
            foreach (LuckCounterAnchor anchor in provenAnchors)
            {
                if (anchor == null || anchor.Revision >= headRevision ||
                    (expected >= 0 && anchor.Revision != expected + 1))
                {
                    throw new InvalidDataException("Provided counter proof has a revision gap or conflict.");
                }

                expected = anchor.Revision;
                selected.Add(anchor);
                if (selected.Count > maximumAnchors)
                {
                    selected.RemoveAt(0);
                }
            }

            // Each retry builds a fresh checkpoint and, when its encoding exceeds MaximumBytes,
            // sheds the oldest anchor. Trimming from the front keeps the run contiguous and its
            // last revision unchanged. The method throws once a single anchor remains and the
            // encoding still does not fit.
            while (true)
            {
                LuckRecoveryCheckpoint checkpoint = new LuckRecoveryCheckpoint(world, player, headRevision,
                    headImage, recoveryOwnerEpoch, grantBytes, resultBytes, selected);
                if (checkpoint.EncodeCore().Length <= MaximumBytes)
                {
                    return checkpoint;
                }

                if (selected.Count == 1)
                {
                    throw new InvalidDataException("Checkpoint exceeds storage bounds.");
                }

                selected.RemoveAt(0);
            }
        }

        /// <summary>
        /// Re-applies the size cap on output; EncodeCore is separate so Create can measure a
        /// candidate without throwing.
        /// </summary>
        public byte[] Encode()
        {
            byte[] result = EncodeCore();
            if (result.Length > MaximumBytes)
            {
                throw new InvalidDataException("Checkpoint exceeds storage bounds.");
            }

            return result;
        }

        /// <summary>
        /// The layout is magic, version, reason, world, player, head revision, head image, owner
        /// epoch, grant, result, anchor count, then each anchor's revision and image. Variable
        /// fields carry an int32 length prefix.
        /// </summary>
        private byte[] EncodeCore()
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Utf8, true))
            {
                writer.Write(Magic);
                writer.Write(Version);
                Write(writer, Utf8.GetBytes(RecoveryReason));
                writer.Write(World);
                writer.Write(Player);
                writer.Write(HeadRevision);
                Write(writer, Utf8.GetBytes(HeadImage));
                Write(writer, Utf8.GetBytes(RecoveryOwnerEpoch));
                Write(writer, grantBytes);
                Write(writer, resultBytes);
                writer.Write(Anchors.Count);
                foreach (LuckCounterAnchor anchor in Anchors)
                {
                    writer.Write(anchor.Revision);
                    Write(writer, Utf8.GetBytes(anchor.Image));
                }

                writer.Flush();
                return stream.ToArray();
            }
        }

        public static LuckRecoveryCheckpoint Decode(byte[] bytes)
        {
            // Reads the layout EncodeCore writes, with per-field caps: reason 128 bytes, images
            // 4096, owner epoch 128, each receipt 8192, and 1 to 256 anchors. Each anchor is
            // validated as it is built, trailing bytes are rejected, and the closing constructor
            // call applies every cross-check, so a decoded checkpoint meets the same rules as a
            // created one.
            if (bytes == null || bytes.Length > MaximumBytes)
            {
                throw new InvalidDataException("Invalid checkpoint payload size.");
            }

            try
            {
                using (MemoryStream stream = new MemoryStream(bytes, false))
                using (BinaryReader reader = new BinaryReader(stream, Utf8, true))
                {
                    if (reader.ReadInt32() != Magic || reader.ReadInt32() != Version ||
                        Utf8.GetString(Read(reader, 128)) != RecoveryReason)
                    {
                        throw new InvalidDataException("Unsupported checkpoint version or terminal reason.");
                    }

                    long world = reader.ReadInt64();
                    long player = reader.ReadInt64();
                    long headRevision = reader.ReadInt64();
                    string headImage = Utf8.GetString(Read(reader, 4096));
                    string recoveryOwner = Utf8.GetString(Read(reader, 128));
                    byte[] grant = Read(reader, LuckDecisionCodec.MaximumPacketBytes);
                    byte[] result = Read(reader, LuckDecisionCodec.MaximumPacketBytes);
                    int count = reader.ReadInt32();
                    if (count < 1 || count > MaximumAnchors)
                    {
                        throw new InvalidDataException("Invalid checkpoint anchor count.");
                    }

                    LuckCounterAnchor[] anchors = new LuckCounterAnchor[count];
                    for (int index = 0; index < count; index++)
                    {
                        anchors[index] = new LuckCounterAnchor(reader.ReadInt64(),
                                                              Utf8.GetString(Read(reader, 4096)));
                    }

                    if (stream.Position != stream.Length)
                    {
                        throw new InvalidDataException("Checkpoint has trailing bytes.");
                    }

                    return new LuckRecoveryCheckpoint(world, player, headRevision, headImage,
                                                      recoveryOwner, grant, result, anchors);
                }
            }
            catch (EndOfStreamException exception)
            {
                throw new InvalidDataException("Truncated checkpoint payload.", exception);
            }
            catch (DecoderFallbackException exception)
            {
                throw new InvalidDataException("Malformed checkpoint text.", exception);
            }
        }

        private static void Write(BinaryWriter writer, byte[] value)
        {
            // Writes an int32 length followed by the raw bytes; text and receipt fields use this
            // same framing.
            writer.Write(value.Length);
            writer.Write(value);
        }

        private static byte[] Read(BinaryReader reader, int maximum)
        {
            int length = reader.ReadInt32();
            // The declared length is bounded by the field cap and by the bytes remaining, so
            // ReadBytes never returns fewer bytes than declared.
            if (length < 0 || length > maximum || length > reader.BaseStream.Length - reader.BaseStream.Position)
            {
                throw new InvalidDataException("Checkpoint field exceeds bounds.");
            }

            return reader.ReadBytes(length);
        }
    }
}
