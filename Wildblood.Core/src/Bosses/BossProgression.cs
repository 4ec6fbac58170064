/*
 * Keeps two kinds of boss state. BossCreditProofs is a time-limited memory of who owned a credit
 * source and which relayed credit keys may come back once. BossProgression holds up to ten unique
 * encounter tokens in the order they were completed, stored as "1|" followed by a comma list.
 * Decode rebuilds the list and rejects any text that does not re-encode exactly.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZalraRia.Wildblood.Bosses;

/// <summary>
/// Equality and hashing use both User and Id, and ToString gives "user:id" for use in credit keys.
/// </summary>
public readonly struct NativeRef : IEquatable<NativeRef>
{
    public NativeRef(long user, uint id) { User = user; Id = id; }
    public long User { get; }
    public uint Id { get; }
    public bool Equals(NativeRef other) => User == other.User && Id == other.Id;
    public override bool Equals(object obj) => obj is NativeRef other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(User, Id);
    public override string ToString()
        => User.ToString(CultureInfo.InvariantCulture) + ":" + Id.ToString(CultureInfo.InvariantCulture);
}

/// <summary>
/// Every public method prunes entries older than grace first, measured in the units of the now
/// values passed in.
/// </summary>
public sealed class BossCreditProofs
{
    public const int MaxHops = 2;
    private readonly double grace;
    private readonly int capacity;
    /// <summary>
    /// Keyed by source, so a newer Observe replaces the older proof.
    /// </summary>
    private readonly Dictionary<NativeRef, (long Owner, NativeRef Boss, double Observed)> proofs = new();
    /// <summary>
    /// Kept in insertion order. Duplicate keys are allowed, and each one needs its own
    /// ConsumeBounce.
    /// </summary>
    private readonly List<(string Key, long Peer, double Observed)> relays = new();

    public BossCreditProofs(double grace = 10, int capacity = 512)
    {
        if (grace <= 0 || double.IsNaN(grace) || double.IsInfinity(grace)) throw new ArgumentOutOfRangeException(nameof(grace));
        if (capacity is < 1 or > 65536) throw new ArgumentOutOfRangeException(nameof(capacity));
        this.grace = grace;
        this.capacity = capacity;
    }

    public int Count => proofs.Count;
    /// <summary>
    /// Only hop counts 0 and 1 may bounce.
    /// </summary>
    public static bool MayBounce(int hops) => hops is >= 0 and < MaxHops;

    /// <summary>
    /// The amount is written as its bit pattern, so 0f and -0f give different keys and no culture
    /// formatting applies.
    /// </summary>
    public static string Key(NativeRef source, long sourceOwner, NativeRef boss, long playerId,
        float amount, long sequence)
        => string.Join("|", source.ToString(), sourceOwner.ToString(CultureInfo.InvariantCulture),
            boss.ToString(), playerId.ToString(CultureInfo.InvariantCulture),
            BitConverter.SingleToInt32Bits(amount).ToString(CultureInfo.InvariantCulture),
            sequence.ToString(CultureInfo.InvariantCulture));

    public void Observe(NativeRef source, long owner, NativeRef boss, double now)
    {
        Prune(now);
        proofs[source] = (owner, boss, now);
        // Evicts the proof with the oldest Observed time until the count is back at capacity.
        while (proofs.Count > capacity)
            proofs.Remove(proofs.OrderBy(p => p.Value.Observed).First().Key);
    }

    public bool ProvenLate(NativeRef source, long sender, NativeRef boss, double now)
    {
        Prune(now);
        // A zero sender never proves anything, and both the owner and the boss must match the
        // stored proof.
        return sender != 0 && proofs.TryGetValue(source, out var proof)
            && proof.Owner == sender && proof.Boss.Equals(boss);
    }

    public void Relayed(string key, long peer, double now)
    {
        Prune(now);
        // When full, the earliest-added relay is dropped to make room.
        if (relays.Count >= capacity) relays.RemoveAt(0);
        relays.Add((key, peer, now));
    }

    public bool ConsumeBounce(string key, long peer, double now)
    {
        Prune(now);
        // Removes only the first match, so one relay allows one bounce.
        int index = relays.FindIndex(r => r.Peer == peer && r.Key == key);
        if (index < 0) return false;
        relays.RemoveAt(index);
        return true;
    }

    private void Prune(double now)
    {
        // An entry exactly grace old survives. With grace 10, an entry observed at 5 is kept at
        // now 15 and dropped at 15.1. ToList copies the keys first because the dictionary cannot
        // change while it is being enumerated.
        foreach (NativeRef forgotten in proofs.Where(p => now - p.Value.Observed > grace).Select(p => p.Key).ToList())
            proofs.Remove(forgotten);
        relays.RemoveAll(r => now - r.Observed > grace);
    }
}
public sealed class BossProgression
{
    public const int Maximum = 10;
    private readonly List<string> receipts;
    private BossProgression(List<string> receipts) { this.receipts = receipts; }

    public int Count => receipts.Count;
    public bool Contains(string token) => receipts.Contains(token);

    /// <summary>
    /// Adds 0.5 per receipt, so 3 receipts give 2.5 and the cap of 10 gives 6.
    /// </summary>
    public float StarBoost(bool enabled) => enabled ? 1f + Count * 0.5f : 1f;

    public static string HintKey(int count, bool enabled)
    {
        if (count is < 0 or > Maximum) throw new ArgumentOutOfRangeException(nameof(count));
        // The empty string means no hint. Otherwise the key depends on whether count is 1, between
        // 2 and 9, or at the cap.
        if (!enabled || count == 0) return "";
        return count == Maximum ? "boss_defeated_cap" : (count == 1 ? "boss_defeated_once" : "boss_defeated_times");
    }

    // Versioned and duplicate-rejecting so accidental contract drift or replay
    // cannot become a second boss. Receipts are inserted in observed order.
    public string Encode() => "1|" + string.Join(",", receipts);
    /// <summary>
    /// The GUID must be non-empty and round-trip through "N" format, so only 32 lower-case hex
    /// digits pass.
    /// </summary>
    public static bool ValidToken(string token)
        => Guid.TryParseExact(token, "N", out Guid value) && value != Guid.Empty && value.ToString("N") == token;

    public bool Complete(string token)
    {
        if (!ValidToken(token)) throw new ArgumentException("Invalid boss encounter token.");
        // Returns false at the cap or for a token already held, and an invalid token throws
        // instead.
        if (Count == Maximum || receipts.Contains(token)) return false;
        receipts.Add(token);
        return true;
    }

    public static BossProgression Decode(string text)
    {
        // Null or empty text gives a new, empty progression.
        if (string.IsNullOrEmpty(text)) return new BossProgression(new List<string>());
        // 331 is the longest valid text: the 2-char header, 10 tokens of 32 chars and 9 commas.
        if (!text.StartsWith("1|", StringComparison.Ordinal) || text.Length > 2 + 32 * Maximum + Maximum - 1)
            throw new FormatException("Invalid boss progression state.");
        // RemoveEmptyEntries drops empty pieces, but the round-trip check below rejects them.
        // "1|a,,b" re-encodes as "1|a,b" and so fails, while "1|" alone decodes to an empty list.
        var parsed = text.Substring(2).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        if (parsed.Count > Maximum || parsed.Any(token => !ValidToken(token))
            || parsed.Distinct(StringComparer.Ordinal).Count() != parsed.Count || "1|" + string.Join(",", parsed) != text)
            throw new FormatException("Invalid boss progression receipts.");
        return new BossProgression(parsed);
    }
}
