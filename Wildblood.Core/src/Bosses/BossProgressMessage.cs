/*
 * Packs a boss-progress fact into a small versioned binary packet and reads it back, with the same
 * field rules checked by the constructor on both ends. FlightKey joins every field into one
 * string. BossProgressFlightGate uses that key to track which facts are in flight. Each started
 * flight holds a lease, and only that lease can finish it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZalraRia.Wildblood.Bosses;

public sealed class BossProgressMessage
{
    public const int MaximumBytes = 512;
    /// <summary>
    /// No byte-order mark is written, and invalid bytes throw instead of being replaced. Decode
    /// turns that exception into a FormatException.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    public bool Complete { get; }
    public bool Terminal { get; }
    public long World { get; }
    public long SourceUser { get; }
    public uint SourceId { get; }
    public string Boss { get; }
    public string Token { get; }
    /// <summary>
    /// Joins every field, with the two flags written as two digits such as "10". Identical facts
    /// therefore share a key.
    /// </summary>
    public string FlightKey => World.ToString(CultureInfo.InvariantCulture) + "/"
        + SourceUser.ToString(CultureInfo.InvariantCulture) + "/" + SourceId.ToString(CultureInfo.InvariantCulture)
        + "/" + Boss + "/" + Token + "/" + (Complete ? "1" : "0") + (Terminal ? "1" : "0");
    public BossProgressMessage(bool complete, bool terminal, long world,
        long sourceUser, uint sourceId, string boss, string token)
    {
        // World must be non-zero, and at least one of user and id must be non-zero. Boss must be 1
        // to 32 chars with no NUL, CR or LF, and the token must pass BossProgression.ValidToken.
        if (world == 0 || (sourceUser == 0 && sourceId == 0) || string.IsNullOrEmpty(boss) || boss.Length > 32
            || boss.IndexOfAny(new[] { '\0', '\r', '\n' }) >= 0 || !BossProgression.ValidToken(token))
            throw new FormatException("Invalid boss progress fact.");
        Complete = complete; Terminal = terminal; World = world; SourceUser = sourceUser;
        SourceId = sourceId; Boss = boss; Token = token;
    }
    public byte[] Encode()
    {
        using var stream = new MemoryStream();
        // leaveOpen keeps the stream alive after the writer closes, and the outer using disposes
        // it.
        using (var writer = new BinaryWriter(stream, Utf8, true))
        {
            // Layout: version byte 1, two flag bytes, world and user as 8-byte integers, id as 4
            // bytes, then boss and token. BinaryWriter writes the integers little-endian.
            writer.Write((byte)1); writer.Write((byte)(Complete ? 1 : 0)); writer.Write((byte)(Terminal ? 1 : 0));
            writer.Write(World); writer.Write(SourceUser); writer.Write(SourceId);
            Text(writer, Boss, 128); Text(writer, Token, 32);
            writer.Flush();
            byte[] result = stream.ToArray();
            // The largest possible packet is 3 + 8 + 8 + 4 + (2 + 128) + (2 + 32) = 187 bytes,
            // below MaximumBytes.
            if (result.Length > MaximumBytes) throw new FormatException("Boss progress packet too large.");
            return result;
        }
    }
    /// <summary>
    /// Each string goes out as a 2-byte byte count followed by UTF-8 bytes, and maximum counts
    /// bytes rather than chars.
    /// </summary>
    private static void Text(BinaryWriter writer, string value, int maximum)
    {
        byte[] bytes = Utf8.GetBytes(value);
        if (bytes.Length > maximum) throw new FormatException("Boss progress text too long.");
        writer.Write((ushort)bytes.Length); writer.Write(bytes);
    }
    private static string Text(BinaryReader reader, int maximum)
    {
        int length = reader.ReadUInt16();
        if (length > maximum) throw new FormatException("Boss progress text too long.");
        // ReadBytes returns fewer bytes at the end of the stream instead of throwing, hence the
        // length check.
        byte[] bytes = reader.ReadBytes(length);
        if (bytes.Length != length) throw new FormatException("Truncated boss progress text.");
        return Utf8.GetString(bytes);
    }
    /// <summary>
    /// Only 0 and 1 are accepted, so each fact has a single encoding.
    /// </summary>
    private static bool Flag(BinaryReader reader)
    {
        byte value = reader.ReadByte();
        if (value > 1) throw new FormatException("Invalid boss progress flag.");
        return value == 1;
    }
    public static BossProgressMessage Decode(byte[] bytes)
    {
        // A null array is reported as a FormatException like any other bad packet.
        if (bytes == null || bytes.Length > MaximumBytes) throw new FormatException("Boss progress packet too large.");
        try
        {
            using var stream = new MemoryStream(bytes, false);
            using var reader = new BinaryReader(stream, Utf8, true);
            if (reader.ReadByte() != 1) throw new FormatException("Unknown boss progress packet.");
            bool complete = Flag(reader); bool terminal = Flag(reader);
            long world = reader.ReadInt64();
            long user = reader.ReadInt64();
            uint id = reader.ReadUInt32();
            // C# evaluates arguments left to right, so boss is read before token, matching the
            // write order.
            var message = new BossProgressMessage(complete, terminal, world, user, id,
                Text(reader, 128), Text(reader, 32));
            // Extra bytes after the token make the packet invalid.
            if (stream.Position != stream.Length) throw new FormatException("Trailing boss progress data.");
            return message;
        }
        catch (EndOfStreamException error) { throw new FormatException("Truncated boss progress packet.", error); }
        catch (DecoderFallbackException error) { throw new FormatException("Invalid boss progress UTF8.", error); }
    }
    /// <summary>
    /// The sender must be the canonical decimal form of a non-zero long. "-5" passes, while "+5",
    /// "05" and " 5" fail the round-trip comparison.
    /// </summary>
    public static bool TryAuthenticatedOwner(string sender, out long owner)
        => long.TryParse(sender, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out owner)
        && owner != 0 && owner.ToString(CultureInfo.InvariantCulture) == sender;
}

/// <summary>
/// Start returns Existing with the current lease when the key is already held. It returns Full with
/// lease 0 once 32 keys are held, and otherwise issues a new, increasing lease.
/// </summary>
public sealed class BossProgressFlightGate
{
    public const int Capacity = 32;
    private readonly System.Collections.Generic.Dictionary<string, long> active =
        new System.Collections.Generic.Dictionary<string, long>(StringComparer.Ordinal);
    private long sequence;
    public int Count => active.Count;
    public BossProgressFlightStart Start(BossProgressMessage message, out long lease)
    {
        if (active.TryGetValue(message.FlightKey, out lease)) return BossProgressFlightStart.Existing;
        if (active.Count >= Capacity) { lease = 0; return BossProgressFlightStart.Full; }
        // The counter is not reset by Reset, so leases issued afterwards never repeat earlier
        // ones.
        lease = checked(++sequence);
        active.Add(message.FlightKey, lease);
        return BossProgressFlightStart.Started;
    }
    public bool Finish(BossProgressMessage message, long lease)
    {
        // A mismatched lease, for example one issued before a Reset, cannot remove a newer flight
        // with the same key.
        if (!active.TryGetValue(message.FlightKey, out long current) || current != lease) return false;
        active.Remove(message.FlightKey);
        return true;
    }
    public void Reset() { active.Clear(); }
}
