/*
 * Hooks player load, save and spawn so the game's native save and load always run against the
 * game's own pseudo counter dictionary, while luck counters are read from or written to the
 * player's custom data around them. Each finalizer restores whatever dictionary was swapped in,
 * even when the patched method throws.
 */
using ZalraRia.Wildblood.Luck;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Wildblood.AdoptedLuck;

[HarmonyPatch(typeof(Player), "Load")]
internal static class PlayerLoadPatch
{
    private static void Prefix(Player __instance, out StorageManager.NativeSaveScope __state)
    {
        // The swap happens before Clear, so Clear's revision bump makes the finalizer leave the
        // native dictionary in place when state was actually cleared.
        __state = StorageManager.SuspendForNativeSave();
        if (__instance == Player.m_localPlayer || StorageManager.IsLoadedFor(__instance))
            StorageManager.Clear();
    }

    private static void Postfix(Player __instance)
    {
        if (!StorageManager.IsPersistenceEnabled) return;
        if (__instance == Player.m_localPlayer && ZNet.instance != null && ZNet.m_world is not null)
        {
            StorageManager.LoadFromCustomData(__instance, ZNet.instance.GetWorldUID());
        }
    }

    /// <summary>
    /// The exception is returned unchanged, so Harmony rethrows it after the restore.
    /// </summary>
    private static System.Exception Finalizer(System.Exception __exception, StorageManager.NativeSaveScope __state)
    {
        __state?.Restore();
        return __exception;
    }
}

[HarmonyPatch(typeof(Player), "Save")]
internal static class PlayerSavePatch
{
    private static void Prefix(Player __instance, out StorageManager.NativeSaveScope __state)
    {
        // Null tells the finalizer there is nothing to restore if no swap takes place.
        __state = null;
        if (StorageManager.IsPersistenceEnabled && __instance == Player.m_localPlayer &&
            ZNet.instance != null && ZNet.m_world is not null)
        {
            // Luck data is written first, while the game still holds the machine counters, because
            // WriteMachineCounters writes only when that reference is current.
            StorageManager.SaveToCustomData(__instance, ZNet.instance.GetWorldUID());
        }
        // Only after that are the native counters swapped in, so the game's own save stores its
        // counters and not these.
        __state = StorageManager.SuspendForNativeSave();
    }

    private static System.Exception Finalizer(System.Exception __exception, StorageManager.NativeSaveScope __state)
    {
        __state?.Restore();
        return __exception;
    }
}

[HarmonyPatch(typeof(Player), "OnSpawned")]
internal static class PlayerSpawnPatch
{
    private static void Postfix(Player __instance)
    {
        if (!StorageManager.IsPersistenceEnabled) return;
        if (__instance == Player.m_localPlayer && ZNet.instance != null && ZNet.m_world is not null)
        {
            // Spawn may follow a load that was refused or a change of mode, so the state is
            // reconciled again here.
            StorageManager.EnsureLoaded(__instance, ZNet.instance.GetWorldUID());
        }
    }
}
