using System;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Wildblood.AdoptedCm
{
    internal static class CreaturePrefabRegistry
    {
        internal static bool IsPlayerPrefab(GameObject prefab)
        {
            return prefab.GetComponent<global::Player>() != null;
        }
    }

    public static class CreatureManagerSpawnApi
    {
        public static bool CanSpawn(GameObject prefab, Vector3 position) =>
            CreatureSpawnBlocker.AllowSpawn(prefab, position);
    }

    [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawnList")]
    static class CreatureManagerSpawnBlockQueryPatch
    {
        /// <summary>
        /// Runs first, so the block decision comes before the other patch listed below.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        [HarmonyBefore("exampleauthor.DropNSpawn")]
        static bool Prefix(SpawnSystem __instance, bool eventSpawners, out CreatureSpawnBlocker.QueryScope __state)
        {
            // The Finalizer closes every query opened here, even when the original method throws.
            __state = CreatureSpawnBlocker.BeginQuery(eventSpawners);
            // Area blocking applies only to ordinary spawners, never to event spawners.
            bool ordinary = !eventSpawners
                && __instance != null
                && CreatureSpawnBlocker.AreaBlocksOrdinarySpawns(__instance.transform.position);
            bool skipOriginal = SpawnListPass.SkipOriginal(eventSpawners, ordinary);
            // BeginQuery may return null, so the skip flag is stored only when a scope exists.
            if (__state != null) __state.SkipOriginal = skipOriginal;
            return !skipOriginal;
        }

        static Exception Finalizer(Exception __exception, CreatureSpawnBlocker.QueryScope __state)
        {
            CreatureSpawnBlocker.EndQuery(__state);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(SpawnSystem), "IsSpawnPointGood")]
    static class CreatureManagerSpawnPointBlockPatch
    {
        static void Postfix(SpawnSystem.SpawnData spawn, Vector3 spawnPoint, ref bool __result)
        {
            // This only narrows the result: a point already rejected is never turned good.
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
            if (CreatureSpawnBlocker.AllowSpawn(prefab, __instance.transform.position))
                return true;

            // A zeroed point and a false result tell the caller that no spawn point was found.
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

            // Skipping the original with a null view means nothing spawns.
            __result = null;
            return false;
        }
    }
}
