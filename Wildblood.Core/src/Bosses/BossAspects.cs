/*
 * Models one altar summon as an immutable ledger snapshot. Start creates a Pending revision 0, and
 * each change of state returns a new snapshot with the revision raised by one, rechecked by the
 * constructor against the stage rules. Snapshots encode to a bounded binary form and decode
 * through the same checks. SummonLedgerTransition checks a previous/next pair, then passes both
 * encodings, a derived id, a source and a SHA-256 fingerprint to a DurableInventoryParticipant to
 * prepare and commit. TamedPressure and TamedPressureClock hold the range and lease checks and the
 * per-target timers that hold damage back until its scaled value is large enough to emit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ZalraRia.Wildblood.Transfers;

namespace ZalraRia.Wildblood.Bosses
{
    /// <summary>
    /// None is 0 and the other aspects follow from 1 in declared order, so inserting or reordering
    /// members changes their numeric values.
    /// </summary>
    public enum Aspect
    {
        None = 0, Reflective, Shielded, Mending, Summoner, Elementalist, Enraged, Twin,
        Phantom, Adaptive, Fixated, Stormbound, Gravitic, Colossal, Tethered, Bountiful,
        Portalbound, Nightfall, Brutal, Echoing,
    }

    /// <summary>
    /// Stages start at 1, so a zero stage byte read by Decode falls outside the constructor's range
    /// check and is rejected.
    /// </summary>
    public enum SummonStage : byte { Pending = 1, Alive, Killed, RefundDecided, RefundDelivered }
    /// <summary>
    /// Every instance, whether built by Start, Next or Decode, passes the private constructor's
    /// checks, so any snapshot held satisfies the stage, membership and refund rules.
    /// </summary>
    public sealed class SummonLedgerSnapshot
    {
        /// <summary>
        /// Encode writes ContextVersion. Decode accepts version 1, which has no trailing context,
        /// or version 2. MaximumBytes caps both output and input at 16 KiB.
        /// </summary>
        private const int Magic = 0x5342574D, DataVersion = 1, ContextVersion = 2, MaximumBytes = 16 * 1024;
        private SummonLedgerSnapshot(long worldUid, string altarId, string summonId, int revision, SummonStage stage,
            IEnumerable<string> bossIds, IEnumerable<string> killedBossIds, IEnumerable<SummonOffering> offerings,
            double absentSince, bool refundAllowed, string context = "")
        {
            // Context may be empty but not null, and is at most 2048 characters.
            RequireText(altarId); RequireText(summonId); if (context == null || context.Length > 2048) throw new InvalidDataException("Summon context exceeds bounds.");
            var bosses = bossIds.ToArray(); var killed = killedBossIds.ToArray(); var costs = offerings.ToArray();
            // Rejects a zero world, a negative revision, or an out-of-range stage. absentSince
            // must be exactly -1 or finite and at least 0, so -0.5 fails. Also rejected: over 16
            // bosses or kills, over 32 offerings, duplicate ordinal ids, a kill outside the boss
            // list, or a null offering.
            if (worldUid == 0 || revision < 0 || stage < SummonStage.Pending || stage > SummonStage.RefundDelivered ||
                !Finite(absentSince) || absentSince < -1 || absentSince < 0 && absentSince != -1 || bosses.Length > 16 || killed.Length > 16 ||
                costs.Length > 32 || bosses.Distinct(StringComparer.Ordinal).Count() != bosses.Length ||
                killed.Distinct(StringComparer.Ordinal).Count() != killed.Length || killed.Any(id => !bosses.Contains(id, StringComparer.Ordinal)) ||
                costs.Any(cost => cost == null))
                throw new InvalidDataException("Invalid summoned-boss ledger facts.");
            // Killed ids need no separate text check because each must match a boss id.
            foreach (var id in bosses) RequireText(id);
            // Pending has no members yet; every later stage needs at least one boss.
            if (stage == SummonStage.Pending ? bosses.Length != 0 || killed.Length != 0 : bosses.Length == 0) throw new InvalidDataException("Invalid summoned-boss membership.");
            // Killed means every boss is killed and refund is off. Any other stage past Pending
            // must keep a living boss: with 3 bosses, 3 kills is legal only in Killed.
            if (stage == SummonStage.Killed ? killed.Length != bosses.Length || refundAllowed : stage != SummonStage.Pending && killed.Length == bosses.Length)
                throw new InvalidDataException("Invalid summoned-boss kill state.");
            // Any kill forfeits the refund, and both refund stages require it still allowed. Only
            // Alive may hold an absence timestamp; every other stage stores -1.
            if ((killed.Length != 0 && refundAllowed) || ((stage == SummonStage.RefundDecided || stage == SummonStage.RefundDelivered) && !refundAllowed) || stage != SummonStage.Alive && absentSince != -1)
                throw new InvalidDataException("Invalid summoned-boss refund state.");
            WorldUid = worldUid; AltarId = altarId; SummonId = summonId; Revision = revision; Stage = stage;
            // Read-only wrappers over arrays this instance built, so callers cannot change the
            // validated lists.
            BossIds = Array.AsReadOnly(bosses); KilledBossIds = Array.AsReadOnly(killed); Offerings = Array.AsReadOnly(costs);
            AbsentSince = absentSince; RefundAllowed = refundAllowed; Context = context;
        }
        public long WorldUid { get; }
        public string AltarId { get; }
        public string SummonId { get; }
        /// <summary>
        /// Pending, Alive and RefundDecided keep the altar occupied; SummonLedgerTransition refuses
        /// a new revision-0 summon while the previous snapshot reports this.
        /// </summary>
        public bool BlocksSummon => Stage == SummonStage.Pending || Stage == SummonStage.Alive || Stage == SummonStage.RefundDecided;
        public int Revision { get; }
        public SummonStage Stage { get; }
        public IReadOnlyList<string> BossIds { get; }
        public IReadOnlyList<string> KilledBossIds { get; }
        public IReadOnlyList<SummonOffering> Offerings { get; }
        /// <summary>
        /// -1 means no abandonment clock is running; otherwise it is the world time at which
        /// Observe started it.
        /// </summary>
        public double AbsentSince { get; }
        public bool RefundAllowed { get; }
        public string Context { get; }
        /// <summary>
        /// For summon id s1 this gives s1:refund.
        /// </summary>
        public string RefundId => SummonId + ":refund";

        /// <summary>
        /// Null offerings throw before construction.
        /// </summary>
        public static SummonLedgerSnapshot Start(long worldUid, string altarId, string summonId,
            IEnumerable<SummonOffering> offerings, string context = "")
        {
            return new SummonLedgerSnapshot(worldUid, altarId, summonId, 0, SummonStage.Pending,
                Array.Empty<string>(), Array.Empty<string>(),
                offerings ?? throw new ArgumentNullException(nameof(offerings)), -1, true, context);
        }

        /// <summary>
        /// Raises the revision with checked arithmetic, so going past int.MaxValue throws. Bosses,
        /// kills and refund are kept unless given. absentSince defaults to -1, so any call that
        /// omits it clears a running clock.
        /// </summary>
        private SummonLedgerSnapshot Next(SummonStage stage, IEnumerable<string> bosses = null,
            IEnumerable<string> killed = null, double absentSince = -1, bool? refundAllowed = null)
        {
            return new SummonLedgerSnapshot(WorldUid, AltarId, SummonId, checked(Revision + 1), stage,
                bosses ?? BossIds, killed ?? KilledBossIds, Offerings, absentSince, refundAllowed ?? RefundAllowed, Context);
        }

        public SummonLedgerSnapshot AttachBosses(IEnumerable<string> bossIds)
        {
            // Membership is set once: only Pending can attach bosses, and the constructor then
            // requires at least one id.
            if (Stage != SummonStage.Pending) throw new InvalidOperationException("Summon membership is already frozen.");
            return Next(SummonStage.Alive, bosses: bossIds ?? throw new ArgumentNullException(nameof(bossIds)));
        }

        /// <summary>Idempotently records one current member; reports during cleanup never reopen terminal facts.</summary>
        public SummonLedgerSnapshot MarkKilled(string bossId)
        {
            if (!BossIds.Contains(bossId, StringComparer.Ordinal)) throw new InvalidDataException("Kill does not belong to this summon.");
            if (KilledBossIds.Contains(bossId, StringComparer.Ordinal)) return this;
            // Reached with a non-Alive stage only in RefundDecided or RefundDelivered, so a late
            // kill there throws instead of reopening the encounter.
            if (Stage != SummonStage.Alive) throw new InvalidOperationException("Summon already has a terminal decision.");
            var killed = KilledBossIds.Concat(new[] { bossId }).ToArray();
            // The first kill turns refund off. With 2 bosses, one kill stays Alive and the second
            // moves to Killed.
            return Next(killed.Length == BossIds.Count ? SummonStage.Killed : SummonStage.Alive, killed: killed, refundAllowed: false);
        }

        public SummonLedgerSnapshot Observe(bool enabled, bool anyPlayerNear, bool allFullHealth,
            bool allAlive, double now, double timeoutSeconds)
        {
            if (!Finite(now) || now < 0 || !Finite(timeoutSeconds) || timeoutSeconds <= 0) throw new ArgumentOutOfRangeException(nameof(now), "World clock and abandonment timeout must be finite and positive.");
            // Only Alive is watched. Any blocker clears a running clock; if no clock runs, the
            // same instance returns. Blockers are the feature being off, a nearby player, a hurt
            // or dead boss, or a forfeited refund.
            if (Stage != SummonStage.Alive) return this; if (!enabled || anyPlayerNear || !allFullHealth || !allAlive || !RefundAllowed)
                return AbsentSince < 0 ? this : Next(Stage, absentSince: -1);
            // Starts the clock at now, or restarts it when now is earlier than the stored start,
            // so a clock that ran backwards does not count as elapsed.
            if (AbsentSince < 0 || now < AbsentSince) return Next(Stage, absentSince: now);
            // With timeout 300 and a start of 100, now 350 returns this and now 400 moves to
            // RefundDecided with the clock cleared.
            return now - AbsentSince < timeoutSeconds ? this : Next(SummonStage.RefundDecided, absentSince: -1);
        }

        public SummonLedgerSnapshot DeliverRefund()
        {
            // Delivering twice returns the delivered snapshot unchanged; only RefundDecided moves
            // forward.
            if (Stage == SummonStage.RefundDelivered) return this; if (Stage != SummonStage.RefundDecided) throw new InvalidOperationException("Refund has not been decided.");
            return Next(SummonStage.RefundDelivered, absentSince: -1);
        }

        /// <summary>
        /// Fields are written in order: magic, version byte, world, altar, summon, revision, stage
        /// byte, absentSince and refund flag. Then come byte-counted boss ids, killed ids and
        /// offerings (prefab, amount), and finally context. Counts fit a byte because the
        /// constructor caps them.
        /// </summary>
        public byte[] Encode()
        {
            using (var output = new MemoryStream()) using (var writer = new BinaryWriter(output, Encoding.UTF8, true))
            {
                writer.Write(Magic); writer.Write((byte)ContextVersion); writer.Write(WorldUid); writer.Write(AltarId); writer.Write(SummonId);
                writer.Write(Revision); writer.Write((byte)Stage); writer.Write(AbsentSince); writer.Write(RefundAllowed);
                writer.Write((byte)BossIds.Count); foreach (var id in BossIds) writer.Write(id);
                writer.Write((byte)KilledBossIds.Count); foreach (var id in KilledBossIds) writer.Write(id);
                writer.Write((byte)Offerings.Count); foreach (var cost in Offerings) { writer.Write(cost.Prefab); writer.Write(cost.Amount); }
                writer.Write(Context);
                // Checked after writing, so an oversized snapshot throws instead of producing
                // bytes Decode would refuse.
                var bytes = output.ToArray(); if (bytes.Length > MaximumBytes) throw new InvalidDataException("Summon ledger snapshot exceeds bounds.");
                return bytes;
            }
        }

        public static SummonLedgerSnapshot Decode(byte[] bytes)
        {
            // Null and oversized input are rejected before parsing.
            if (bytes == null || bytes.Length > MaximumBytes) throw new InvalidDataException("Summon ledger snapshot exceeds bounds.");
            // Running out of bytes is rewrapped, so truncation surfaces as InvalidDataException
            // like the other format errors.
            try
            {
                using (var input = new MemoryStream(bytes, false)) using (var reader = new BinaryReader(input, Encoding.UTF8, true))
                {
                    if (reader.ReadInt32() != Magic) throw new InvalidDataException("Unknown summon ledger format.");
                    var formatVersion = reader.ReadByte(); if (formatVersion != DataVersion && formatVersion != ContextVersion) throw new InvalidDataException("Unknown summon ledger format.");
                    var world = reader.ReadInt64(); var altar = reader.ReadString(); var summon = reader.ReadString(); var revision = reader.ReadInt32();
                    // Stage is cast unchecked here; the constructor's range test rejects unknown
                    // values. Refund is read as a raw byte, so anything but 0 or 1 fails instead
                    // of reading as true.
                    var stage = (SummonStage)reader.ReadByte(); var absent = reader.ReadDouble(); var refund = reader.ReadByte();
                    if (refund > 1) throw new InvalidDataException("Invalid refund flag.");
                    var bosses = ReadIds(reader); var killed = ReadIds(reader);
                    // Counts are capped before arrays are allocated.
                    var amount = reader.ReadByte(); if (amount > 32) throw new InvalidDataException("Too many offering kinds.");
                    var offerings = new SummonOffering[amount]; for (var i = 0; i < offerings.Length; i++) offerings[i] = new SummonOffering(reader.ReadString(), reader.ReadInt32());
                    // Version 1 snapshots decode with an empty context.
                    var context = formatVersion == ContextVersion ? reader.ReadString() : "";
                    // Leftover bytes fail, so only an exact encoding is accepted.
                    if (input.Position != input.Length) throw new InvalidDataException("Trailing summon ledger bytes.");
                    return new SummonLedgerSnapshot(world, altar, summon, revision, stage, bosses, killed, offerings, absent, refund == 1, context);
                }
            }
            catch (EndOfStreamException exception) { throw new InvalidDataException("Truncated summon ledger snapshot.", exception); }
        }

        private static string[] ReadIds(BinaryReader reader)
        {
            // Boss and kill counts are capped at 16 before allocation.
            var count = reader.ReadByte(); if (count > 16) throw new InvalidDataException("Too many summoned bosses.");
            var ids = new string[count]; for (var i = 0; i < count; i++) ids[i] = reader.ReadString(); return ids;
        }
        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        internal static void RequireText(string value)
        {
            // Ids must be non-blank, at most 256 characters, and free of NUL, CR and LF.
            if (string.IsNullOrWhiteSpace(value) || value.Length > 256 || value.IndexOfAny(new[] { '\0', '\r', '\n' }) >= 0) throw new InvalidDataException("Invalid summoned-boss identity.");
        }
    }

    /// <summary>
    /// Checks one step of a ledger and fixes its encodings, id, source and fingerprint for Commit;
    /// previous is null for a first record.
    /// </summary>
    public sealed class SummonLedgerTransition
    {
        private readonly byte[] before, after;
        public SummonLedgerTransition(SummonLedgerSnapshot previous, SummonLedgerSnapshot next)
        {
            // A transition may not move a ledger to another world or altar.
            if (next == null) throw new ArgumentNullException(nameof(next)); if (previous != null && (previous.WorldUid != next.WorldUid || previous.AltarId != next.AltarId)) throw new InvalidDataException("Summon transition changed its altar binding.");
            // Revision 0 must be a fresh Pending summon whose predecessor, if any, is settled and
            // has another summon id. A later revision needs the same summon and context, and
            // exactly the previous revision plus one. Its offerings must match in order, prefab
            // and amount.
            if (next.Revision == 0) {
                if (next.Stage != SummonStage.Pending || (previous != null && (previous.BlocksSummon || previous.SummonId == next.SummonId))) throw new InvalidOperationException("Altar already has an unsettled summon.");
            } else if (previous == null || previous.SummonId != next.SummonId || previous.Context != next.Context ||
                next.Revision != previous.Revision + 1 || previous.Offerings.Count != next.Offerings.Count || previous.Offerings.Where((x, i) => x.Prefab != next.Offerings[i].Prefab || x.Amount != next.Offerings[i].Amount).Any())
                throw new InvalidDataException("Summon transition changed its recorded cost or history.");
            if (previous != null && next.Revision != 0)
            {
                // Allowed moves are Pending to Alive, Alive to Alive, Killed or RefundDecided, and
                // RefundDecided to RefundDelivered; nothing leaves Killed or RefundDelivered.
                var legal = previous.Stage == SummonStage.Pending && next.Stage == SummonStage.Alive || previous.Stage == SummonStage.Alive && (next.Stage == SummonStage.Alive || next.Stage == SummonStage.Killed || next.Stage == SummonStage.RefundDecided) || previous.Stage == SummonStage.RefundDecided && next.Stage == SummonStage.RefundDelivered;
                // Past Pending the boss list stays identical in order, killed ids only grow, and a
                // forfeited refund cannot return.
                if (!legal || previous.Stage != SummonStage.Pending && !previous.BossIds.SequenceEqual(next.BossIds) ||
                    previous.KilledBossIds.Any(id => !next.KilledBossIds.Contains(id)) || (!previous.RefundAllowed && next.RefundAllowed))
                    throw new InvalidDataException("Summon transition reversed its terminal facts.");
            }
            // A first record has an empty before image.
            before = previous?.Encode() ?? Array.Empty<byte>(); after = next.Encode();
            // World 42 and altar a give boss-summon:42:a. Summon s1 at revision 3 gives
            // boss-summon:s1:3. Invariant culture keeps the digits stable across locales.
            Source = "boss-summon:" + next.WorldUid.ToString(CultureInfo.InvariantCulture) + ":" + next.AltarId;
            Id = "boss-summon:" + next.SummonId + ":" + next.Revision.ToString(CultureInfo.InvariantCulture);
            using (var sha = SHA256.Create())
            {
                // The hash covers source and id, then each image with an Int32 length before it,
                // so an empty before image and the boundary between images stay unambiguous.
                var prefix = Encoding.UTF8.GetBytes(Source + "\n" + Id + "\n");
                using (var material = new MemoryStream())
                {
                    material.Write(prefix, 0, prefix.Length);
                    using (var writer = new BinaryWriter(material, Encoding.UTF8, true)) { writer.Write(before.Length); writer.Write(before); writer.Write(after.Length); writer.Write(after); }
                    // Lowercase hex of the 32-byte digest, 64 characters.
                    Fingerprint = BitConverter.ToString(sha.ComputeHash(material.ToArray())).Replace("-", "").ToLowerInvariant();
                }
            }
        }
        public string Id { get; }
        public string Source { get; }
        public string Fingerprint { get; }
        /// <summary>
        /// Both getters return copies, so callers cannot alter the bytes the fingerprint covers.
        /// </summary>
        public byte[] Before => (byte[])before.Clone();
        public byte[] After => (byte[])after.Clone();
        /// <summary>One complete commit for the current lifecycle revision, including recovery of the nonterminal Pending state.</summary>
        public InventoryDecision Commit(DurableInventoryParticipant participant)
        {
            if (participant == null) throw new ArgumentNullException(nameof(participant));
            var prepared = participant.Prepare(Id, Source, Fingerprint, Before, After, null);
            // Commit runs when Prepare reports Prepared, Decided, Committed or RecoveryRequired;
            // any other decision is returned without committing.
            return prepared == InventoryDecision.Prepared || prepared == InventoryDecision.Decided || prepared == InventoryDecision.Committed || prepared == InventoryDecision.RecoveryRequired ? participant.Commit(Id) : prepared;
        }
    }

    /// <summary>
    /// InRange uses 1024, the square of Range, and ActiveLease allows up to LeaseSeconds plus 0.1.
    /// </summary>
    public static class TamedPressure
    {
        public const float Range=32f, DamageFraction=.01f, Incoming=1.25f, Outgoing=.75f; public const int MaxTargets=4; public const double ScanSeconds=5, DamageSeconds=1, LeaseSeconds=5.5;
        public static bool Eligible(bool valid,bool alive,bool player,bool tamed,bool monsterAi)=>valid&alive&!player&tamed&monsterAi;
        /// <summary>
        /// Horizontal distance only, computed in double with an inclusive edge: dx 20 and dz 24
        /// give 976, which is in range.
        /// </summary>
        public static bool InRange(float x,float z,float targetX,float targetZ){var dx=(double)x-targetX; var dz=(double)z-targetZ; return dx*dx+dz*dz<=1024d;}
        /// <summary>
        /// Both times must be finite, and until must be in the future but at most 5.6 seconds
        /// ahead. The world must be nonzero and current, and the epoch non-empty and ordinally
        /// equal.
        /// </summary>
        public static bool ActiveLease(double until,double now,long world,long currentWorld,string epoch,string currentEpoch)=>!double.IsNaN(until)&&!double.IsInfinity(until)&&!double.IsNaN(now)&&!double.IsInfinity(now)&&until>now&&until<=now+LeaseSeconds+.1&&world!=0&&world==currentWorld&&!string.IsNullOrEmpty(epoch)&&string.Equals(epoch,currentEpoch,StringComparison.Ordinal);
        /// <summary>
        /// Without an attacker the result is 1. Incoming alone gives 1.25, outgoing alone 0.75, and
        /// both 0.9375.
        /// </summary>
        public static float Multiplier(bool hasAttacker,bool incoming,bool outgoing)=>hasAttacker?(incoming?Incoming:1f)*(outgoing?Outgoing:1f):1f;
    }
    /// <summary>Pure target and scaled-own-damage clocks. Attacker identifiers are never persisted or logged.</summary>
    public sealed class TamedPressureClock<T>
    {
        /// <summary>
        /// Until is the lease expiry, and Owner is the id whose damage is pending, 0 for none.
        /// Pending is damage not yet emitted.
        /// </summary>
        private sealed class Target { public double Until; public long Owner; public float Pending; }
        /// <summary>
        /// Both timers start at 0, so the first check with a non-negative clock is due.
        /// </summary>
        private readonly Dictionary<T, Target> targets = new Dictionary<T, Target>(); private double nextScan, nextDamage;
        public bool ScanDue(double now)
        {
            // A non-finite clock never fires and leaves the timer alone. The next time counts from
            // the firing call, so now 12 puts the next scan at 17.
            if (!Finite(now) || now < nextScan) return false;
            nextScan = now + TamedPressure.ScanSeconds; return true;
        }
        public bool DamageDue(double now)
        {
            if (!Finite(now) || now < nextDamage) return false;
            nextDamage = now + TamedPressure.DamageSeconds; return true;
        }
        public double Refresh(T id, double now)
        {
            // A missing or expired target gets a fresh entry, dropping owner and pending damage,
            // while a live one keeps both. Returns now plus 5.5.
            if (!targets.TryGetValue(id, out var target) || target.Until <= now) targets[id] = target = new Target();
            return target.Until = now + TamedPressure.LeaseSeconds;
        }
        /// <summary>
        /// Drops pending damage and owner but keeps the lease.
        /// </summary>
        public void ClearDamage(T id) { if (targets.TryGetValue(id, out var target)) { target.Pending = 0; target.Owner = 0; } }
        /// <summary>Last owner replaces pending damage; un-emitted stale damage is discarded to prevent a player farm.</summary>
        public bool TryDamage(T id,double now,long owner,float amount,int maximumPlayers,int currentDifficulty,
            float healthScalePerPlayer,float playerDamageRate,out float damage)
        {
            damage=0;
            if(!targets.TryGetValue(id,out var target))return false;
            // An expired lease or a non-finite clock removes the target outright.
            if(!Finite(now)||target.Until<=now){targets.Remove(id);return false;}
            // Bad inputs discard pending damage but keep the lease.
            if(owner==0||!Positive(amount)||maximumPlayers<1||currentDifficulty<1||!Finite(healthScalePerPlayer)||
                healthScalePerPlayer<0||!Positive(playerDamageRate)){ClearDamage(id);return false;}
            // Snapshot the exact action-time players: max(highest attached player, DifficultyDamageScalePlayer).
            var players=Math.Max(1,Math.Max(maximumPlayers,currentDifficulty));
            // With 3 players and scale 0.4, health is 1.8 and base about 0.556.
            var health=1f+(players-1)*healthScalePerPlayer;
            var @base=1f/health;
            var factor=@base*playerDamageRate;
            if(!Positive(health)||!Positive(@base)||!Positive(factor)){ClearDamage(id);return false;}
            // A new owner's damage replaces, not adds to, the previous owner's pending amount.
            if(target.Owner!=owner){ target.Pending=0; target.Owner=owner; }
            var next=target.Pending+amount;
            if(!Positive(next)){ClearDamage(id);return false;}
            var scaled=next*@base;
            // The exact vanilla Character.ModifyDamage assignment.
            scaled*=playerDamageRate;
            if(!Finite(scaled)){ClearDamage(id);return false;}
            target.Pending=next;
            // Small hits accumulate until their scaled sum exceeds 0.1. With base 0.5 and rate
            // 0.1, amount 1 scales to 0.05 and stays pending. A later 2 makes next 3 and scaled
            // 0.15, so 3 is emitted unscaled and pending resets.
            if(scaled <= .1f) return false;
            damage = next; target.Pending = 0; return true;
        }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        private static bool Positive(float value) { return Finite(value) && value > 0; }
        /// <summary>
        /// Removes leases at or before now while iterating a copy, then returns the live ids.
        /// </summary>
        public T[] Current(double now) { foreach (var pair in targets.ToArray()) if (pair.Value.Until <= now) targets.Remove(pair.Key); return targets.Keys.ToArray(); }
        public void Remove(T id) { targets.Remove(id); }
        /// <summary>
        /// Also makes both timers due on the next valid call.
        /// </summary>
        public void Reset() { targets.Clear(); nextScan = nextDamage = 0; }
        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }
}
