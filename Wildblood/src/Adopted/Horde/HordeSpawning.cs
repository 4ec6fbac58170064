/*
 * Makes natural spawns larger and tags what they create as wild. Around
 * SpawnSystem.UpdateSpawnList the prefix grows the spawn groups and the finalizer undoes that
 * growth, even when the game's method throws. Around SpawnSystem.Spawn a static flag is set for
 * non-event spawns and its previous value is put back afterwards. Character.Awake runs inside that
 * call, so creatures made there see the flag and get a wild mark on their ZDO.
 */
using ZalraRia.Wildblood.AdoptedCm;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Integration;
using ZalraRia.Wildblood.Runtime;
using HarmonyLib;

namespace ZalraRia.Wildblood.Adopted.Horde;

internal static class HordeSettings
{
    /// <summary>
    /// Every condition must hold; Available alone gates the wild tagging, while Enabled also needs
    /// the Horde module active and gates group growth.
    /// </summary>
    internal static bool Available =>
        Plugin.NativeRulesReady &&
        NativeModifierRules.Ready &&
        WildbloodModules.ProductActive(out _) && Plugin.Settings != null &&
        Plugin.Settings.Get<bool>(WildbloodSettings.General.Enabled) &&
        !WildbloodModules.StepAside.SteppedAside(WildbloodModule.Horde);

    internal static bool Enabled => Available && WildbloodModules.Active(WildbloodModule.Horde);

    /// <summary>
    /// Without settings the fallbacks are 2 for spawns, 0.65 for health and 0.75 for attack.
    /// </summary>
    internal static float Spawns =>
        Plugin.Settings?.Get<float>(WildbloodSettings.Horde.SpawnMultiplier) ?? 2f;
    internal static float Health =>
        Plugin.Settings?.Get<float>(WildbloodSettings.Horde.HealthMultiplier) ?? 0.65f;
    internal static float Attack =>
        Plugin.Settings?.Get<float>(WildbloodSettings.Horde.AttackMultiplier) ?? 0.75f;
}

[HarmonyPatch]
internal static class HordeSpawnPatch
{
    // The list pass grows the natural groups. The finalizer outlasts
    // exceptions, so a list of groups is never left grown.
    [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawnList")]
    [HarmonyPrefix]
    private static void BeforeList(System.Collections.Generic.List<SpawnSystem.SpawnData> spawners, bool eventSpawners, out HordeGroups.Pass __state)
    {
        // A null state tells the finalizer there is nothing to restore.
        __state = null;
        if (!SpawnListPass.HordeGrows(eventSpawners, spawners != null, HordeSettings.Enabled, HordeSettings.Spawns, CreatureSpawnBlocker.CurrentListSkipsOriginal)) return;
        // If Grow throws, the exception is reported and swallowed, and __state stays null so the
        // game's method still runs.
        try { __state = HordeGroups.Grow(spawners, HordeSettings.Spawns); }
        catch (System.Exception exception) { global::ZalraRia.Wildblood.AdoptedLibs.PatchGuard.Guard.Report(exception, "SpawnSystem.UpdateSpawnList horde"); }
    }

    [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawnList")]
    [HarmonyFinalizer]
    private static System.Exception AfterList(System.Exception __exception, HordeGroups.Pass __state)
    {
        // Returning __exception leaves the game's own exception, if any, unchanged.
        __state?.Restore();
        return __exception;
    }

    // What the game decided to spawn is read inside its own call.
    [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
    [HarmonyPrefix]
    private static void BeforeSpawn(bool eventSpawner, out bool __state)
    {
        // Event spawns never set the flag; the previous value is kept so nested Spawn calls unwind
        // correctly.
        __state = WildSpawn.Begin(HordeSettings.Available && !eventSpawner);
    }

    [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
    [HarmonyFinalizer]
    private static System.Exception AfterSpawn(System.Exception __exception, bool __state)
    {
        // Runs even when Spawn throws, so the flag cannot stay set past the call.
        WildSpawn.End(__state);
        return __exception;
    }

    // A creature the spawn makes wakes inside the game's call, while the flag still holds.
    [HarmonyPatch(typeof(Character), "Awake")]
    [HarmonyPostfix]
    private static void Woke(Character __instance) => Guard.Run("Character.Awake wild tag", WildSpawn.Notice, __instance);
}

internal static class WildSpawn
{
    /// <summary>
    /// True only between Begin and the matching End.
    /// </summary>
    private static bool _wild;

    public static bool Begin(bool wild)
    {
        var was = _wild;
        _wild = wild;
        return was;
    }

    public static void End(bool was) => _wild = was;

    public static void Notice(Character character)
    {
        // Players, bosses and protected creatures are never tagged.
        if (!_wild || !HordeSettings.Available || character.IsPlayer() || character.IsBoss() ||
            ProtectedCreatures.IsProtected(character.gameObject)) return;
        var view = character.m_nview;
        var zdo = view != null ? view.GetZDO() : null;
        // Only the owner of the network view writes the mark; with no view or no ZDO nothing is
        // stored.
        if (zdo != null && view.IsOwner()) WildTag.Mark(zdo);
    }
}
