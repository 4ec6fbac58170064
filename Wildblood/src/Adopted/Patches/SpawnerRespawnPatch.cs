using HarmonyLib;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Adopted.Rules;

namespace ZalraRia.Wildblood.Adopted.Patches
{
    // Gives spawners without a respawn timer the one set in the respawn rules.
    internal static class SpawnerRespawn
    {
        // Only a spawner that has already spawned and has no timer of its own
        // gets the configured minutes, for camps or dungeons as it stands.
        internal static void Arm(global::CreatureSpawner spawner)
        {
            RespawnRules rules = RuleState.Active.Respawn;
            // Nothing changes unless camps or dungeons are enabled.
            if (!rules.Camps && !rules.Dungeons) return;
            // A positive timer is the spawner's own and is kept. A spawner that has not spawned
            // yet is checked again from the Spawn postfix.
            if (spawner == null || spawner.m_respawnTimeMinuts > 0f || !spawner.HasSpawned()) return;

            float minutes = rules.MinutesFor(InDungeon(spawner));
            // A configured value of zero or below leaves the spawner without a timer.
            if (minutes > 0f) spawner.m_respawnTimeMinuts = minutes;
        }

        internal static bool InDungeon(UnityEngine.Component spawner)
            => Character.InInterior(spawner.transform.position);
    }

    [HarmonyPatch(typeof(global::CreatureSpawner), nameof(global::CreatureSpawner.Awake))]
    public static class SpawnerRespawnPatch
    {
        static void Postfix(global::CreatureSpawner __instance)
            => Guard.Run<global::CreatureSpawner>("CreatureSpawner.Awake respawn", SpawnerRespawn.Arm, __instance);
    }

    /// <summary>
    /// Awake covers spawners that have already spawned, and Spawn covers the first spawn of new
    /// ones.
    /// </summary>
    [HarmonyPatch(typeof(global::CreatureSpawner), nameof(global::CreatureSpawner.Spawn))]
    public static class SpawnerFirstSpawnPatch
    {
        static void Postfix(global::CreatureSpawner __instance)
            => Guard.Run<global::CreatureSpawner>("CreatureSpawner.Spawn respawn", SpawnerRespawn.Arm, __instance);
    }
}
