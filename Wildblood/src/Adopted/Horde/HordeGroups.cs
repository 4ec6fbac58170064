using System.Collections.Generic;
using ZalraRia.Wildblood.Adopted.Util;
using ZalraRia.Wildblood.Runtime;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Horde;

/// <summary>
/// Scales spawners' limits and group sizes by a horde's factor, keeping the
/// original numbers so they can be restored.
/// </summary>
internal static class HordeGroups
{
    /// <summary>
    /// Grows every spawner, restoring what it changed if a step fails.
    /// </summary>
    internal static Pass Grow(List<SpawnSystem.SpawnData> spawners, float factor)
    {
        // The pass exists before any growth, so a failure partway through can still be undone.
        var pass = new Pass(spawners);
        try
        {
            pass.Grow(factor);
            return pass;
        }
        catch
        {
            pass.Restore();
            // Restores first, then rethrows the original failure to the caller.
            throw;
        }
    }

    private static void GrowOne(SpawnSystem.SpawnData spawner, float factor)
    {
        // Boss spawners keep their numbers.
        var prefab = spawner.m_prefab != null ? spawner.m_prefab.GetComponent<Character>() : null;
        // Boss spawners still get an original saved by Pass.Grow. Restore therefore stays
        // index-aligned.
        if (prefab != null && prefab.IsBoss()) return;

        // 0 is the engine's unlimited, which no factor may turn into a cap.
        if (spawner.m_maxSpawned > 0)
            spawner.m_maxSpawned = Mathf.Max(1, Dice.Round(spawner.m_maxSpawned * factor));
        spawner.m_groupSizeMin = Dice.Round(spawner.m_groupSizeMin * factor);
        // The maximum never drops below the scaled minimum, so the group range can't invert.
        spawner.m_groupSizeMax = Mathf.Max(spawner.m_groupSizeMin, Dice.Round(spawner.m_groupSizeMax * factor));
    }

    internal sealed class Pass
    {
        /// The data this pass grew, nulled on restore so a repeated one writes nothing.
        private List<SpawnSystem.SpawnData> grown;

        private readonly List<Saved> originals = [];

        internal Pass(List<SpawnSystem.SpawnData> spawners)
        {
            // Restore writes back by index into this list, so its order must not change between
            // Grow and Restore.
            grown = spawners;
        }

        internal void Grow(float factor)
        {
            foreach (var spawner in grown)
            {
                // Saved before GrowOne, so a spawner that throws mid-change is still restored.
                originals.Add(new Saved { Max = spawner.m_maxSpawned, GroupMin = spawner.m_groupSizeMin, GroupMax = spawner.m_groupSizeMax });
                GrowOne(spawner, factor);
            }
        }

        internal void Restore()
        {
            var data = grown;
            // Cleared before writing, so a second Restore returns at once.
            grown = null;
            if (data == null) return;

            // Restores only the entries that were reached. After a failure partway through, that
            // is a prefix of the list.
            for (var i = Mathf.Min(data.Count, originals.Count) - 1; i >= 0; i--)
            {
                var original = originals[i];
                data[i].m_maxSpawned = original.Max;
                data[i].m_groupSizeMin = original.GroupMin;
                data[i].m_groupSizeMax = original.GroupMax;
            }
        }
    }

    private struct Saved
    {
        public int Max;
        public int GroupMin;
        public int GroupMax;
    }
}
