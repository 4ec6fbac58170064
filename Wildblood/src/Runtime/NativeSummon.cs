/*
 * Makes boss-offering payments survive crashes by recording each one in a per-world, per-player
 * journal file before the inventory changes. NativeSummonIdentity gives world objects (ZDOs)
 * lasting string aliases, stored in their own data. NativeSummonPayment.Pay checks the altar bowl
 * and the player, builds the after-payment inventory image, prepares a journal record and commits
 * it through a DurableInventoryParticipant. Tick replays unfinished journals. NativeSummonReceipts
 * caches the receipt flags in the player's custom data, and NativeSummonInventory is the store the
 * participant commits through. While a payment is unresolved, the static held fields expose its
 * inventory through Held.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;
using System.Text;
using BepInEx;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Wildblood.Adopted.Transfers;
using ZalraRia.Wildblood.Transfers;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Wildblood.Runtime;

/// <summary>
/// Keeps aliases in session memory; they last only because Enlist writes them into the ZDO under
/// Key.
/// </summary>
static class NativeSummonIdentity
{
    internal const string Key = "wildblood.summon.identity";

    /// <summary>
    /// Maps each alias to the ZDO that most recently registered it; the entry can go stale after
    /// that ZDO is removed.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, ZDO> aliases = new System.Collections.Generic.Dictionary<string, ZDO>(StringComparer.Ordinal);
    /// <summary>
    /// Keeps the ZDOID seen at registration so Destroyed still works after the ZDO itself is gone.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, ZDOID> lastSeen = new System.Collections.Generic.Dictionary<string, ZDOID>(StringComparer.Ordinal);
    /// <summary>
    /// Aliases that Enlist created in this session, not ones read back from stored data.
    /// </summary>
    static readonly System.Collections.Generic.HashSet<string> fresh = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// Builds the alias as user and object id in invariant culture, e.g. UserID 123 and ID 45 give
    /// "123:45", with no grouping separators.
    /// </summary>
    internal static string Raw(ZDOID id) => id.UserID.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + id.ID.ToString(System.Globalization.CultureInfo.InvariantCulture);

    internal static string Id(ZDOID id)
    {
        // Falls back to the raw form when the ZDO is not loaded or carries no stored alias.
        string stored = ZDOMan.instance.GetZDO(id)?.GetString(Key, "") ?? "";
        return stored.Length != 0 ? stored : Raw(id);
    }

    /// <summary>
    /// Reuses a stored alias when there is one; otherwise it stamps the current raw uid into the
    /// ZDO as its lasting alias.
    /// </summary>
    internal static string Enlist(ZDO zdo)
    {
        string alias = zdo.GetString(Key, "");
        if (alias.Length != 0) { Register(alias, zdo); return alias; }
        alias = Raw(zdo.m_uid);
        // Registering before Set means a format or conflict throw leaves the ZDO unstamped.
        Register(alias, zdo);
        zdo.Set(Key, alias);
        fresh.Add(alias);
        return alias;
    }

    static void Register(string alias, ZDO zdo)
    {
        // Needs exactly two parts: a signed long, then a nonzero uint parsed with
        // NumberStyles.None, so signs and spaces are rejected.
        string[] parts = alias.Split(':', StringSplitOptions.None);
        if (parts.Length != 2 || !long.TryParse(parts[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out _)
            || !uint.TryParse(parts[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out uint id) || id == 0u)
            throw new InvalidDataException("Invalid persisted summon identity.");
        // A conflict counts only if the other ZDO is still live in ZDOMan and still carries this
        // alias; stale entries are simply overwritten.
        if (aliases.TryGetValue(alias, out ZDO existing) && existing != zdo && ZDOMan.instance.GetZDO(existing.m_uid) == existing && existing.GetString(Key, "") == alias)
            throw new InvalidDataException("Conflicting persisted summon identities.");
        aliases[alias] = zdo;
        lastSeen[alias] = zdo.m_uid;
    }

    /// <summary>
    /// Registers every loaded ZDO that has an alias; one malformed or duplicated alias throws and
    /// ends the scan.
    /// </summary>
    internal static void Scan()
    {
        foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
        {
            string alias = zdo.GetString(Key, "");
            if (alias.Length != 0) Register(alias, zdo);
        }
    }

    internal static ZDO Find(string alias)
    {
        if (!aliases.TryGetValue(alias, out ZDO zdo)) return null;
        // Returns null if the registered ZDO was removed or replaced in ZDOMan, or if its stored
        // alias has since changed.
        if (ZDOMan.instance.GetZDO(zdo.m_uid) != zdo || zdo.GetString(Key, "") != alias) return null;
        return zdo;
    }

    internal static bool Fresh(string alias) => fresh.Contains(alias);

    /// <summary>
    /// True only when the last seen id is missing from ZDOMan and listed among dead ZDOs, so an
    /// unloaded object is not reported as destroyed.
    /// </summary>
    internal static bool Destroyed(string alias) => lastSeen.TryGetValue(alias, out ZDOID id) && ZDOMan.instance.GetZDO(id) == null && ZDOMan.instance.m_deadZDOs.ContainsKey(id);

    internal static void Reset()
    {
        aliases.Clear(); lastSeen.Clear(); fresh.Clear();
    }
}

/// <summary>
/// Keeps all payment state in static fields, so one local player has at most one held payment at a
/// time.
/// </summary>
static class NativeSummonPayment
{
    /// <summary>
    /// heldInventory, heldPlayer, heldWorld and heldSource together name the inventory locked by an
    /// unresolved payment and the source that locked it.
    /// </summary>
    static Inventory heldInventory;
    static string heldSource = "";
    static Player heldPlayer;
    static long heldWorld;
    /// <summary>
    /// Stops Pay from re-entering itself, since Pay calls Tick and a commit may call back in.
    /// </summary>
    static bool paying;
    /// <summary>
    /// Holds the receipts Context whose journals were fully recovered; null forces a rescan.
    /// </summary>
    static object scannedContext;
    static float nextRecovery;

    /// <summary>
    /// Replays leftover journals for the current world and player, at most once every 2 seconds and
    /// only when the receipt cache has changed.
    /// </summary>
    internal static void Tick()
    {
        if (!NativeSummonReceipts.Refresh()) return;
        if (scannedContext == NativeSummonReceipts.Context || Time.unscaledTime < nextRecovery) return;
        nextRecovery = Time.unscaledTime + 2f;
        var player = Player.m_localPlayer;
        var inventory = player.GetInventory();
        long world = ZNet.instance.GetWorldUID();
        string actor = player.GetPlayerID().ToString(System.Globalization.CultureInfo.InvariantCulture);
        string root = Path.Combine(BepInEx.Paths.BepInExRootPath, "Wildblood.boss-offerings", world.ToString(System.Globalization.CultureInfo.InvariantCulture), actor);
        // No journal directory means nothing to recover, so this context is marked scanned.
        if (!Directory.Exists(root)) { scannedContext = NativeSummonReceipts.Context; return; }
        // Recovery waits while any other transfer holds this inventory.
        if (NativeSummonDelivery.Held(inventory) || NativeRaidChest.Held(inventory) || TheftTransfers.RawHeld(inventory) || TheftInventoryGuards.ForeignHeld(inventory, true)) return;
        // Holding under "recovery" makes Pay refuse every other source until the scan finishes.
        Hold(player, inventory, world, "recovery");
        try
        {
            // Taking 4097 finds an overflow past 4096 files without listing the whole directory.
            string[] paths = Directory.EnumerateFiles(root, "*.wal").Take(4097).ToArray();
            if (paths.Length > 4096) throw new InvalidDataException("Summon payment recovery file bound.");
            foreach (string path in paths)
            {
                using var entries = new InventoryDecisionJournal(path, 1, true);
                // SingleOrDefault throws on more than one record, which lands in the catch and
                // keeps the hold.
                InventoryDecisionRecord record = entries.Snapshot().SingleOrDefault();
                if (record == null) continue;
                string source = "boss-offering:" + world.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + actor + ":" + record.Id;
                var reader = new ZPackage(record.Metadata);
                int version = reader.ReadInt();
                // The file name must equal the record id, the id must be a 32-digit hex Guid, and
                // the stored source must equal the rebuilt one.
                if (!Guid.TryParseExact(record.Id, "N", out _) || Path.GetFileNameWithoutExtension(path) != record.Id
                    || (version != 1 && version != 2) || reader.ReadString() != source) throw new InvalidDataException("Summon payment recovery identity.");
                // Version 1 stored the altar as a ZDOID and version 2 stores its string id, so
                // both decode to the same form.
                string altarId = version == 1 ? NativeBossAbandon.Id(reader.ReadZDOID()) : reader.ReadString();
                string prefab = reader.ReadString();
                int amount = reader.ReadInt();
                // The metadata must be read to the last byte and the fingerprint recomputed, so a
                // truncated or altered file is rejected.
                if (string.IsNullOrWhiteSpace(prefab) || amount < 1 || reader.GetPos() != reader.Size()
                    || string.IsNullOrWhiteSpace(altarId) || record.Source != source
                    || record.Fingerprint != Fingerprint(record.Metadata, record.Before, record.After)) throw new InvalidDataException("Summon payment recovery image.");
                Hold(player, inventory, world, source);
                // An unfinished commit stops the scan with the hold in place; scannedContext stays
                // null, so it retries after 2 seconds.
                if (!Finish(entries, record, world, actor, player)) return;
            }
            // Only when every journal has finished is the hold dropped and the context marked
            // scanned.
            heldInventory = null; heldPlayer = null; heldWorld = 0; heldSource = "";
            scannedContext = NativeSummonReceipts.Context;
        }
        catch (Exception exception)
        {
            // The hold set earlier is left in place, so inventory stays locked until a later Tick
            // succeeds.
            Plugin.NativeLogger?.LogWarning("Wildblood summon payment recovery held: " + exception.GetType().Name);
        }
    }

    /// <summary>
    /// True only for the exact inventory, while its player is still the live local player in the
    /// same world.
    /// </summary>
    internal static bool Held(Inventory inventory) => inventory != null && inventory == heldInventory && heldPlayer && heldPlayer == Player.m_localPlayer
        && ZNet.instance && ZNet.m_world != null && ZNet.instance.GetWorldUID() == heldWorld;

    /// <summary>
    /// Returns true only once the payment is committed and its receipt confirmed; false means
    /// refused or still pending.
    /// </summary>
    internal static bool Pay(ZDOID altar, string summon, string prefab, int amount)
    {
        Tick();
        var player = Player.m_localPlayer;
        // Limits the input: prefab at most 256 characters with no NUL or line breaks, and amount
        // from 1 to 1,000,000.
        if (paying || !Plugin.Ready || !CruciblePlugin.IsReady || !CruciblePlugin.Session.AuthorityReady || !ZNet.instance || ZNet.m_world == null || !player || !Game.instance || !Guid.TryParseExact(summon, "N", out _)
            || string.IsNullOrWhiteSpace(prefab) || prefab.Length > 256 || prefab.IndexOfAny(new[] { '\0', '\r', '\n' }) >= 0 || amount < 1 || amount > 1000000) return false;
        long world = ZNet.instance.GetWorldUID();
        var inventory = player.GetInventory();
        if (world == 0 || world != CruciblePlugin.Session.WorldId || !WildbloodInventory.Current(player, inventory) || TheftInventoryGuards.Loading(player) || player.IsDead() || player.IsTeleporting()
            || TheftTransfers.RawHeld(inventory) || NativeRaidChest.Held(inventory) || NativeSummonDelivery.Held(inventory) || TheftInventoryGuards.ForeignHeld(inventory, true)) return false;
        long actorId = player.GetPlayerID();
        string actor = actorId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        string worldId = world.ToString(System.Globalization.CultureInfo.InvariantCulture);
        string source = "boss-offering:" + worldId + ":" + actor + ":" + summon;
        // A different unresolved payment blocks this one; the same source may resume its own.
        if (Held(inventory) && heldSource != source) return false;
        ZNetScene scene = ZNetScene.instance;
        GameObject instance = scene ? scene.FindInstance(altar) : null;
        OfferingBowl bowl = instance ? instance.GetComponentInChildren<OfferingBowl>() : null;
        // The bowl must take items directly, not through item stands, require exactly amount items
        // of this prefab, resolve to this altar, and be within 20 units of the player.
        if (!bowl || bowl.m_useItemStands || !bowl.m_bossPrefab || !bowl.m_bossItem || bowl.m_bossItems != amount || Utils.GetPrefabName(bowl.m_bossItem.gameObject) != prefab
            || NativeBossAbandon.Altar(bowl)?.m_uid != altar || Vector3.Distance(player.transform.position, bowl.transform.position) > 20f) return false;
        var metadataPackage = new ZPackage();
        // Version 2 layout: version, source, altar id string, prefab, amount; Tick and Matches
        // read it in this order.
        metadataPackage.Write(2); metadataPackage.Write(source); metadataPackage.Write(NativeBossAbandon.Id(altar)); metadataPackage.Write(prefab); metadataPackage.Write(amount);
        byte[] metadata = metadataPackage.GetArray();
        string path = Path.Combine(BepInEx.Paths.BepInExRootPath, "Wildblood.boss-offerings", worldId, actor, summon + ".wal");
        bool imaged = false;
        paying = true;
        try
        {
            // A receipt in custom data means the payment was already saved, so its journal must
            // still exist.
            bool exists = player.m_customData.ContainsKey(NativeTheftInventory.ReceiptKey(source));
            if (exists && !File.Exists(path))
            {
                Hold(player, inventory, world, source); throw new InvalidDataException("Summon payment receipt has no matching journal.");
            }
            using var entries = new InventoryDecisionJournal(path, 1, exists);
            InventoryDecisionRecord record = entries.Find(summon);
            if (record == null)
            {
                // A new record is admitted only into an empty journal with no receipt; anything
                // else is left unresolved.
                if (entries.Snapshot().Count != 0 || !entries.CanAdmit || exists) return false;
                byte[] before = NativeTheftInventory.Bytes(inventory);
                // Removes items from a copy rebuilt from bytes, so the live inventory is untouched
                // until commit.
                Inventory after = NativeTheftInventory.Read(before);
                int remaining = amount;
                // Takes items row by row, then by column; e.g. amount 5 with stacks of 3 at (0,0)
                // and 4 at (1,0) removes the first stack and leaves 2 in the second.
                foreach (ItemDrop.ItemData item in after.GetAllItems().Where(item => item.m_dropPrefab && Utils.GetPrefabName(item.m_dropPrefab) == prefab
                    && item.m_shared.m_name == bowl.m_bossItem.m_itemData.m_shared.m_name).OrderBy(item => item.m_gridPos.y).ThenBy(item => item.m_gridPos.x).ToArray())
                {
                    if (item.m_stack < 1) throw new InvalidDataException("Invalid summon offering stack.");
                    int used = Math.Min(remaining, item.m_stack);
                    item.m_stack -= used; remaining -= used;
                    if (item.m_stack == 0) after.GetAllItems().Remove(item);
                    if (remaining == 0) break;
                }
                // Refuses if there are too few items or if the live inventory changed while the
                // image was built.
                if (remaining != 0 || !before.SequenceEqual(NativeTheftInventory.Bytes(inventory))) return false;
                byte[] finalImage = NativeTheftInventory.Bytes(after);
                Hold(player, inventory, world, source);
                // The fingerprint binds metadata, before image and after image, so Tick can detect
                // any later tampering.
                record = entries.Prepare(summon, source, Fingerprint(metadata, before, finalImage), 0, before, finalImage, metadata);
            }
            // From here on a failure keeps the inventory held, because a record now exists.
            imaged = true;
            Hold(player, inventory, world, source);
            // Applies to new and loaded records alike: one record, matching source, metadata and
            // fingerprint.
            if (entries.Snapshot().Count != 1 || record.Source != source || !Matches(record.Metadata, source, altar, prefab, amount)
                || record.Fingerprint != Fingerprint(record.Metadata, record.Before, record.After)) throw new InvalidDataException("Summon payment journal identity mismatch.");
            // A prepared record moves to Decided before commit; any other state apart from
            // Committed is not finished here.
            if (record.State == InventoryDecision.Prepared) entries.Transition(record, InventoryDecision.Decided);
            if (record.State != InventoryDecision.Decided && record.State != InventoryDecision.Committed) return false;
            bool completed = Finish(entries, record, world, actor, player);
            // Releases only on success; a pending commit stays held for Tick to finish.
            if (completed) Release(inventory, source);
            return completed;
        }
        catch (Exception exception)
        {
            // Also holds when a journal file exists, so a half-written payment cannot be bypassed.
            if (imaged || File.Exists(path)) Hold(player, inventory, world, source);
            Plugin.NativeLogger?.LogWarning("Wildblood summon payment held: " + exception.GetType().Name);
            return false;
        }
        finally { paying = false; }
    }

    /// <summary>
    /// Accepts either metadata version and needs every byte read; a version 1 ZDOID goes through
    /// NativeBossAbandon.Id before comparison.
    /// </summary>
    static bool Matches(byte[] metadata, string source, ZDOID altar, string prefab, int amount)
    {
        var reader = new ZPackage(metadata);
        int version = reader.ReadInt();
        if ((version != 1 && version != 2) || reader.ReadString() != source) return false;
        string stored = version == 1 ? NativeBossAbandon.Id(reader.ReadZDOID()) : reader.ReadString();
        return stored == NativeBossAbandon.Id(altar) && reader.ReadString() == prefab && reader.ReadInt() == amount && reader.GetPos() == reader.Size();
    }

    static bool Finish(InventoryDecisionJournal journal, InventoryDecisionRecord record, long world, string actor, Player player)
    {
        // Repeats the Prepared-to-Decided step because Tick reaches here without going through
        // Pay.
        if (record.State == InventoryDecision.Prepared) journal.Transition(record, InventoryDecision.Decided);
        if (record.State != InventoryDecision.Decided && record.State != InventoryDecision.Committed) return false;
        var holder = new NativeSummonInventory(journal, world, actor, player, record);
        // Success needs both a Committed outcome and a confirmed receipt; the participant is timed
        // with real time since startup.
        return new DurableInventoryParticipant(journal, holder, () => Time.realtimeSinceStartupAsDouble).Commit(record.Id) == InventoryDecision.Committed && holder.ReceiptConfirmed(record.Source);
    }

    /// <summary>
    /// Clearing scannedContext makes the next Tick rescan the journals.
    /// </summary>
    static void Hold(Player player, Inventory inventory, long world, string source) { heldPlayer = player; heldInventory = inventory; heldWorld = world; heldSource = source; scannedContext = null; }
    /// <summary>
    /// Does nothing unless both inventory and source match, so a stale release cannot drop another
    /// payment's hold.
    /// </summary>
    static void Release(Inventory inventory, string source) { if (heldInventory != inventory || heldSource != source) return; heldInventory = null; heldPlayer = null; heldWorld = 0; heldSource = ""; }
    /// <summary>
    /// Hashes the three arrays written into one ZPackage with SHA-256 and gives 64 lowercase hex
    /// characters.
    /// </summary>
    static string Fingerprint(byte[] metadata, byte[] before, byte[] after)
    {
        var combined = new ZPackage(); combined.Write(metadata); combined.Write(before); combined.Write(after);
        using SHA256 digest = SHA256.Create(); return BitConverter.ToString(digest.ComputeHash(combined.GetArray())).Replace("-", "").ToLowerInvariant();
    }
}

static class NativeSummonReceipts
{
    /// <summary>
    /// Sources whose receipt key has value "1" for the cached player, world and session generation.
    /// </summary>
    static readonly System.Collections.Generic.HashSet<string> confirmed = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Sources whose save began but has not finished; they stay out of confirmed even if a receipt
    /// flag exists.
    /// </summary>
    static readonly System.Collections.Generic.HashSet<string> failed = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
    static Player player;
    static long world;
    static long actor;
    static long generation;

    /// <summary>
    /// Replaced by a new object on every rebuild, so Tick can spot changes by comparing references.
    /// </summary>
    internal static object Context { get; private set; } = new object();

    /// <summary>
    /// Returns false while anything is not ready; it rebuilds the cache when player, world, player
    /// id or session generation changes.
    /// </summary>
    internal static bool Refresh()
    {
        Player current = Player.m_localPlayer;
        if (!Plugin.Ready || !CruciblePlugin.IsReady || !CruciblePlugin.Session.AuthorityReady || !current || !ZNet.instance || ZNet.m_world == null || TheftInventoryGuards.Loading(current) || !WildbloodInventory.Current(current, current.GetInventory())) return false;
        long id = ZNet.instance.GetWorldUID();
        if (player == current && world == id && actor == current.GetPlayerID() && generation == CruciblePlugin.Session.Generation) return true;
        player = current; world = id; actor = current.GetPlayerID(); generation = CruciblePlugin.Session.Generation; confirmed.Clear();
        foreach (var entry in current.m_customData)
            if (entry.Value == "1" && entry.Key.StartsWith("wildblood.theft.receipt.", StringComparison.Ordinal)
                && !failed.Contains(entry.Key.Substring("wildblood.theft.receipt.".Length))) confirmed.Add(entry.Key.Substring("wildblood.theft.receipt.".Length));
        Context = new object();
        return true;
    }

    /// <summary>
    /// Also checks the live custom data, so a receipt removed since the last rebuild is not
    /// reported.
    /// </summary>
    internal static bool Has(string source) => Refresh() && confirmed.Contains(source)
        && player.m_customData.TryGetValue(NativeTheftInventory.ReceiptKey(source), out string value) && value == "1";

    /// <summary>
    /// Saving and Saved bracket a save: if the save throws, the source stays in failed and
    /// unconfirmed.
    /// </summary>
    internal static void Saving(string source) { failed.Add(source); confirmed.Remove(source); }
    internal static void Saved(string source) { failed.Remove(source); confirmed.Add(source); }

    /// <summary>
    /// Forces the next Refresh to rebuild and gives Tick a new Context.
    /// </summary>
    static void Invalidate()
    {
        player = null; world = actor = generation = 0; confirmed.Clear(); Context = new object();
    }

    [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.LoadPlayerData))]
    static class ProfileLoad
    {
        // A previous avatar's pending revocation must not suppress a later
        // successful save. Clear before the raw load for failure cleanup and
        // again after it so every vanilla return path reconciles the new avatar.
        static void Prefix() { Invalidate(); }
        static void Postfix() { failed.Clear(); Invalidate(); }
    }
}

/// <summary>
/// Wraps NativeTheftInventory for one journal record and stops reading the live inventory once its
/// receipt is confirmed.
/// </summary>
sealed class NativeSummonInventory : IInventoryImageStore, IInventoryCheckpointStore
{
    readonly NativeTheftInventory native;
    readonly InventoryDecisionRecord record;
    readonly long world;
    readonly string actor;
    readonly Player player;

    internal NativeSummonInventory(InventoryDecisionJournal journal, long world, string actor, Player player, InventoryDecisionRecord record)
    { native = new NativeTheftInventory(journal, world, actor, player); this.record = record; this.world = world; this.actor = actor; this.player = player; }

    /// <summary>
    /// Every store operation depends on this check that the player, world, player id and inventory
    /// are still the ones bound here.
    /// </summary>
    bool Current => player && player == Player.m_localPlayer && ZNet.instance && ZNet.m_world != null && ZNet.instance.GetWorldUID() == world
        && player.GetPlayerID().ToString(System.Globalization.CultureInfo.InvariantCulture) == actor && WildbloodInventory.Current(player, player.GetInventory()) && !TheftInventoryGuards.Loading(player);
    public bool IsBound(string source) => Current && record.Source == source && (NativeSummonReceipts.Has(source) || native.IsBound(source));
    public bool ReceiptConfirmed(string source) => Current && record.Source == source && (NativeSummonReceipts.Has(source) || native.ReceiptConfirmed(source));
    /// <summary>
    /// After the receipt, returns the record's after image, so the participant sees the payment as
    /// already applied.
    /// </summary>
    public byte[] Capture(string source) => ReceiptConfirmed(source) ? record.After : native.Capture(source);
    /// <summary>
    /// Skips applying once confirmed, so a finished payment is never applied twice.
    /// </summary>
    public void Apply(string source, byte[] image) { if (!ReceiptConfirmed(source)) native.Apply(source, image); }
    public void Save(string source)
    {
        // A confirmed receipt means the save already happened, so it is not repeated.
        if (ReceiptConfirmed(source)) return;
        NativeSummonReceipts.Saving(source);
        native.Save(source);
        NativeSummonReceipts.Saved(source);
    }
}
