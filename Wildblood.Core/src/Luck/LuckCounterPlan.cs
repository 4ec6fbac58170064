/*
 * Validates and converts per-prefab counters for drop chances up to
 * Loot.LootMath.BadLuckThreshold, and tracks weighted pity progress. NativeLuckCounters maps each
 * prefab hash and chance to an integer bucket, turns a LuckTable into a bucket-to-counter
 * dictionary, and round-trips that dictionary through a compact text form. WeightedPity decides
 * which sources qualify and advances a remaining count by a level-based weight. It also merges and
 * stores that count across the table rows that sit on a source's doubling chance ladder, and
 * TryStore runs TryMerge first as a consistency check. LuckCounterPlan pairs a counter image with
 * its recovery checkpoint and derives a digest of a minimal one-anchor receipt from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace ZalraRia.Wildblood.Luck
{
    /// <summary>
    /// Construction decodes the recovery checkpoint's grant and result packets, which the
    /// checkpoint's own constructor already validated, to fill RecoveryOperationId and
    /// RecoveryReceiptDigest.
    /// </summary>
    public sealed class LuckCounterPlan
    {
        public long World { get; }
        public long Player { get; }
        public long Revision { get; }
        public string FinalImage { get; }
        public string RecoveryOperationId { get; }
        /// <summary>
        /// Holds the 64-character uppercase SHA-256 hex of the one-anchor checkpoint rebuilt in the
        /// constructor, not of Recovery itself. Plans with the same world, player, receipts and
        /// recovery owner epoch therefore get the same digest, whatever Recovery's head revision or
        /// trailing anchors are.
        /// </summary>
        public string RecoveryReceiptDigest { get; }
        public string ProofDigest { get; }
        internal string OwnerEpoch { get; }
        internal LuckRecoveryCheckpoint Recovery { get; }
        internal IReadOnlyList<LuckCounterAnchor> Anchors { get; }

        internal LuckCounterPlan(long world, long player, long revision, string image, string epoch,
                                 LuckRecoveryCheckpoint recovery,
                                 IEnumerable<LuckCounterAnchor> anchors, string digest)
        {
            World = world;
            Player = player;
            Revision = revision;
            FinalImage = image;
            OwnerEpoch = epoch;
            Recovery = recovery;
            // Copies the anchors into a new array, so later changes to the caller's sequence do
            // not show through Anchors.
            Anchors = Array.AsReadOnly(anchors.ToArray());
            ProofDigest = digest;
            LuckDecisionGrant grant = LuckDecisionCodec.DecodeGrant(recovery.GrantBytes);
            LuckDecisionResult result = LuckDecisionCodec.DecodeResult(recovery.ResultBytes);
            // The operation id is the id of the request carried inside the grant.
            RecoveryOperationId = grant.Request.Id;
            // Rebuilds the minimal proof: the head sits at the result revision plus one and holds
            // the result's final image, with a single anchor at the grant revision holding the
            // grant's base image. The checkpoint constructor requires the result revision to equal
            // the grant revision, so that anchor lands at head minus one as required; for grant
            // revision 7 the head is 8 and the anchor is 7. checked makes a result revision of
            // long.MaxValue throw OverflowException instead of wrapping.
            LuckRecoveryCheckpoint exactCheckpoint = LuckRecoveryCheckpoint.Create(world, player,
                checked(result.Revision + 1), result.FinalImage, recovery.RecoveryOwnerEpoch,
                recovery.GrantBytes, recovery.ResultBytes,
                new[] { new LuckCounterAnchor(grant.Revision, grant.BaseImage) }, 128);
            RecoveryReceiptDigest = LuckDecisionCodec.Hash(exactCheckpoint.Encode());
        }
    }

    public static class NativeLuckCounters
    {
        /// <summary>
        /// Adds the chance, scaled to thousandths and truncated toward zero, to the prefab hash,
        /// and wraps on overflow. Chances that differ only below a thousandth collide: with hash 0,
        /// both 0.25 and 0.2504 give 250. Callers that pass 0 as the hash compare chances alone.
        /// </summary>
        public static int Bucket(int prefabHash, float chance)
        {
            return unchecked(prefabHash + (int)(chance * 1000f));
        }

        public static double MaximumReset(float chance)
        {
            // Returns floor(2 / chance) + 1, computed in float before widening and capped at
            // int.MaxValue; chance 0.25 gives 8 + 1 = 9. A zero chance produces infinity, which
            // Math.Min clamps to int.MaxValue.
            return Math.Min(int.MaxValue, Math.Truncate(1f / chance * 2f) + 1d);
        }

        /// <summary>
        /// Scans every in-range source chance that shares the reported chance's bucket and keeps
        /// the largest MaximumReset among them in maximum, which stays -1 when none qualify. It
        /// returns true only when one of those chances equals the reported chance exactly, and
        /// maximum is still filled on a false return.
        /// </summary>
        public static bool TryMaximumReset(float reportedChance, IEnumerable<float> sourceChances,
                                           out double maximum)
        {
            maximum = -1;
            bool reported = false;
            foreach (float chance in sourceChances)
            {
                if (chance > 0f && chance <= Loot.LootMath.BadLuckThreshold && Bucket(0, chance) == Bucket(0, reportedChance))
                {
                    reported |= chance == reportedChance;
                    maximum = Math.Max(maximum, MaximumReset(chance));
                }
            }

            return reported;
        }

        /// <summary>
        /// Keys each entry by Bucket(hash(prefab), chance). It stops at the first entry whose
        /// chance lies outside (0, BadLuckThreshold], whose counter is negative, or whose bucket is
        /// already taken, and counters then keeps the entries accepted so far. An empty table
        /// succeeds with an empty dictionary.
        /// </summary>
        public static bool TryConvert(LuckTable table, Func<string, int> hash,
                                      out Dictionary<int, int> counters)
        {
            counters = new Dictionary<int, int>();
            foreach ((string prefab, float chance, int counter) in table.Entries)
            {
                if (!(chance > 0f && chance <= Loot.LootMath.BadLuckThreshold && counter >= 0))
                {
                    return false;
                }

                int bucket = Bucket(hash(prefab), chance);
                if (counters.ContainsKey(bucket))
                {
                    return false;
                }

                counters.Add(bucket, counter);
            }

            return true;
        }

        /// <summary>
        /// Emits the marker "1" followed by "|bucket:counter" for each entry in ascending bucket
        /// order with invariant digits, so equal dictionaries give equal text. For example, {5:3,
        /// -2:7} becomes "1|-2:7|5:3", and an empty dictionary gives just "1".
        /// </summary>
        public static string Write(IDictionary<int, int> counters)
        {
            return "1" + string.Concat(counters.OrderBy(p => p.Key)
                .Select(p => "|" + p.Key.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                             ":" + p.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Reverses Write. Null is treated as empty text and fails the marker check, while "1"
        /// alone yields an empty dictionary. Each later segment must be exactly one colon-separated
        /// pair of invariant integers: negative buckets are allowed, but negative counters,
        /// duplicate buckets and empty segments such as a trailing "|" are rejected. On failure
        /// counters keeps the pairs read before the bad segment.
        /// </summary>
        public static bool TryParse(string text, out Dictionary<int, int> counters)
        {
            counters = new Dictionary<int, int>();
            string[] parts = (text ?? "").Split('|');
            if (parts[0] != "1")
            {
                return false;
            }

            for (int index = 1; index < parts.Length; index++)
            {
                string[] value = parts[index].Split(':');
                if (value.Length != 2 ||
                    !int.TryParse(value[0], System.Globalization.NumberStyles.Integer,
                                  System.Globalization.CultureInfo.InvariantCulture, out int bucket) ||
                    !int.TryParse(value[1], System.Globalization.NumberStyles.Integer,
                                  System.Globalization.CultureInfo.InvariantCulture, out int counter) ||
                    counter < 0 || counters.ContainsKey(bucket))
                {
                    return false;
                }

                counters.Add(bucket, counter);
            }

            return true;
        }
    }

    public readonly struct PitySource
    {
        /// <summary>
        /// With LevelMultiplier set, WeightedPity walks this source's chance up a doubling ladder
        /// to 256 times; without it only the base chance counts.
        /// </summary>
        public PitySource(string prefab, float chance, int minimum, int maximum, bool levelMultiplier)
        {
            Prefab = prefab;
            Chance = chance;
            Minimum = minimum;
            Maximum = maximum;
            LevelMultiplier = levelMultiplier;
        }

        public string Prefab { get; }
        public float Chance { get; }
        public int Minimum { get; }
        public int Maximum { get; }
        public bool LevelMultiplier { get; }
        /// <summary>
        /// Only sources with an in-range chance whose minimum and maximum are both 1 qualify.
        /// </summary>
        public bool Eligible { get { return WeightedPity.Eligible(Chance, Minimum, Maximum); } }
    }

    /// <summary>
    /// Result of WeightedPity.Advance: the count to carry forward, and whether this step triggered
    /// the guarantee.
    /// </summary>
    public readonly struct PityProgress
    {
        public PityProgress(int remaining, bool guarantee)
        {
            Remaining = remaining;
            Guarantee = guarantee;
        }

        public int Remaining { get; }
        public bool Guarantee { get; }
    }

    public static class WeightedPity
    {
        public const int MaximumStars = 8;
        public static bool Eligible(float chance, int minimum, int maximum)
        {
            return chance > 0f && chance <= Loot.LootMath.BadLuckThreshold && minimum == 1 && maximum == 1;
        }
        /// <summary>
        /// Accepts native levels 1 to 9 only, returning false with weight 1 otherwise. With the
        /// multiplier the weight doubles per level, from 1 at level 1 to 256 at level 9, which
        /// matches the 256 ceiling of the ladders scanned by TryMerge and TryStore; without it the
        /// weight stays 1.
        /// </summary>
        public static bool TryWeight(int nativeLevel, bool levelMultiplier, out int weight)
        {
            weight = 1;
            if (nativeLevel < 1 || nativeLevel > 9)
            {
                return false;
            }

            if (levelMultiplier)
            {
                weight = 1 << (nativeLevel - 1);
            }
            return true;
        }
        /// <summary>
        /// A drop resets the count, and a miss counts it down by the weight. When the remaining
        /// count is at or below the weight, the miss triggers the guarantee and the count restarts
        /// at reset. With remaining 5, weight 4 and reset 9, a miss leaves 1; the next miss sees 1
        /// &lt;= 4 and returns 9 with Guarantee set. Negative remaining or reset, or a weight below
        /// 1, throws ArgumentOutOfRangeException.
        /// </summary>
        public static PityProgress Advance(int remaining, int weight, bool dropped, int reset)
        {
            if (remaining < 0 || weight < 1 || reset < 0)
            {
                throw new ArgumentOutOfRangeException();
            }
            if (dropped)
            {
                return new PityProgress(reset, false);
            }

            bool guarantee = remaining <= weight;
            return new PityProgress(guarantee ? reset : remaining - weight, guarantee);
        }

        /// <summary>
        /// Finds every weighted prefab-and-chance pair (matched by exact float equality) that had a
        /// non-negative NewCounter anywhere in the chain. Each weighted delta for such a pair is
        /// rebuilt with 0 and the final table's counter for that pair. Unweighted deltas and other
        /// pairs pass through unchanged, and the output keeps the input's order and count.
        /// </summary>
        public static IReadOnlyList<LuckDelta> ReconcileChain(
            IReadOnlyList<LuckDelta> deltas, LuckTable final)
        {
            HashSet<(string prefab, float chance)> reset = new HashSet<(string, float)>(
                deltas.Where(delta => delta.Weighted && delta.NewCounter >= 0)
                    .Select(delta => (delta.Prefab, delta.Chance)));
            return deltas.Select(delta =>
            {
                if (!delta.Weighted || !reset.Contains((delta.Prefab, delta.Chance)))
                {
                    return delta;
                }

                // A reset pair must exist in the final table with a counter from 0 to
                // MaximumReset(chance), which is at most 9 for chance 0.25; otherwise the method
                // throws.
                if (!final.TryGet(delta.Prefab, delta.Chance, out (float stored, int counter) edge) ||
                    edge.counter < 0 || edge.counter > NativeLuckCounters.MaximumReset(delta.Chance))
                {
                    throw new InvalidOperationException("Weighted chain reset has no bounded final counter");
                }

                return new LuckDelta(delta.Prefab, delta.Chance, 0, edge.counter, true);
            }).ToList();
        }

        /// <summary>
        /// Folds the legacy rows for prefab into one remaining count for the pity source at
        /// baseChance, and fails unless some eligible source for the prefab has exactly that
        /// chance. Each row is placed on the ladder baseChance, 2x, 4x and so on, up to 256x (or 1x
        /// without a level multiplier), stopping above BadLuckThreshold. Its counter is scaled by
        /// that step, and the smallest scaled value wins. Rows on no ladder are ignored; with none
        /// matching, the method returns true and remaining is null.
        /// </summary>
        public static bool TryMerge(LuckTable legacy, IEnumerable<PitySource> sources, string prefab,
                                    float baseChance, out int? remaining)
        {
            remaining = null;
            List<PitySource> matching = sources.Where(source => source.Prefab == prefab).ToList();
            if (!matching.Any(source => source.Chance == baseChance && source.Eligible))
            {
                return false;
            }

            foreach ((_, float storedChance, int counter) in legacy.Entries.Where(row => row.Prefab == prefab))
            {
                int weight = 0;
                foreach (PitySource candidate in matching.Where(source =>
                             source.Chance == baseChance && source.Eligible))
                {
                    for (int level = 1;
                         level <= (candidate.LevelMultiplier ? 256 : 1);
                         level *= 2)
                    {
                        float chance = baseChance * level;
                        if (chance > Loot.LootMath.BadLuckThreshold)
                        {
                            break;
                        }
                        // Steps are matched by bucket first, so a stored chance that falls in a
                        // step's bucket but differs from it, or that carries a negative counter,
                        // aborts the merge instead of being skipped. weight keeps the last
                        // matching step.
                        if (NativeLuckCounters.Bucket(0, chance) ==
                            NativeLuckCounters.Bucket(0, storedChance))
                        {
                            if (chance != storedChance || counter < 0)
                            {
                                return false;
                            }
                            weight = level;
                        }
                    }
                }
                if (weight == 0)
                {
                    continue;
                }

                // In a second pass over every source for the prefab, any ladder step whose bucket
                // equals the row's bucket must be an eligible base-chance step with the exact
                // stored chance; otherwise the row's bucket is shared and the merge fails.
                foreach (PitySource candidate in matching)
                {
                    for (int level = 1;
                         level <= (candidate.LevelMultiplier ? 256 : 1);
                         level *= 2)
                    {
                        float chance = candidate.Chance * level;
                        if (!(chance > 0f && chance <= Loot.LootMath.BadLuckThreshold))
                        {
                            break;
                        }
                        if (NativeLuckCounters.Bucket(0, chance) ==
                            NativeLuckCounters.Bucket(0, storedChance) &&
                            (!candidate.Eligible || candidate.Chance != baseChance ||
                             chance != storedChance))
                        {
                            return false;
                        }
                    }
                }
                // Multiplies in long and clamps, so counter int.MaxValue at weight 256 stays
                // int.MaxValue. A row at 4x with counter 3 gives 12; with a base row of 10 as
                // well, the merged remaining is 10.
                int effective = (int)Math.Min(int.MaxValue, (long)counter * weight);
                remaining = remaining.HasValue ? Math.Min(remaining.Value, effective) : effective;
            }
            return true;
        }

        /// <summary>
        /// Writes remaining back across the prefab's ladder. Sources are listed once, so TryMerge
        /// and the weighted check see the same snapshot, and a failing TryMerge returns before the
        /// table is changed.
        /// </summary>
        public static bool TryStore(LuckTable table, IEnumerable<PitySource> sources, string prefab,
                                    float baseChance, int remaining)
        {
            if (remaining < 0)
            {
                return false;
            }

            List<PitySource> snapshot = sources.ToList();
            if (!TryMerge(table, snapshot, prefab, baseChance, out _))
            {
                return false;
            }
            bool weighted = snapshot.Any(source => source.Prefab == prefab && source.Chance == baseChance &&
                                                 source.Eligible && source.LevelMultiplier);
            // The rows are materialized before Set is called inside the loop. Each row whose
            // chance equals baseChance * level gets the ceiling of remaining / level, so reading
            // it back through TryMerge never falls below remaining: remaining 10 at level 4 stores
            // (10 + 3) / 4 = 3, which reads back as 12. Rows off the ladder keep their counters.
            foreach (var old in table.Entries.Where(row => row.Prefab == prefab).ToList())
            {
                for (int level = 1; level <= (weighted ? 256 : 1); level *= 2)
                {
                    if (old.Chance > 0f && old.Chance <= Loot.LootMath.BadLuckThreshold && old.Chance == baseChance * level)
                    {
                        int value = (int)((remaining + (long)level - 1) / level);
                        table.Set(prefab, old.Chance, value);
                        break;
                    }
                }
            }
            // The base-chance row is set last, to remaining itself, whether or not the loop
            // already touched it.
            table.Set(prefab, baseChance, remaining);
            return true;
        }
    }
}
