/*
 * Builds a catalog of the drop rows of every character prefab in the scene. It uses that catalog
 * to decide whether one row's pity counter can live in the game's hashed counter dictionary
 * without sharing a bucket with any other row or scale. Catalog feeds SafeSource, KnownAliases and
 * Apply, which merge and store weighted counters through WeightedPity. The file also clears stored
 * luck when the local or loaded player object is destroyed.
 */
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Wildblood.Luck;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Wildblood.AdoptedLuck;

internal static class NativeWeightedPity
{
    internal static List<PitySource> Catalog()
    {
        var scene = ZNetScene.instance;
        // Returns null when no scene exists yet, so callers can tell "no catalog" apart from an
        // empty one.
        if (scene == null) return null;
        var sources = new List<PitySource>();
        foreach (var prefab in scene.m_namedPrefabs.Values)
        {
            var drop = prefab == null ? null : prefab.GetComponent<CharacterDrop>();
            if (drop == null) continue;
            // A single prefab with a null drop list makes the whole catalog unavailable rather
            // than partial.
            if (drop.m_drops is null) return null;
            foreach (var row in drop.m_drops)
            {
                if (row is null || row.m_prefab == null) continue;
                sources.Add(new PitySource(row.m_prefab.name, row.m_chance, row.m_amountMin, row.m_amountMax, row.m_levelMultiplier));
            }
        }
        return sources;
    }

    /// <summary>
    /// A row is safe only if it is eligible, its prefab appears once in its own drop list, and an
    /// identical entry exists in the catalog. No other catalog source, at any scale, may hash into
    /// the same bucket unless it is this same eligible row at the same scaled chance.
    /// </summary>
    internal static bool SafeSource(CharacterDrop drop, CharacterDrop.Drop row, IReadOnlyList<PitySource> catalog)
    {
        if (row.m_prefab == null || !WeightedPity.Eligible(row.m_chance, row.m_amountMin, row.m_amountMax) ||
            drop.m_drops.Count(other => other is not null && other.m_prefab == row.m_prefab) != 1)
            return false;
        var name = row.m_prefab.name;
        if (!catalog.Any(source => source.Prefab == name && source.Chance == row.m_chance &&
                source.Minimum == row.m_amountMin && source.Maximum == row.m_amountMax &&
                source.LevelMultiplier == row.m_levelMultiplier))
            return false;
        // Level-multiplied rows are checked at chance times 1, 2, 4, up to 256, which is nine
        // scales. Rows without the multiplier use scale 1 only, and the loop stops once the scaled
        // chance passes the bad-luck threshold.
        for (var scale = 1; scale <= (row.m_levelMultiplier ? 256 : 1); scale *= 2)
        {
            var scaled = row.m_chance * scale;
            if (scaled > Loot.LootMath.BadLuckThreshold) break;
            var bucket = NativeLuckCounters.Bucket(row.m_prefab.name.GetStableHashCode(), scaled);
            foreach (var source in catalog)
            {
                for (var sourceScale = 1; sourceScale <= (source.LevelMultiplier ? 256 : 1); sourceScale *= 2)
                {
                    var sourceScaled = source.Chance * sourceScale;
                    // The negated comparisons also stop on a NaN chance, not only on zero or
                    // values above the threshold.
                    if (!(sourceScaled > 0f) || !(sourceScaled <= Loot.LootMath.BadLuckThreshold)) break;
                    if (NativeLuckCounters.Bucket(source.Prefab.GetStableHashCode(), sourceScaled) == bucket &&
                        (source.Prefab != name || source.Chance != row.m_chance || !source.Eligible || sourceScaled != scaled))
                        return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Fails when the native dictionary holds a bucket for this prefab at some scaled chance but
    /// the named table has no matching entry. A hashed count with no recoverable name is therefore
    /// detected before it is relied on.
    /// </summary>
    internal static bool KnownAliases(LuckTable table, System.Collections.Generic.IDictionary<int, int> native, string prefab, float chance, bool scaled)
    {
        for (var scale = 1; scale <= (scaled ? 256 : 1); scale *= 2)
        {
            var scaledChance = chance * scale;
            if (scaledChance > Loot.LootMath.BadLuckThreshold) break;
            if (native.ContainsKey(NativeLuckCounters.Bucket(prefab.GetStableHashCode(), scaledChance)) &&
                !table.TryGet(prefab, scaledChance, out _))
                return false;
        }
        return true;
    }

    internal static bool Apply(LuckTable table, IReadOnlyList<PitySource> catalog, LuckDelta delta)
    {
        if (!delta.Weighted || !WeightedPity.TryMerge(table, catalog, delta.Prefab, delta.Chance, out var baseline))
            return false;
        // A non-negative NewCounter replaces the value outright. Otherwise the consumed amount is
        // subtracted from the merged baseline and floored at zero: a baseline of 5 with 3 consumed
        // gives 2, and a missing baseline with 3 consumed gives 0.
        var next = delta.NewCounter >= 0 ? delta.NewCounter : System.Math.Max(0, baseline.GetValueOrDefault() - delta.Consumed);
        return WeightedPity.TryStore(table, catalog, delta.Prefab, delta.Chance, next);
    }
}

[HarmonyPatch(typeof(Player), "OnDestroy")]
internal static class PlayerDestroyPatch
{
    /// <summary>
    /// Runs after the game's own teardown, and clears state only for the local player or the player
    /// whose counters are loaded.
    /// </summary>
    private static void Postfix(Player __instance)
    {
        if (__instance == Player.m_localPlayer || StorageManager.IsLoadedFor(__instance))
            StorageManager.Clear();
    }
}
