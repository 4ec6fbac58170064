/*
 * Holds the luck counters for one local player in one world and keeps them in step with that
 * player's custom data. Attributed mode keeps a named counter table, writes it under a per-world
 * key and publishes it on the player's network object. LocalPersisted mode instead swaps the
 * game's static pseudo counter dictionary for a "machine" dictionary, saves it under a native key,
 * and keeps a side table of prefab names so hashed buckets can be mapped back. Writes are refused
 * whenever the loaded text could not be re-emitted without loss. Clear resets everything and bumps
 * Revision, which invalidates any pending NativeSaveScope. Calls wait while a death admission is
 * unsettled.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Integration;
using ZalraRia.Wildblood.Luck;
using ZalraRia.Wildblood.Runtime;
namespace ZalraRia.Wildblood.AdoptedLuck;

internal static class StorageManager
{
    /// <summary>
    /// Identity of the loaded player; all per-session fields below describe this player and
    /// loadedWorld.
    /// </summary>
    private static Player loadedPlayer;
    /// <summary>
    /// Named counter table parsed from custom data. TryGetTable hands out this same reference, so
    /// changes made through it change the stored counters.
    /// </summary>
    private static LuckTable counters = new();
    /// <summary>
    /// Incremented on every effective Clear, so older save scopes can detect that state was
    /// replaced.
    /// </summary>
    internal static long Revision { get; private set; }
    internal static bool IsLoaded => loadedPlayer != null;
    internal static bool IsLoadedFor(Player player) => ReferenceEquals(loadedPlayer, player);
    private static long loadedWorld;
    private static long loadedPlayerId;
    private static LuckMode loadedMode;
    private static bool nativeNamesWritable;
    /// <summary>
    /// Records one temporary swap of the game's pseudo counter dictionary, so it can be undone
    /// after a native load or save.
    /// </summary>
    internal sealed class NativeSaveScope
    {
        private readonly Dictionary<int, int> previous;
        private readonly Dictionary<int, int> native;
        private readonly long revision;

        internal NativeSaveScope(Dictionary<int, int> previous, Dictionary<int, int> native)
        {
            this.previous = previous;
            this.native = native;
            revision = Revision;
        }

        internal void Restore()
        {
            // The swap is undone only if nothing was cleared since and the game still holds the
            // dictionary this scope installed, so a newer assignment is never overwritten.
            if (revision == Revision && ReferenceEquals(CharacterDrop.s_pseudoCounter, native))
                CharacterDrop.s_pseudoCounter = previous;
        }
    }
    /// <summary>
    /// True while machineCounters is installed in place of the game's dictionary, which is then
    /// kept in nativeCounters.
    /// </summary>
    private static bool ownsMachineCounters;
    private static Dictionary<int, int> nativeCounters;
    private static Dictionary<int, int> machineCounters;
    private static bool nativeWritable;
    /// <summary>
    /// Names for hashed machine buckets; in use only while nativeNamesWritable is true.
    /// </summary>
    private static LuckTable nativeNames = new();
    internal static string GetStorageKey(long worldUid) => LuckCodec.StorageKey(worldUid);
    /// <summary>
    /// Invariant culture keeps the key stable across locales; world 123 gives
    /// "wildblood.luck.native.123".
    /// </summary>
    internal static string GetNativeStorageKey(long worldUid) => "wildblood.luck.native." + worldUid.ToString(CultureInfo.InvariantCulture);
    internal static string GetNativeNamesKey(long worldUid) => "wildblood.luck.native.names." + worldUid.ToString(CultureInfo.InvariantCulture);
    internal static LuckMode CurrentMode
    {
        get
        {
            var settings = Plugin.Settings;
            // Without settings or a zone system the mode is Off, which also turns persistence off.
            if (settings is null || ZoneSystem.instance == null) return LuckMode.Off;
            return LuckPolicy.Mode(WildbloodModules.Active(WildbloodModule.Luck),
                settings.Get(WildbloodSettings.Luck.PersistCounters),
                settings.Get(WildbloodSettings.Luck.AttributeToKiller),
                ZoneSystem.instance.GetGlobalKey(GlobalKeys.PseudoCounterOff),
                WildbloodModules.ProductActive(out _));
        }
    }
    internal static bool IsPersistenceEnabled
    {
        get
        {
            var mode = CurrentMode;
            return mode == LuckMode.Attributed || mode == LuckMode.LocalPersisted;
        }
    }


    /// <summary>
    /// False when the stored text cannot be re-emitted losslessly; named writes and publishing are
    /// then refused.
    /// </summary>
    private static bool writable;
    private static bool hasLoggedNullCustomDataError;
    private static bool LocalWorld(Player player, long worldUid) => player != null && player == Player.m_localPlayer && ZNet.instance != null &&
        ZNet.m_world is not null && ZNet.instance.GetWorldUID() == worldUid;
    internal static void LoadFromCustomData(Player player, long worldUid)
    {
        // Skips loading while this player and world are held by death admission, or while an
        // unsettled admission belongs to a different loaded player or world.
        if (LuckDeathAdmission.Holds(player, worldUid) ||
            (LuckDeathAdmission.HasUnsettled && (!ReferenceEquals(loadedPlayer, player) || loadedWorld != worldUid))) return;
        if (!LocalWorld(player, worldUid) || !IsPersistenceEnabled || !LuckDeathAdmission.MayLoadCounter(player, worldUid)) return;
        LoadPlayerData(player, worldUid);
    }

    /// <summary>
    /// Parses and checks the stored text before Clear wipes the old session, then commits the
    /// fields together. In LocalPersisted mode it also installs the machine counters.
    /// </summary>
    private static void LoadPlayerData(Player player, long worldUid, bool importLegacy = true)
    {
        if (player.m_customData is null)
        {
            // Clear resets the logged flag, so it is read first; the error is logged once until a
            // load succeeds.
            var wasLogged = hasLoggedNullCustomDataError;
            Clear();
            if (!wasLogged)
                Plugin.NativeLogger?.LogError("Player custom data is unavailable; luck counters were not loaded or saved.");
            hasLoggedNullCustomDataError = true;
            return;
        }
        hasLoggedNullCustomDataError = false;
        // Recovery paths pass false so that only the canonical stored image is used.
        if (importLegacy)
            LuckCodec.ImportOnce(player.m_customData, worldUid);
        player.m_customData.TryGetValue(GetStorageKey(worldUid), out var text);
        var loaded = LuckCodec.Parse(text);
        var formatWritable = CanPreserveFormat(text);
        Clear();
        loadedPlayer = player;
        loadedPlayerId = player.GetPlayerID();
        loadedWorld = worldUid;
        loadedMode = CurrentMode;
        counters = loaded;
        writable = formatWritable;
        if (!writable)
            Plugin.NativeLogger?.LogWarning("Luck data contains unsupported or malformed entries; original character data is retained and writes are refused.");
        if (loadedMode == LuckMode.LocalPersisted) LoadMachineCounters(player);
        Publish(player);
    }

    /// <summary>
    /// Text is writable only if the codec accepts its format and every parsed entry converts to a
    /// hashed counter using the prefab's stable hash code.
    /// </summary>
    internal static bool CanPreserveFormat(string text) =>
        LuckCodec.CanPreserveFormat(text) && NativeLuckCounters.TryConvert(LuckCodec.Parse(text), p => p.GetStableHashCode(), out _);

    internal static void EnsureLoaded(Player player, long worldUid)
    {
        // While settlement is pending, a different player or world is ignored instead of replacing
        // the loaded state.
        if (LuckDeathAdmission.HasUnsettled && loadedPlayer != null &&
            (!ReferenceEquals(loadedPlayer, player) || loadedWorld != worldUid)) return;
        if (!LocalWorld(player, worldUid) || !IsPersistenceEnabled) return;
        if (!ReferenceEquals(loadedPlayer, player) || loadedWorld != worldUid)
        {
            LoadFromCustomData(player, worldUid);
            return;
        }
        // For the same player and world, a mode change writes back and releases machine counters
        // before installing them again if the new mode needs them.
        if (loadedMode != CurrentMode)
        {
            if (ownsMachineCounters)
            {
                WriteMachineCounters(player);
                ReleaseMachineCounters();
            }
            loadedMode = CurrentMode;
            if (loadedMode == LuckMode.LocalPersisted) LoadMachineCounters(player);
        }
        // Publishing has no effect outside Attributed mode.
        Publish(player);
    }

    private static void LoadMachineCounters(Player player)
    {
        var hasNative = player.m_customData.TryGetValue(GetNativeStorageKey(loadedWorld), out var text);
        // Prefers saved native counters. Failing that, it converts the named table, but only when
        // that table is itself writable.
        if (hasNative) nativeWritable = NativeLuckCounters.TryParse(text, out machineCounters);
        else nativeWritable = writable && NativeLuckCounters.TryConvert(counters, p => p.GetStableHashCode(), out machineCounters);
        // On failure the game's own dictionary stays installed and nothing native will be written.
        if (!nativeWritable)
        {
            machineCounters = null;
            Plugin.NativeLogger?.LogWarning("Luck native data cannot be converted without loss; original data and native counters are retained.");
            return;
        }
        // The game's dictionary is kept so ReleaseMachineCounters and SuspendForNativeSave can put
        // it back.
        nativeCounters = CharacterDrop.s_pseudoCounter;
        CharacterDrop.s_pseudoCounter = machineCounters;
        ownsMachineCounters = true;
        nativeNames = new();
        nativeNamesWritable = true;
        // A stored name table is used only if it can be rewritten losslessly. With no names and no
        // native counters, names are seeded from the named counters through a write and parse.
        if (player.m_customData.TryGetValue(GetNativeNamesKey(loadedWorld), out var names))
        {
            nativeNamesWritable = CanPreserveFormat(names);
            if (nativeNamesWritable) nativeNames = LuckCodec.Parse(names);
        }
        else if (!hasNative) nativeNames = LuckCodec.Parse(LuckCodec.Write(counters));
    }

    private static void WriteMachineCounters(Player player)
    {
        // Nothing is written unless the game still uses this dictionary, since only then does it
        // hold the live counts.
        if (!nativeWritable || !ownsMachineCounters || player.m_customData is null ||
            !ReferenceEquals(CharacterDrop.s_pseudoCounter, machineCounters)) return;
        player.m_customData[GetNativeStorageKey(loadedWorld)] = NativeLuckCounters.Write(machineCounters);
        // An empty or unwritable name table leaves any existing names key untouched.
        if (nativeNamesWritable && nativeNames.Count > 0) player.m_customData[GetNativeNamesKey(loadedWorld)] = LuckCodec.Write(nativeNames);
    }

    /// <summary>
    /// Pairs each known name with its live machine count and succeeds only if the result converts
    /// back to hashed form without loss. Outside machine mode it returns an empty table and false.
    /// </summary>
    internal static bool TryNativeNames(out LuckTable table)
    {
        table = new();
        if (!ownsMachineCounters || !nativeNamesWritable || machineCounters is null) return false;
        foreach (var entry in nativeNames.Entries)
            if (machineCounters.TryGetValue(NativeLuckCounters.Bucket(entry.Prefab.GetStableHashCode(), entry.Chance), out var count))
                table.Set(entry.Prefab, entry.Chance, count);
        return NativeLuckCounters.TryConvert(table, p => p.GetStableHashCode(), out _);
    }

    internal static void StoreNativeNames(LuckTable table)
    {
        if (!ownsMachineCounters || !nativeNamesWritable) return;
        // Entries overwrite existing names for the same prefab and chance; nothing is removed.
        foreach (var entry in table.Entries) nativeNames.Set(entry.Prefab, entry.Chance, entry.Counter);
    }

    private static void ReleaseMachineCounters()
    {
        // The saved game dictionary is restored when the machine counters are installed, either
        // directly or as the drop patch's current process counters. Otherwise the drop patch's
        // process counters are reinstated when it owns the current ones.
        if (ownsMachineCounters && (ReferenceEquals(CharacterDrop.s_pseudoCounter, machineCounters) ||
            (CharacterDropPatch.OwnsCurrentCounters && ReferenceEquals(CharacterDropPatch.ProcessCounters, machineCounters))))
            CharacterDrop.s_pseudoCounter = nativeCounters;
        else if (CharacterDropPatch.OwnsCurrentCounters)
            CharacterDrop.s_pseudoCounter = CharacterDropPatch.ProcessCounters;
        ownsMachineCounters = false;
        machineCounters = null;
        nativeCounters = null;
        nativeWritable = false;
        nativeNames = new();
        nativeNamesWritable = false;
    }

    /// <summary>
    /// Picks the dictionary the game should see during its own load or save: the saved native one
    /// in machine mode, else the drop patch's process counters.
    /// </summary>
    internal static NativeSaveScope SuspendForNativeSave()
    {
        var native = ownsMachineCounters ? nativeCounters : CharacterDropPatch.ProcessCounters;
        // Null means no swap was made, so the caller's finalizer does nothing.
        if (native is null || ReferenceEquals(CharacterDrop.s_pseudoCounter, native)) return null;
        var previous = CharacterDrop.s_pseudoCounter;
        CharacterDrop.s_pseudoCounter = native;
        return new(previous, native);
    }

    private static void WriteCustomData(Player player)
    {
        if (!writable || player.m_customData is null)
            return;
        var key = GetStorageKey(loadedWorld);
        // An empty table removes the key instead of saving an empty string.
        if (counters.Count == 0) player.m_customData.Remove(key);
        else player.m_customData[key] = LuckCodec.Write(counters);
    }

    internal static void SaveToCustomData(Player player, long worldUid)
    {
        if (!LocalWorld(player, worldUid) || !IsPersistenceEnabled) return;
        // Loading first allows a save to be the first call for a player; the identity check then
        // catches a load that was refused.
        EnsureLoaded(player, worldUid);
        if (!ReferenceEquals(loadedPlayer, player) || loadedWorld != worldUid) return;
        // In LocalPersisted mode only the native key is written, and the named key keeps its
        // previous text.
        if (loadedMode == LuckMode.LocalPersisted) WriteMachineCounters(player);
        else WriteCustomData(player);
        Publish(player);
    }

    /// <summary>
    /// Same as SaveToCustomData; it exists as a second entry point.
    /// </summary>
    internal static void UpdateMemoryCache(Player player, long worldUid) => SaveToCustomData(player, worldUid);

    internal static bool TryGetTable(Player player, long worldUid, out LuckTable table)
    {
        table = null;
        EnsureLoaded(player, worldUid);
        // The table is handed out only when it may be written back without loss.
        if (!LocalWorld(player, worldUid) || !IsPersistenceEnabled || !writable || !ReferenceEquals(loadedPlayer, player) || loadedWorld != worldUid) return false;
        table = counters; return true;
    }

    /// <summary>
    /// Serializes the loaded counters for a decision. The text is still set when the check fails,
    /// for example a 5000-byte image returns false.
    /// </summary>
    internal static bool TryDecisionImage(Player player, long worldUid, out string image)
    {
        image = "";
        if (!LocalWorld(player, worldUid)) return false;
        if (!ReferenceEquals(loadedPlayer, player) || loadedWorld != worldUid) EnsureLoaded(player, worldUid);
        if (!writable || !ReferenceEquals(loadedPlayer, player) || loadedWorld != worldUid) return false;
        image = LuckCodec.Write(counters);
        // The 4096-byte UTF-8 limit matches the one CommitDecision enforces on the new image.
        return System.Text.Encoding.UTF8.GetByteCount(image) <= 4096 && CanPreserveFormat(image);
    }

    /// <summary>
    /// Builds a decision image to recover a retained operation. It requires an owned, valid local
    /// player whose profile ID matches and is not zero, a death admission session for this world,
    /// Attributed mode without machine counters, and a ledger that matches this store and the
    /// current owner epoch. The retained grant must come from a different epoch and target this
    /// world and player.
    /// </summary>
    internal static bool TryRecoveryImage(Player player, long worldUid, LuckDecisionLedger ledger,
        LuckRetainedOperation retained, out string image)
    {
        image = "";
        if (!LocalWorld(player, worldUid) || player.m_nview == null || !player.m_nview.IsValid() ||
            !player.m_nview.IsOwner() || player.m_customData is null || Game.instance == null ||
            Game.instance.GetPlayerProfile()?.GetPlayerID() != player.GetPlayerID() ||
            player.GetPlayerID() == 0 || !LuckDeathAdmission.Session(out var sessionWorld, out _) ||
            sessionWorld != worldUid || CurrentMode != LuckMode.Attributed || ownsMachineCounters ||
            !ledger.MatchesStore(worldUid, player.GetPlayerID()) ||
            ledger.OwnerEpoch != LuckDeathAdmission.CurrentOwnerEpoch ||
            retained.Grant.OwnerEpoch == ledger.OwnerEpoch ||
            retained.Grant.Request.World != worldUid || retained.Grant.Request.Player != player.GetPlayerID()) return false;
        // The retained operation must appear in the ledger with the same request ID and the same
        // grant and result digests.
        if (!ledger.RetainedOperations().Any(o => o.Grant.Request.Id == retained.Grant.Request.Id &&
            o.GrantDigest == retained.GrantDigest && o.ResultDigest == retained.ResultDigest)) return false;
        var storedImage = player.m_customData.TryGetValue(GetStorageKey(worldUid), out var stored) ? stored : "";
        // The stored text must equal either the grant's base image or its final result, meaning
        // the operation either did not apply or fully applied.
        if (retained.Result is null || (storedImage != retained.Grant.BaseImage && storedImage != retained.Result.FinalImage)) return false;
        // Already-loaded state may belong to another object for the same player ID, but it must
        // not describe another world, player ID or mode.
        if (loadedPlayer is not null)
        {
            if (loadedWorld != worldUid || loadedPlayerId != player.GetPlayerID() || loadedMode != LuckMode.Attributed) return false;
        }
        if (!ReferenceEquals(loadedPlayer, player) || loadedWorld != worldUid)
        {
            player.m_customData.TryGetValue(GetStorageKey(worldUid), out var canonical);
            // The stored text is reloaded without legacy import, and only if it can be written
            // back unchanged.
            if (!CanPreserveFormat(canonical)) return false;
            LoadPlayerData(player, worldUid, importLegacy: false);
        }
        return TryDecisionImage(player, worldUid, out image);
    }

    /// <summary>
    /// Validates a counter plan against the stored image and against any loaded in-memory counters,
    /// then against the final decision image as well.
    /// </summary>
    internal static bool TryRecoveryChainImage(Player player, long worldUid, LuckDecisionLedger ledger,
        LuckCounterPlan plan, out string image)
    {
        image = "";
        if (!LocalWorld(player, worldUid) || player.m_nview == null || !player.m_nview.IsValid() ||
            !player.m_nview.IsOwner() || player.m_customData is null || Game.instance == null ||
            Game.instance.GetPlayerProfile()?.GetPlayerID() != player.GetPlayerID() ||
            player.GetPlayerID() == 0 || !LuckDeathAdmission.Session(out var sessionWorld, out _) ||
            sessionWorld != worldUid || CurrentMode != LuckMode.Attributed || ownsMachineCounters ||
            !ledger.MatchesStore(worldUid, player.GetPlayerID()) ||
            ledger.OwnerEpoch != LuckDeathAdmission.CurrentOwnerEpoch ||
            plan.World != worldUid || plan.Player != player.GetPlayerID()) return false;
        var storedImage = player.m_customData.TryGetValue(GetStorageKey(worldUid), out var stored) ? stored : "";
        if (!ledger.ValidateCounterPlan(plan, storedImage) || !CanPreserveFormat(storedImage)) return false;
        if (loadedPlayer is not null)
        {
            if (loadedWorld != worldUid || loadedPlayerId != player.GetPlayerID() || loadedMode != LuckMode.Attributed) return false;
            if (!writable || !ledger.ValidateCounterPlan(plan, LuckCodec.Write(counters))) return false;
        }
        if (!ReferenceEquals(loadedPlayer, player) || loadedWorld != worldUid) LoadPlayerData(player, worldUid, importLegacy: false);
        return TryDecisionImage(player, worldUid, out image) &&
            ledger.ValidateCounterPlan(plan, image);
    }

    internal static bool CommitDecision(Player player, long worldUid, string before, string after)
    {
        // The current image may already equal after, so a replayed commit succeeds without
        // changing anything. Any other state is rejected, as is an after image that is
        // unpreservable, over 4096 bytes, or not owned locally.
        if (!TryDecisionImage(player, worldUid, out var current) || (current != before && current != after) ||
            !CanPreserveFormat(after) || System.Text.Encoding.UTF8.GetByteCount(after) > 4096 ||
            player.m_nview == null || !player.m_nview.IsValid() || !player.m_nview.IsOwner()) return false;
        counters = LuckCodec.Parse(after);
        WriteCustomData(player);
        // Publishing as a decision skips the mode check, so the commit is published even if the
        // mode changed.
        Publish(player, decision: true);
        // Success requires both a round-trip re-serialization and the stored string to equal
        // after; an empty table is stored as the key's absence, read back as "".
        if (LuckCodec.Write(counters) != after) return false;
        return (player.m_customData.TryGetValue(GetStorageKey(worldUid), out var text) ? text : "") == after;
    }

    private static void Publish(Player player, bool decision = false)
    {
        // Ordinary publishing needs Attributed as both the loaded and current mode; a decision
        // only needs writable counters and an owned view.
        if ((!decision && (loadedMode != LuckMode.Attributed || CurrentMode != LuckMode.Attributed)) || !writable)
            return;
        var nview = player.m_nview;
        if (nview == null || !nview.IsValid() || !nview.IsOwner())
            return;
        var zdo = nview.GetZDO();
        if (zdo is not null)
        {
            // The published counters are limited to LuckCodec.PublishBytes and sent with the world
            // ID and protocol markers.
            zdo.Set("wildblood.luck", LuckCodec.Publish(counters, LuckCodec.PublishBytes));
            zdo.Set(LuckAttributionRuntime.WorldKey, loadedWorld);
            zdo.Set(LuckAttributionRuntime.PityProtocolKey, 1);
            zdo.Set(LuckDeathAdmission.ProtocolKey, 1);
        }
    }

    internal static void Clear()
    {
        // Nothing is cleared while a death admission is unsettled, so settlement still finds its
        // loaded player and table.
        if (LuckDeathAdmission.HasUnsettled) return;
        ReleaseMachineCounters();
        // Bumping the revision stops any outstanding NativeSaveScope from swapping its old
        // dictionary back.
        Revision++;
        loadedPlayer = null;
        loadedWorld = loadedPlayerId = 0L;
        loadedMode = LuckMode.Off;
        counters = new();
        writable = false;
        ownsMachineCounters = false;
        hasLoggedNullCustomDataError = false;
    }
}
