/*
 * Defines a theft's correlation record, its receipt, and a versioned binary encoding for both.
 * Encode checks every field, then writes a version tag followed by the fields. Decode accepts
 * bytes only if re-encoding the decoded value gives the same bytes, so each value has exactly one
 * accepted byte form. A receipt's fingerprint is the SHA-256 hex of the request's encoding, and
 * Matches uses this to tie a receipt to its request.
 */
namespace ZalraRia.Wildblood.Transfers;

using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

/// <summary>Theft correlation and receipt encodings.</summary>
public sealed class TheftRequest
{
    public string Root { get; }
    public long World { get; }
    public long Actor { get; }
    public long SourceUser { get; }
    public uint SourceId { get; }
    public long Owner { get; }
    public int Counter { get; }
    public int X { get; }
    public int Y { get; }
    public string Session { get; }
    public string Fingerprint { get; }

    public TheftRequest(
        string root, long world, long actor, long sourceUser, uint sourceId,
        long owner, int counter, int x, int y, string session, string fingerprint)
    {
        Root = root; World = world; Actor = actor; SourceUser = sourceUser;
        SourceId = sourceId; Owner = owner; Counter = counter; X = x; Y = y;
        Session = session; Fingerprint = fingerprint;
    }
}

public sealed class TheftReceipt
{
    public string Root { get; }
    public string Fingerprint { get; }
    public TheftDisposition Disposition { get; }
    public TheftReceipt(string root, string fingerprint, TheftDisposition disposition)
    {
        Root = root; Fingerprint = fingerprint; Disposition = disposition;
    }

    /// <summary>
    /// Re-encoding throws InvalidDataException for an invalid request rather than returning false.
    /// </summary>
    public bool Matches(TheftRequest request) =>
        request != null && Root == request.Root &&
        Fingerprint == TheftMetadata.Hash(TheftMetadata.Encode(request));
    /// <summary>
    /// The fingerprint covers every request field. banked selects Stored, otherwise
    /// EquippedSelection.
    /// </summary>
    public static TheftReceipt For(TheftRequest request, bool banked) =>
        new(request.Root, TheftMetadata.Hash(TheftMetadata.Encode(request)),
            banked ? TheftDisposition.Stored : TheftDisposition.EquippedSelection);
}

public static class TheftMetadata
{
    /// <summary>
    /// Upper bound in bytes on any value that Decode or Receipt will accept.
    /// </summary>
    public const int Maximum = 2048;

    /// <summary>
    /// Returns 64 lowercase hex characters, the form that Hex with length 64 accepts for
    /// fingerprints.
    /// </summary>
    public static string Hash(byte[] value)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(value)).Replace("-", "")
            .ToLowerInvariant();
    }
    /// <summary>
    /// Only lowercase digits pass, so uppercase hex, null and any wrong length all fail.
    /// </summary>
    private static bool Hex(string value, int length) =>
        value != null && value.Length == length &&
        value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));

    public static byte[] Encode(TheftRequest request)
    {
        // Ids must be nonzero and Counter positive, X and Y must lie in 0 to 255, and Session must
        // have 1 to 128 characters with no control characters.
        if (request == null || !Hex(request.Root, 32) ||
            request.World == 0 || request.Actor == 0 || request.Owner == 0 ||
            request.Counter <= 0 || request.SourceUser == 0 ||
            request.SourceId == 0 || request.X < 0 || request.Y < 0 ||
            request.X >= 256 || request.Y >= 256 ||
            string.IsNullOrEmpty(request.Session) || request.Session.Length > 128 ||
            request.Session.Any(char.IsControl) ||
            !Hex(request.Fingerprint, 64))
        {
            throw new InvalidDataException("Theft correlation invalid.");
        }
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            // Version tag, after which BinaryWriter writes each string length-prefixed in UTF-8.
            writer.Write(1);
            writer.Write(request.Root); writer.Write(request.World);
            writer.Write(request.Actor); writer.Write(request.SourceUser);
            writer.Write(request.SourceId); writer.Write(request.Owner);
            writer.Write(request.Counter); writer.Write(request.X);
            writer.Write(request.Y); writer.Write(request.Session);
            writer.Write(request.Fingerprint);
        }
        return stream.ToArray();
    }

    public static TheftRequest Decode(byte[] value)
    {
        if (value == null || value.Length > Maximum)
        {
            throw new InvalidDataException("Theft correlation bound.");
        }
        using var stream = new MemoryStream(value, false);
        using var reader = new BinaryReader(stream, Encoding.UTF8);
        // The version is checked before any field is read, and a buffer that ends early makes the
        // reader throw.
        if (reader.ReadInt32() != 1)
        {
            throw new InvalidDataException("Theft correlation version.");
        }
        var request = new TheftRequest(reader.ReadString(), reader.ReadInt64(),
            reader.ReadInt64(), reader.ReadInt64(), reader.ReadUInt32(),
            reader.ReadInt64(), reader.ReadInt32(), reader.ReadInt32(),
            reader.ReadInt32(), reader.ReadString(), reader.ReadString());
        // Re-encoding checks the fields, because Encode throws on invalid ones, and rejects any
        // byte form that differs from the canonical one.
        if (stream.Position != stream.Length ||
            !Encode(request).SequenceEqual(value))
        {
            throw new InvalidDataException("Theft correlation trailing data.");
        }
        return request;
    }

    public static byte[] Encode(TheftReceipt receipt)
    {
        // Disposition must be a defined enum value, so an arbitrary integer cast on decode is
        // rejected here.
        if (receipt == null || !Hex(receipt.Root, 32) || !Hex(receipt.Fingerprint, 64) ||
            !Enum.IsDefined(typeof(TheftDisposition), receipt.Disposition))
        {
            throw new InvalidDataException("Theft outcome invalid.");
        }
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            // Same version tag as the request encoding, followed by root, fingerprint and the
            // disposition as a 32-bit integer.
            writer.Write(1);
            writer.Write(receipt.Root);
            writer.Write(receipt.Fingerprint);
            writer.Write((int)receipt.Disposition);
        }
        return stream.ToArray();
    }

    public static TheftReceipt Receipt(byte[] value)
    {
        if (value == null || value.Length > Maximum)
        {
            throw new InvalidDataException("Theft outcome bound.");
        }
        using var stream = new MemoryStream(value, false);
        using var reader = new BinaryReader(stream, Encoding.UTF8);
        if (reader.ReadInt32() != 1)
        {
            throw new InvalidDataException("Theft outcome version.");
        }
        var receipt = new TheftReceipt(
            reader.ReadString(), reader.ReadString(), (TheftDisposition)reader.ReadInt32());
        // As in Decode, leftover bytes or a byte form that differs from the canonical one are
        // rejected.
        if (stream.Position != stream.Length || !Encode(receipt).SequenceEqual(value))
        {
            throw new InvalidDataException("Theft outcome trailing data.");
        }
        return receipt;
    }
}
