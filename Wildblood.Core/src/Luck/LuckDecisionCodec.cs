/*
 * Encodes and decodes the binary packets used for luck decisions, and supplies the text, digest
 * and image checks and the hashing used by recovery checkpoints. Each packet is a version byte of
 * 1, a kind byte, then a body. Request-family kinds carry one request, grant-family kinds add
 * owner epoch, revision and base image, and the Result kind adds base hash, up to 128 decisions
 * and final image. Encoders funnel through Encode, which caps the output at MaximumPacketBytes.
 * Decoders funnel through Decode, which checks the header with PeekKind, requires the body to
 * consume the packet exactly, and reports malformed input as InvalidDataException.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace ZalraRia.Wildblood.Luck
{
    public static class LuckDecisionCodec
    {
        /// <summary>
        /// The 8 KiB cap applies both to encoded output and to the packets PeekKind accepts.
        /// </summary>
        public const int MaximumPacketBytes = 8 * 1024;
        /// <summary>
        /// Writes no byte-order mark and throws on invalid bytes, so bad UTF-8 raises
        /// DecoderFallbackException, which Decode converts.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Inspects only the two header bytes. It rejects null, packets shorter than 2 or longer
        /// than 8192 bytes, a version byte other than 1, and a kind byte not defined in
        /// LuckDecisionMessageKind. Decode calls it first, so the decode lambdas can index bytes[1]
        /// directly.
        /// </summary>
        public static LuckDecisionMessageKind PeekKind(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 2 || bytes.Length > MaximumPacketBytes || bytes[0] != 1 ||
                !Enum.IsDefined(typeof(LuckDecisionMessageKind), bytes[1]))
            {
                throw new InvalidDataException("Unsupported luck decision packet.");
            }

            return (LuckDecisionMessageKind)bytes[1];
        }

        /// <summary>
        /// One body layout serves all five request-family kinds, and the kind is checked before
        /// anything is written.
        /// </summary>
        public static byte[] EncodeRequest(LuckDecisionRequest request,
                                           LuckDecisionMessageKind kind = LuckDecisionMessageKind.Request)
        {
            RequestKind(kind);
            return Encode(kind, writer => WriteRequest(writer, request));
        }

        public static LuckDecisionRequest DecodeRequest(byte[] bytes)
        {
            return Decode(bytes, reader =>
                {
                    // The kind is checked inside the reader, so a grant or result packet passed
                    // here still fails with InvalidDataException after PeekKind has accepted its
                    // header.
                    RequestKind((LuckDecisionMessageKind)bytes[1]);
                    return ReadRequest(reader);
                });
        }

        public static byte[] EncodeGrant(LuckDecisionGrant grant,
                                         LuckDecisionMessageKind kind = LuckDecisionMessageKind.Grant)
        {
            GrantKind(kind);
            // The grant body is the request, then owner epoch, revision and base image;
            // DecodeGrant reads these in the same order.
            return Encode(kind, writer =>
                {
                    WriteRequest(writer, grant.Request);
                    WriteText(writer, grant.OwnerEpoch);
                    writer.Write(grant.Revision);
                    WriteText(writer, grant.BaseImage);
                });
        }

        public static LuckDecisionGrant DecodeGrant(byte[] bytes)
        {
            return Decode(bytes, reader =>
                {
                    GrantKind((LuckDecisionMessageKind)bytes[1]);
                    // Caps the owner epoch at 128 bytes and the base image at 4096. C# evaluates
                    // the constructor arguments left to right, which matches the write order.
                    return new LuckDecisionGrant(ReadRequest(reader), ReadText(reader, 128),
                                                 reader.ReadInt64(), ReadText(reader, 4096));
                });
        }

        public static byte[] EncodeResult(LuckDecisionResult result)
        {
            // Writes the request, owner epoch, revision, base hash, decision count, each decision
            // and the final image, in the order DecodeResult reads them back.
            return Encode(LuckDecisionMessageKind.Result, writer =>
                {
                    WriteRequest(writer, result.Request);
                    WriteText(writer, result.OwnerEpoch);
                    writer.Write(result.Revision);
                    WriteText(writer, result.BaseHash);
                    writer.Write(result.Decisions.Count);
                    foreach (string value in result.Decisions)
                    {
                        WriteText(writer, value);
                    }

                    WriteText(writer, result.FinalImage);
                });
        }

        public static LuckDecisionResult DecodeResult(byte[] bytes)
        {
            return Decode(bytes, reader =>
                {
                    if (bytes[1] != (byte)LuckDecisionMessageKind.Result)
                    {
                        throw new InvalidDataException("Expected luck result.");
                    }

                    LuckDecisionRequest request = ReadRequest(reader);
                    string owner = ReadText(reader, 128);
                    long revision = reader.ReadInt64();
                    // Caps the base hash at 64 bytes, each decision at 256 and the final image at
                    // 4096.
                    string hash = ReadText(reader, 64);
                    int count = reader.ReadInt32();
                    // The count is bounded before the array is allocated, so a value read from the
                    // packet never sizes an array above 128.
                    if (count < 0 || count > 128)
                    {
                        throw new InvalidDataException("Too many luck decisions.");
                    }

                    string[] decisions = new string[count];
                    for (int index = 0; index < count; index++)
                    {
                        decisions[index] = ReadText(reader, 256);
                    }

                    return new LuckDecisionResult(request, owner, revision, hash,
                                                  decisions, ReadText(reader, 4096));
                });
        }

        private static void RequestKind(LuckDecisionMessageKind kind)
        {
            if (kind != LuckDecisionMessageKind.Request &&
                kind != LuckDecisionMessageKind.Status &&
                kind != LuckDecisionMessageKind.Busy &&
                kind != LuckDecisionMessageKind.Refused &&
                kind != LuckDecisionMessageKind.Stale)
            {
                throw new InvalidDataException("Expected luck request envelope.");
            }
        }

        private static void GrantKind(LuckDecisionMessageKind kind)
        {
            switch (kind)
            {
                case LuckDecisionMessageKind.Grant:
                case LuckDecisionMessageKind.Acknowledge:
                case LuckDecisionMessageKind.Applied:
                case LuckDecisionMessageKind.Acknowledged:
                    return;
                default:
                    throw new InvalidDataException("Expected luck grant envelope.");
            }
        }

        /// <summary>
        /// Writes the header, runs the body writer, then checks the whole length, so an oversized
        /// packet throws after it is built instead of being truncated.
        /// </summary>
        private static byte[] Encode(LuckDecisionMessageKind kind, Action<BinaryWriter> write)
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Utf8, true))
            {
                writer.Write((byte)1);
                writer.Write((byte)kind);
                write(writer);
                writer.Flush();
                if (stream.Length > MaximumPacketBytes)
                {
                    throw new InvalidDataException("Luck decision packet exceeds bounds.");
                }

                return stream.ToArray();
            }
        }

        /// <summary>
        /// Reading starts at offset 2, past the header. Trailing bytes are rejected, so each packet
        /// holds exactly one message. EndOfStreamException from a short read and
        /// DecoderFallbackException from invalid UTF-8 both become InvalidDataException.
        /// </summary>
        private static T Decode<T>(byte[] bytes, Func<BinaryReader, T> read)
        {
            PeekKind(bytes);
            try
            {
                using (MemoryStream stream = new MemoryStream(bytes, false))
                using (BinaryReader reader = new BinaryReader(stream, Utf8, true))
                {
                    stream.Position = 2;
                    T value = read(reader);
                    if (stream.Position != stream.Length)
                    {
                        throw new InvalidDataException("Luck decision packet has trailing data.");
                    }

                    return value;
                }
            }
            catch (EndOfStreamException exception)
            {
                throw new InvalidDataException("Truncated luck decision packet.", exception);
            }
            catch (DecoderFallbackException exception)
            {
                throw new InvalidDataException("Malformed luck decision text.", exception);
            }
        }

        /// <summary>
        /// Nothing in the stream labels the fields, so this order must match ReadRequest's argument
        /// order exactly.
        /// </summary>
        private static void WriteRequest(BinaryWriter writer, LuckDecisionRequest request)
        {
            WriteText(writer, request.Id);
            writer.Write(request.World);
            WriteText(writer, request.RequesterEpoch);
            WriteText(writer, request.Source);
            writer.Write(request.SourceOwner);
            WriteText(writer, request.Attacker);
            writer.Write(request.Player);
            WriteText(writer, request.Recipient);
            writer.Write(request.RecipientOwner);
            writer.Write(request.Level);
            WriteText(writer, request.Fingerprint);
            WriteText(writer, request.ExpectedOwnerEpoch);
            writer.Write(request.ExpectedRevision);
        }

        private static LuckDecisionRequest ReadRequest(BinaryReader reader)
        {
            // Text fields are capped at 128 bytes, except the eleventh, read into Fingerprint,
            // which is capped at 64.
            return new LuckDecisionRequest(ReadText(reader, 128), reader.ReadInt64(),
                                           ReadText(reader, 128), ReadText(reader, 128),
                                           reader.ReadInt64(), ReadText(reader, 128),
                                           reader.ReadInt64(), ReadText(reader, 128),
                                           reader.ReadInt64(), reader.ReadInt32(),
                                           ReadText(reader, 64), ReadText(reader, 128),
                                           reader.ReadInt64());
        }

        private static void WriteText(BinaryWriter writer, string text)
        {
            // Writes a 4-byte little-endian byte count followed by the UTF-8 bytes. The count is
            // in bytes, not characters, so "é" is written with length 2. A null string makes
            // GetBytes throw ArgumentNullException.
            byte[] bytes = Utf8.GetBytes(text);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        private static string ReadText(BinaryReader reader, int maximum)
        {
            int length = reader.ReadInt32();
            // The declared length is checked against the field cap and against the bytes actually
            // left, so an overlong length fails as InvalidDataException instead of ReadBytes
            // returning short. A length of 0 yields the empty string.
            if (length < 0 || length > maximum || length > reader.BaseStream.Length - reader.BaseStream.Position)
            {
                throw new InvalidDataException("Luck text exceeds bounds.");
            }

            return Utf8.GetString(reader.ReadBytes(length));
        }

        /// <summary>
        /// Rejects null, empty or all-whitespace values, values containing NUL, CR or LF, and
        /// values whose UTF-8 form exceeds maximum bytes.
        /// </summary>
        internal static void Text(string value, int maximum)
        {
            if (string.IsNullOrWhiteSpace(value) ||
                value.IndexOfAny(new[] { '\0', '\r', '\n' }) >= 0 ||
                Utf8.GetByteCount(value) > maximum)
            {
                throw new InvalidDataException("Invalid luck decision text.");
            }
        }
        /// <summary>
        /// Accepts exactly 64 hex characters in either case. The unsigned subtraction turns
        /// anything below the range into a large value: '@' | 32 is '`', one below 'a', which wraps
        /// and fails, while 'F' | 32 becomes 'f' and passes.
        /// </summary>
        internal static void Digest(string value)
        {
            if (value == null || value.Length != 64 || value.Any(c =>
                    !((uint)(c - '0') <= 9u || (uint)((c | 32) - 'a') <= 5u)))
            {
                throw new InvalidDataException("Invalid luck decision digest.");
            }
        }

        /// <summary>
        /// Throws on null, on more than 4096 UTF-8 bytes, or when LuckCodec.CanPreserveFormat
        /// rejects the value; 4096 is also the image cap on every decode path.
        /// </summary>
        internal static void Image(string value)
        {
            if (value == null || Utf8.GetByteCount(value) > 4096 ||
                !LuckCodec.CanPreserveFormat(value))
            {
                throw new InvalidDataException("Invalid luck counter image.");
            }
        }

        /// <summary>
        /// BitConverter.ToString emits uppercase hex pairs joined by dashes; removing the dashes
        /// leaves 64 uppercase characters, which pass Digest.
        /// </summary>
        internal static string Hash(byte[] bytes)
        {
            using (System.Security.Cryptography.SHA256 sha =
                       System.Security.Cryptography.SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
            }
        }
    }
}
