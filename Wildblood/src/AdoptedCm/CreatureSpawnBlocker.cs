/*
 * Blocks natural creature spawns near living bosses and Enforcers by hooking the game's spawn list
 * pass, its spawn point check, spawn areas and single creature spawners. Each spawn list pass
 * opens a query scope on a stack before the original runs, and a finalizer closes it. This lets
 * one gathered blocker list serve every point check inside that pass, while checks made outside
 * any pass scan all characters again. Player prefabs pass every check, and event passes let every
 * spawn point through. Character hooks add, drop or clear cached blockers in each open scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Wildblood.AdoptedCm
{
    internal static class CreaturePrefabRegistry
    {
        /// <summary>
        /// Expects a non-null prefab; AllowSpawn checks for null before calling this.
        /// </summary>
        internal static bool IsPlayerPrefab(GameObject prefab)
        {
            return prefab.GetComponent<global::Player>() != null;
        }
    }

    /// <summary>
    /// Keeps natural spawns away from a living boss or Enforcer, each while its setting is on:
    /// nothing spawns in the 3 x 3 Karma sectors around one. A query scope holds the blockers found
    /// for one spawn-list pass.
    /// </summary>
    internal static class CreatureSpawnBlocker
    {
        internal sealed class QueryScope
        {
            /// <summary>
            /// Set by the spawn list prefix so that CurrentListSkipsOriginal can report it for the
            /// innermost pass.
            /// </summary>
            internal bool SkipOriginal { get; set; }
            /// <summary>
            /// True for an event spawn list pass, in which AllowSystemSpawn accepts every point.
            /// </summary>
            internal bool Events;
            /// <summary>
            /// Holds bosses and Enforcers whichever setting is on. Null means not gathered yet, and
            /// Blockers() fills it at first need.
            /// </summary>
            internal List<global::Character> Blockers;
        }

        /// <summary>
        /// Used as a stack with the innermost pass last, so each nested pass keeps its own cache.
        /// </summary>
        private static readonly List<QueryScope> open = new List<QueryScope>();

        /// <summary>Whether the innermost open pass skips the game's own spawn list.</summary>
        internal static bool CurrentListSkipsOriginal => open.Count > 0 && open[open.Count - 1].SkipOriginal;

        /// <summary>
        /// Both settings are read on each use, so a changed setting applies from the next check
        /// onward.
        /// </summary>
        private static bool BossBlocks => CreatureManagerPlugin.BlockNearbySpawnsWhileBossActive.Value == CreatureManagerPlugin.Toggle.On;
        private static bool EnforcerBlocks => CreatureManagerPlugin.BlockNearbySpawnsWhileEnforcerActive.Value == CreatureManagerPlugin.Toggle.On;

        /// <summary>Null while neither setting can block anything.</summary>
        internal static QueryScope BeginQuery(bool eventSpawners)
        {
            if (!BossBlocks && !EnforcerBlocks) return null;
            var scope = new QueryScope { Events = eventSpawners };
            open.Add(scope);
            return scope;
        }

        internal static void EndQuery(QueryScope scope)
        {
            // Removes by reference rather than popping, so the right scope leaves even if passes
            // end out of order; a null scope from BeginQuery is ignored.
            if (scope != null) open.Remove(scope);
        }

        internal static bool AreaBlocksOrdinarySpawns(Vector3 position) => Blocked(position);

        /// <summary>An event's own spawn list is the bounded exception and is never narrowed.</summary>
        internal static bool AllowSystemSpawn(GameObject prefab, Vector3 point) =>
            open.Count > 0 && open[open.Count - 1].Events || AllowSpawn(prefab, point);

        /// <summary>
        /// Reads as (player prefab) or (not blocked): a player prefab is allowed even beside a
        /// boss, and a null prefab falls back to the area test.
        /// </summary>
        internal static bool AllowSpawn(GameObject prefab, Vector3 position) =>
            prefab != null && CreaturePrefabRegistry.IsPlayerPrefab(prefab) || !Blocked(position);

        private static bool Blocked(Vector3 position)
        {
            bool boss = BossBlocks, enforcer = EnforcerBlocks;
            // Checked again because callers outside a pass never went through BeginQuery's early
            // exit.
            if (!boss && !enforcer) return false;
            foreach (global::Character blocker in Blockers())
            {
                if (blocker == null || blocker.IsDead()) continue;
                // Each blocker is filtered by the setting for its kind, so with only the Enforcer
                // setting on, a living boss nearby does not block.
                if ((boss && blocker.IsBoss() || enforcer && CreatureKarmaManager.IsEnforcer(blocker)) &&
                    CreatureKarmaManager.SameNeighborhood(blocker.transform.position, position))
                    return true;
            }
            return false;
        }

        private static List<global::Character> Blockers()
        {
            // Only the innermost scope caches; with no scope open, the list is built fresh on each
            // call and then dropped.
            QueryScope scope = open.Count > 0 ? open[open.Count - 1] : null;
            if (scope?.Blockers != null) return scope.Blockers;
            List<global::Character> found = global::Character.GetAllCharacters()
                .Where(character => character != null && (character.IsBoss() || CreatureKarmaManager.IsEnforcer(character))).ToList();
            if (scope != null) scope.Blockers = found;
            return found;
        }

        /// <summary>A boss or Enforcer spawned during a pass blocks the rest of it.</summary>
        internal static void ObserveCharacter(global::Character character)
        {
            // Scopes whose list is still null are skipped, because their first use will find this
            // character anyway.
            if (character == null || !character.IsBoss() && !CreatureKarmaManager.IsEnforcer(character)) return;
            foreach (QueryScope scope in open)
                if (scope.Blockers != null && !scope.Blockers.Contains(character)) scope.Blockers.Add(character);
        }

        internal static void InvalidateQueries()
        {
            // Forces the next check in each open pass to scan all characters again.
            foreach (QueryScope scope in open) scope.Blockers = null;
        }

        internal static void ForgetCharacter(global::Character character)
        {
            // Runs when a character is destroyed, so no cached list keeps a destroyed entry.
            foreach (QueryScope scope in open) scope.Blockers?.Remove(character);
        }

        internal static void ResetRuntimeState()
        {
            // Drops every open scope, including any whose finalizer has not run yet.
            open.Clear();
        }
    }

    public static class CreatureManagerSpawnApi
    {
        /// <summary>
        /// Applies the same rule as natural spawners; outside a spawn list pass it scans all
        /// characters on each call.
        /// </summary>
        public static bool CanSpawn(GameObject prefab, Vector3 position) =>
            CreatureSpawnBlocker.AllowSpawn(prefab, position);
    }

    [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawnList")]
    static class CreatureManagerSpawnBlockQueryPatch
    {
        [HarmonyPriority(Priority.First)]
        [HarmonyBefore("exampleauthor.DropNSpawn")]
        static bool Prefix(SpawnSystem __instance, bool eventSpawners, out CreatureSpawnBlocker.QueryScope __state)
        {
            // The scope opens before the area test, so the blockers gathered there are cached for
            // the point checks later in the same pass.
            __state = CreatureSpawnBlocker.BeginQuery(eventSpawners);
            // An event pass never counts as blocked here; the area tested is the spawn system's
            // own position.
            bool ordinary = !eventSpawners
                && __instance != null
                && CreatureSpawnBlocker.AreaBlocksOrdinarySpawns(__instance.transform.position);
            bool skipOriginal = SpawnListPass.SkipOriginal(eventSpawners, ordinary);
            if (__state != null) __state.SkipOriginal = skipOriginal;
            // Returning false skips the game's list update, but Harmony still runs the finalizer.
            return !skipOriginal;
        }

        static Exception Finalizer(Exception __exception, CreatureSpawnBlocker.QueryScope __state)
        {
            // Runs whether the original completed, was skipped or threw, so no scope stays open;
            // returning the exception keeps it thrown.
            CreatureSpawnBlocker.EndQuery(__state);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(SpawnSystem), "IsSpawnPointGood")]
    static class CreatureManagerSpawnPointBlockPatch
    {
        static void Postfix(SpawnSystem.SpawnData spawn, Vector3 spawnPoint, ref bool __result)
        {
            // Only narrows a point the game accepted; a rejected point is never turned into a good
            // one.
            if (!__result) return;
            if (!CreatureSpawnBlocker.AllowSystemSpawn(spawn.m_prefab, spawnPoint))
                __result = false;
        }
    }

    [HarmonyPatch(typeof(SpawnArea), "FindSpawnPoint")]
    static class CreatureManagerSpawnAreaBlockPatch
    {
        [HarmonyPriority(Priority.First)]
        [HarmonyBefore("exampleauthor.DropNSpawn")]
        static bool Prefix(SpawnArea __instance, GameObject prefab, ref Vector3 point, ref bool __result)
        {
            // Tests the spawn area's own position rather than a candidate point, so a blocked area
            // yields no point at all.
            if (CreatureSpawnBlocker.AllowSpawn(prefab, __instance.transform.position))
                return true;

            // The original is skipped, so the caller sees a zero point and a failed search.
            point = Vector3.zero;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(CreatureSpawner), "Spawn")]
    static class CreatureManagerCreatureSpawnerBlockPatch
    {
        [HarmonyPriority(Priority.First)]
        [HarmonyBefore("exampleauthor.DropNSpawn")]
        static bool Prefix(CreatureSpawner __instance, ref ZNetView __result)
        {
            if (CreatureSpawnBlocker.AllowSpawn(__instance.m_creaturePrefab, __instance.transform.position))
                return true;

            // A blocked spawner returns null, as if nothing spawned.
            __result = null;
            return false;
        }
    }
}
