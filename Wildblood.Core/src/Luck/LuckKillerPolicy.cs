/*
 * Credits a kill to a player, encodes per-prefab luck changes for the wire, and picks the luck
 * mode from configuration switches. KillFacts describes the killer, and KillerAttribution.Resolve
 * turns it and the nearby players into a player id or null. LuckDelta is the row format carried in
 * decision results and applied to a LuckTable. LuckPolicy maps switches to a LuckMode.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Wildblood.Luck
{
    public readonly struct KillFacts
    {
        /// <summary>
        /// The constructor is private, so only the three factories build values: only player kills
        /// carry a player id, and only tame kills carry a followed player.
        /// </summary>
        KillFacts(AttackerKind kind, long player, long? follows)
        {
            Kind = kind; Player = player; Follows = follows;
        }
        public static KillFacts Environment { get { return new KillFacts(AttackerKind.Environment, 0, null); } }
        public static KillFacts ByPlayer(long playerId)
        {
            return new KillFacts(AttackerKind.Player, playerId, null);
        }
        public static KillFacts ByTame(long? follows)
        {
            return new KillFacts(AttackerKind.Tame, 0, follows);
        }
        public AttackerKind Kind { get; }
        public long Player { get; }
        public long? Follows { get; }
    }

    public readonly struct NearbyPlayer
    {
        public NearbyPlayer(long id, float distance) { Id = id; Distance = distance; }
        public long Id { get; }
        public float Distance { get; }
    }

    public static class KillerAttribution
    {
        public static long? Resolve(KillFacts kill, IEnumerable<NearbyPlayer> players, float tameCreditRange)
        {
            switch (kill.Kind)
            {
                case AttackerKind.Player:
                    return kill.Player;
                case AttackerKind.Tame:
                    // A null player list counts as empty, and players at exactly tameCreditRange
                    // still qualify.
                    var nearby = (players ?? Enumerable.Empty<NearbyPlayer>())
                        .Where(p => p.Distance <= tameCreditRange)
                        .OrderBy(p => p.Distance)
                        .ToList();
                    // Prefer the player the tame follows to crediting whoever is nearest.
                    if (kill.Follows != null && nearby.Any(p => p.Id == kill.Follows.Value)) return kill.Follows;
                    // With range 10, a tame following player 7, with player 5 at distance 2 and
                    // player 7 at 9, credits 7. At range 8, player 7 drops out and the nearest, 5,
                    // is credited. Equal distances keep input order because OrderBy is stable.
                    return nearby.Count > 0 ? nearby[0].Id : (long?)null;
                // Environment kills and any other kind credit nobody.
                default:
                    return null;
            }
        }
    }

    public readonly struct LuckDelta : IEquatable<LuckDelta>
    {
        public LuckDelta(string prefab, float chance, int consumed, int newCounter)
            : this(prefab, chance, consumed, newCounter, false)
        {
        }
        public LuckDelta(string prefab, float chance, int consumed, int newCounter, bool weighted)
        {
            Prefab = prefab ?? throw new ArgumentNullException("prefab");
            Chance = chance;
            Consumed = consumed;
            NewCounter = newCounter;
            Weighted = weighted;
        }
        public string Prefab { get; }
        public float Chance { get; }
        public int Consumed { get; }
        public int NewCounter { get; }
        public bool Weighted { get; }
        /// <summary>
        /// The wire form is prefab, chance, consumed and new counter joined by ':', with ":w1"
        /// added for weighted deltas, such as "Troll:0.5:2:-1".
        /// </summary>
        public string ToWire()
        {
            System.Globalization.CultureInfo invariant = System.Globalization.CultureInfo.InvariantCulture;
            return Prefab + ':' + Chance.ToString("R", invariant) + ':'
                + Consumed.ToString(invariant) + ':' + NewCounter.ToString(invariant)
                + (Weighted ? ":w1" : "");
        }
        public static bool TryParse(string wire, out LuckDelta delta)
        {
            delta = default(LuckDelta);
            string[] fields = (wire ?? "").Split(LuckCodec.FieldDelimiter);
            // Accepts four fields, or five when the fifth is exactly "w1"; an empty prefab is
            // refused.
            if (fields.Length != 4 && (fields.Length != 5 || fields[4] != "w1") || fields[0].Length == 0) return false;
            float chance;
            if (!float.TryParse(fields[1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out chance) || float.IsNaN(chance)) return false;
            int consumed;
            int counter;
            if (!int.TryParse(fields[2], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out consumed) || consumed < 0) return false;
            if (!int.TryParse(fields[3], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out counter) || counter < -1) return false;
            delta = new LuckDelta(fields[0], chance, consumed, counter, fields.Length == 5);
            return true;
        }
        public bool Equals(LuckDelta other)
        {
            return Prefab == other.Prefab && Chance.Equals(other.Chance)
                && Consumed == other.Consumed && NewCounter == other.NewCounter
                && Weighted == other.Weighted;
        }
        public override bool Equals(object obj)
        {
            return obj is LuckDelta && Equals((LuckDelta)obj);
        }
        public override int GetHashCode()
        {
            return (Prefab, Chance, Consumed, NewCounter, Weighted).GetHashCode();
        }
    }

    public static class LuckPolicy
    {
        public static LuckMode Mode(bool enabled, bool persist, bool attribute, bool noPseudoDrops, bool productActive)
        {
            // Switches are checked in precedence order, so disabled or noPseudoDrops gives Off
            // before persist is looked at. Attributed needs enabled, persist, attribute and
            // productActive all true and noPseudoDrops false.
            if (!enabled || noPseudoDrops) return LuckMode.Off;
            if (!persist) return LuckMode.Vanilla;
            if (!attribute || !productActive) return LuckMode.LocalPersisted;
            return LuckMode.Attributed;
        }
    }
}
