/*
 * Scales the wood that destroyed trees drop by a seasonal factor, on the peer that owns the tree's
 * network view. Before OnDestroyed runs, the prefix swaps the component's drop table for a clone
 * and records that clone with its factor in a shared dictionary. The GetDropList postfix finds
 * that clone and adds or removes wood entries in the list it produced. The finalizer then restores
 * the original table and removes the entry, even when OnDestroyed throws.
 */
using System.Collections.Generic;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Integration;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Wildblood.Runtime
{
    /// <summary>
    /// Scales the wood that destroyed trees drop by the seasonal factor.
    ///
    /// While a tree is destroyed, its drop table is swapped for a clone.
    /// <c>GetDropList()</c> is hooked for that clone, and the wood count is
    /// taken from the finished list.
    /// </summary>
    [HarmonyPatch(typeof(DropOnDestroyed), nameof(DropOnDestroyed.OnDestroyed))]
    public static class SeasonWoodDestroyPatch
    {
        private static void Prefix(DropOnDestroyed __instance, ref DropTable ___m_dropWhenDestroyed, ref DropTable __state)
        {
            if (__instance == null || !__instance.TryGetComponent(out Destructible destructible)) return;
            if ((destructible.GetDestructibleType() & DestructibleType.Tree) == 0) return;

            ZNetView nview = destructible.m_nview;
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;

            // The original table goes into __state for the finalizer; it stays null when nothing
            // was swapped, and Release then does nothing.
            SeasonWood.Scale(ref ___m_dropWhenDestroyed, ref __state);
        }

        private static void Finalizer(ref DropTable ___m_dropWhenDestroyed, DropTable __state)
        {
            SeasonWood.Release(ref ___m_dropWhenDestroyed, __state);
        }
    }

    [HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropList), new System.Type[0])]
    public static class SeasonWoodListPatch
    {
        // After whatever else changes the list.
        [HarmonyPostfix]
        [HarmonyPriority(-2)]
        private static void Postfix(DropTable __instance, List<GameObject> __result)
        {
            SeasonWood.ScaleList(__instance, __result);
        }
    }

    internal static class SeasonWood
    {
        /// <summary>
        /// Keys are clones only, so lists from any other drop table are left alone; an entry lives
        /// from Scale until Release in the same destroy call.
        /// </summary>
        private static readonly Dictionary<DropTable, float> active = new Dictionary<DropTable, float>();

        internal static void Scale(ref DropTable table, ref DropTable original)
        {
            if (table == null || table.m_drops == null) return;

            float factor = WildbloodSeasons.Wood(SeasonMeatPatch.Want(WildbloodSettings.Loot.SeasonalWood));
            // A factor of exactly 1, or a table with no wood item, leaves the real table in place
            // and __state null.
            if (factor == 1f || !HasWood(table)) return;

            DropTable clone = table.Clone();
            if (clone == null) return;

            original = table;
            table = clone;
            active.Add(clone, factor);
        }

        internal static void Release(ref DropTable table, DropTable original)
        {
            if (original == null) return;
            active.Remove(table);
            table = original;
        }

        internal static void ScaleList(DropTable table, List<GameObject> list)
        {
            if (list == null || !active.TryGetValue(table, out float factor)) return;

            // Counted straight off the list.
            Dictionary<GameObject, int> counts = new Dictionary<GameObject, int>();
            foreach (GameObject drop in list)
            {
                if (drop != null && SeasonDrops.IsWood(drop.name))
                    counts[drop] = counts.TryGetValue(drop, out int n) ? n + 1 : 1;
            }

            foreach (KeyValuePair<GameObject, int> pair in counts)
            {
                // A random value is passed only when shrinking; growing passes 0. If four wood
                // entries scale to 3, one is removed from the end; if they scale to 6, two are
                // appended.
                int count = SeasonDrops.ScaleAmount(pair.Value, factor, factor < 1f ? UnityEngine.Random.value : 0d);

                // Removed from the end of the list.
                int remove = pair.Value - count;
                // Walking backwards keeps RemoveAt from shifting entries that have not been
                // checked yet.
                for (int i = list.Count - 1; i >= 0 && remove > 0; i--)
                {
                    if (list[i] != pair.Key) continue;
                    list.RemoveAt(i);
                    remove--;
                }

                // This starts at the old count, so it adds nothing when the count shrank or stayed
                // the same.
                for (int i = pair.Value; i < count; i++) list.Add(pair.Key);
            }
        }

        private static bool HasWood(DropTable table)
        {
            List<DropTable.DropData> drops = table.m_drops;
            for (int i = 0; i < drops.Count; i++)
            {
                GameObject item = drops[i].m_item;
                // One wood item anywhere in the table is enough to clone it.
                if (item != null && SeasonDrops.IsWood(item.name)) return true;
            }
            return false;
        }
    }
}
