/*
 * Encodes and decodes three versioned binary messages: an ask carrying one item, a status query
 * and a status answer. Every message starts with the Int32 Version and a kind byte, written by
 * Write and checked by Read. Read also enforces a size bound, requires the body to consume every
 * byte and turns truncation into InvalidDataException. Validation uses lowercase-hex length checks
 * and a symmetric freshness window.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace ZalraRia.Wildblood.Transfers;

public static class TheftWire
{
    public const int Version = 2;
    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576 bytes, the largest item an ask may carry.
    /// </summary>
    public const int MaxItem = 1 << 20;
    public const double AskWindowSeconds = 5;
    public const double ReplyDeadlineSeconds = 10;
    const byte Ask = 4;
    const byte Status = 2;
    const byte Answer = 3;

    /// <summary>
    /// Symmetric window: with sentAt 100, any now from 95 to 105 is fresh and 105.1 is not; both
    /// times must be finite and non-negative.
    /// </summary>
    public static bool Fresh(double sentAt, double now)
    {
        return Finite(sentAt) && Finite(now) && now - sentAt <= AskWindowSeconds &&
               sentAt - now <= AskWindowSeconds;
    }

    static bool Finite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0;
    }

    public static bool IsRoot(string value) { return Hex(value, 32); }
    public static bool IsFingerprint(string value) { return Hex(value, 64); }
    /// <summary>
    /// Only lowercase hex passes, so "A" fails; roots are 32 characters and fingerprints 64.
    /// </summary>
    static bool Hex(string value, int length)
    {
        return value != null && value.Length == length &&
               value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    /// <summary>
    /// An empty or null item never matches; the hash is compared by exact string equality, so case
    /// matters.
    /// </summary>
    public static bool ItemMatches(string fingerprint, byte[] item)
    {
        return item != null && item.Length > 0 && TheftMetadata.Hash(item) == fingerprint;
    }

    // The requester's single transactional item carrier. The fingerprint
    // of `item` is recomputed by the owner and must equal `fingerprint`.
    public static byte[] EncodeAsk(string root, int counter, string fingerprint,
                                   byte[] item, double sentAt)
    {
        if (!IsRoot(root) || counter <= 0 || !IsFingerprint(fingerprint) || item == null ||
            item.Length == 0 || item.Length > MaxItem || !Finite(sentAt))
            throw new InvalidDataException("Theft ask.");
        // Layout after the header: length-prefixed root string, Int32 counter, double sentAt,
        // fingerprint string, Int32 item length, raw item bytes; the explicit length is needed
        // because raw bytes carry no prefix.
        return Write(w =>
        {
            w.Write(Ask);
            w.Write(root);
            w.Write(counter);
            w.Write(sentAt);
            w.Write(fingerprint);
            w.Write(item.Length);
            w.Write(item);
        });
    }

    public static TheftAsk DecodeAsk(byte[] bytes)
    {
        // The bound leaves 256 bytes of headroom over the largest item for the header fields; the
        // read order must match EncodeAsk field for field.
        return Read(bytes, Ask, MaxItem + 256, r =>
        {
            var root = r.ReadString();
            var counter = r.ReadInt32();
            var sentAt = r.ReadDouble();
            var fingerprint = r.ReadString();
            var length = r.ReadInt32();
            if (!IsRoot(root) || counter <= 0 || !Finite(sentAt) || !IsFingerprint(fingerprint) ||
                length <= 0 || length > MaxItem)
                throw new InvalidDataException("Theft ask.");
            var item = r.ReadBytes(length);
            // ReadBytes returns a shorter array at end of stream instead of throwing, so a short
            // item is caught here.
            if (item.Length != length) throw new InvalidDataException("Theft ask truncated.");
            return new TheftAsk(root, counter, fingerprint, item, sentAt);
        });
    }

    public static byte[] EncodeStatus(string root, string fingerprint)
    {
        // `default` of the nullable answer is null, so a status carries no answer byte.
        return Identity(Status, root, fingerprint, default);
    }
    public static byte[] EncodeAnswer(string root, string fingerprint, TheftStatusAnswer answer)
    {
        return Identity(Answer, root, fingerprint, answer);
    }

    public static TheftStatusQuery DecodeStatus(byte[] bytes)
    {
        // A status is 4 + 1 + (1 + 32) + (1 + 64) = 103 bytes and an answer adds one, so 256
        // admits both with room to spare.
        return Read(bytes, Status, 256, r => ReadIdentity(r, false));
    }

    public static TheftStatusQuery DecodeAnswer(byte[] bytes)
    {
        return Read(bytes, Answer, 256, r => ReadIdentity(r, true));
    }

    static byte[] Identity(byte kind, string root, string fingerprint,
        TheftStatusAnswer? answer)
    {
        // `&&` binds tighter than `||`, so the enum check runs only when an answer is present.
        if (!IsRoot(root) || !IsFingerprint(fingerprint) || answer.HasValue &&
            !Enum.IsDefined(typeof(TheftStatusAnswer), answer.Value))
            throw new InvalidDataException("Theft status identity.");
        return Write(w =>
        {
            w.Write(kind);
            w.Write(root);
            w.Write(fingerprint);
            if (answer.HasValue) w.Write((byte)answer.Value);
        });
    }

    static TheftStatusQuery ReadIdentity(BinaryReader r, bool answer)
    {
        var root = r.ReadString();
        var fingerprint = r.ReadString();
        // A status reads no answer byte and reports Unknown; an answer byte outside the defined
        // values is rejected below.
        var kind = answer ? (TheftStatusAnswer)r.ReadByte() : TheftStatusAnswer.Unknown;
        if (!IsRoot(root) || !IsFingerprint(fingerprint) ||
            !Enum.IsDefined(typeof(TheftStatusAnswer), kind))
            throw new InvalidDataException("Theft status identity.");
        return new TheftStatusQuery(root, fingerprint, kind);
    }

    static byte[] Write(Action<BinaryWriter> body)
    {
        using var stream = new MemoryStream();
        // leaveOpen keeps the stream usable so ToArray runs after the writer has flushed on
        // dispose.
        using (var w = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            w.Write(Version);
            body(w);
        }
        return stream.ToArray();
    }

    static T Read<T>(byte[] bytes, byte kind, int bound, Func<BinaryReader, T> body)
    {
        // The size bound is checked before any parsing.
        if (bytes == null || bytes.Length == 0 || bytes.Length > bound)
            throw new InvalidDataException("Theft message bound.");
        using var reader = new BinaryReader(new MemoryStream(bytes, false), Encoding.UTF8);
        try
        {
            if (reader.ReadInt32() != Version || reader.ReadByte() != kind)
                throw new InvalidDataException("Theft message kind.");
            var result = body(reader);
            // Trailing bytes are rejected, so only the exact encoding a writer produces decodes.
            if (reader.BaseStream.Position != bytes.Length)
                throw new InvalidDataException("Theft message trailing data.");
            return result;
        }
        catch (EndOfStreamException)
        {
            // Truncation surfaces as the same exception type as every other format error.
            throw new InvalidDataException("Theft message truncated.");
        }
    }
}
