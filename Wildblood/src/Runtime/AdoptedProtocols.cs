/*
 * Runs a server-side boss pressure loop. It discovers boss objects a few at a time, leases nearby
 * tamed creatures by stamping expiry, world and session values onto their network objects, and
 * routes damage RPCs to their owners when due. It also rescales hits dealt or taken by leased
 * creatures. A per-player store binds journaled decision records to serialized inventory images,
 * applies them to the local inventory and confirms each one through a character-saved receipt. A
 * per-world drop ledger is opened lazily, and two Harmony patches scale seasonal meat, hide and
 * log drops on the owning peer only.
 */
using BepInEx;
using BepInEx.Bootstrap;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Wildblood.AdoptedCm;
using ZalraRia.Wildblood.Adopted;
using ZalraRia.Wildblood.Adopted.Patches;
using ZalraRia.Wildblood.Adopted.Transfers;
using ZalraRia.Wildblood.Bosses;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Integration;
using ZalraRia.Wildblood.Transfers;
using HarmonyLib;
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
namespace ZalraRia.Wildblood.Runtime
{
    /// <summary>
    /// All state is static and shared across ticks. The running flag blocks re-entry, and revision
    /// invalidates any work still in progress when Reset is called.
    /// </summary>
    internal static class NativeTamedPressure
    {
        /// <summary>
        /// A lease counts only when its stored world and epoch both equal the current session's
        /// values. The expiry is kept as whole milliseconds in a long.
        /// </summary>
        private const string UntilKey = "wildblood.boss_pressure.until-ms", WorldKey = "wildblood.boss_pressure.world", EpochKey = "wildblood.boss_pressure.epoch";
        /// <summary>
        /// Caps each discovery tick at 128 examined objects or 128 bucket advances, whichever is
        /// reached first.
        /// </summary>
        private const int DiscoveryObjectBudget = 128, DiscoveryStepBudget = 128;
        private static readonly TamedPressureClock<ZDOID> clock = new();
        private static readonly List<ZDO> sectors = new();
        private static readonly List<ZDOID> knownBosses = new();
        private static readonly HashSet<ZDOID> knownBossIds = new();
        /// <summary>
        /// The ordinal records discovery order so the sort in Scan can break distance ties
        /// deterministically.
        /// </summary>
        private static readonly List<(ZDO Zdo, float Distance, int Ordinal)> candidates = new();
        /// <summary>
        /// These fields form a discovery cursor that persists across ticks. If the manager or its
        /// sector array is replaced, the cursor restarts.
        /// </summary>
        private static ZDOMan? discoveryManager;
        private static List<ZDO>[]? discoverySectors;
        private static List<ZDO>? discoveryBucket;
        private static int discoverySector, discoveryEntry;
        private static bool discoveryPortal, running;
        /// <summary>
        /// Bumped by every Reset. Tick captures it, so a change mid-tick shows up as a mismatch in
        /// Current.
        /// </summary>
        private static long revision;
        internal static int DiscoveryObjectsLastTick { get; private set; }
        internal static int DiscoveryStepsLastTick { get; private set; }
        /// <summary>
        /// True only when the module and setting are on, no conflicting plugin is loaded, and the
        /// session's world id and session id match a loaded world with live scene and object
        /// managers.
        /// </summary>
        private static bool Active
        {
            get
            {
                return Plugin.NativeRulesReady && ZalraRia.Wildblood.AdoptedCm.NativeModifierRules.Ready && WildbloodModules.Active(WildbloodModule.Bosses) && Plugin.Settings is { } settings
                    && settings.Get(WildbloodSettings.Bosses.TamedPressure) && !Chainloader.PluginInfos.ContainsKey("sighsorry.BossRules")
                    && ZalraRia.Cyribex.Crucible.Plugin.Session.AuthorityReady && ZalraRia.Cyribex.Crucible.Plugin.Session.WorldId != 0 && !string.IsNullOrEmpty(ZalraRia.Cyribex.Crucible.Plugin.Session.SessionId) && ZNet.instance != null && ZNet.m_world != null
                    && ZNet.instance.GetWorldUID() == ZalraRia.Cyribex.Crucible.Plugin.Session.WorldId && ZNetScene.instance != null && ZDOMan.instance != null;
            }
        }
        /// <summary>
        /// Narrows Active further to the server peer that also holds session authority.
        /// </summary>
        private static bool Authority => Active && ZNet.instance.IsServer() && ZalraRia.Cyribex.Crucible.Plugin.Session.IsAuthority;
        private static double Now => ZNet.instance.GetTimeSeconds();
        /// <summary>
        /// While a tick is running, discovery state is not cleared here; the tick's finally block
        /// clears it once it sees the revision changed.
        /// </summary>
        internal static void Reset() { revision++; clock.Reset(); if (!running) ClearDiscovery(); }
        /// <summary>
        /// Re-checked between steps so work captured under one world or session stops as soon as
        /// either changes or a Reset happens.
        /// </summary>
        private static bool Current(long stamp, long expectedWorld, string expectedEpoch) => revision == stamp && Authority && ZalraRia.Cyribex.Crucible.Plugin.Session.WorldId == expectedWorld && string.Equals(ZalraRia.Cyribex.Crucible.Plugin.Session.SessionId, expectedEpoch, StringComparison.Ordinal);
        /// <summary>
        /// Runs budgeted discovery first, then a lease scan when the clock says one is due, then
        /// damage for each tracked creature when damage is due. Losing authority at any point
        /// resets everything.
        /// </summary>
        internal static void Tick()
        {
            if (!Authority) { Reset(); return; }
            if (running) return;
            long stamp = revision; long expectedWorld = ZalraRia.Cyribex.Crucible.Plugin.Session.WorldId; string expectedEpoch = ZalraRia.Cyribex.Crucible.Plugin.Session.SessionId;
            running = true;
            // The finally block always empties the scratch lists and releases the running flag. It
            // drops discovery state if a Reset happened during the tick.
            try
            {
                double now = Now;
                Discover(stamp, expectedWorld, expectedEpoch);
                if (!Current(stamp, expectedWorld, expectedEpoch)) { Reset(); return; }
                if (clock.ScanDue(now)) Scan(now, stamp, expectedWorld, expectedEpoch);
                if (!Current(stamp, expectedWorld, expectedEpoch)) { Reset(); return; }
                if (!clock.DamageDue(now)) return;
                foreach (ZDOID id in clock.Current(now))
                {
                    if (!Current(stamp, expectedWorld, expectedEpoch)) { Reset(); return; }
                    ZDO? zdo = ZDOMan.instance.GetZDO(id);
                    // Forgets the id entirely when the object is gone, has been replaced, or is no
                    // longer eligible or leased.
                    if (zdo == null || zdo.m_uid != id || !Eligible(zdo) || !Lease(zdo, now)) { clock.Remove(id); continue; }
                    // Uses stored max health, or else prefab health times level (minimum level 1).
                    // For example, prefab health 500 at level 2 with no stored value gives 1000
                    // times DamageFraction.
                    float baseDamage = zdo.GetFloat(ZDOVars.s_maxHealth, BaseHealth(zdo) * Math.Max(1, zdo.GetInt(ZDOVars.s_level, 1))) * TamedPressure.DamageFraction;
                    Game? game = Game.instance;
                    Vector3 pos = zdo.GetPosition();
                    long owner = zdo.GetOwner();
                    // Unusable inputs clear only the pending damage; the id stays tracked for
                    // later ticks.
                    if (!Finite(baseDamage) || baseDamage <= 0 || owner == 0 || ZRoutedRpc.instance == null || game == null || !Finite(pos.x) || !Finite(pos.y) || !Finite(pos.z)) { clock.ClearDamage(id); continue; }
                    int difficulty = game.GetPlayerDifficulty(pos);
                    if (!Current(stamp, expectedWorld, expectedEpoch)) { Reset(); return; }
                    // Everything is re-validated after the difficulty lookup, because the game
                    // instance, owner or object may have changed in between.
                    if (game != Game.instance || !zdo.IsValid() || zdo.m_uid != id || zdo.GetOwner() != owner || !Eligible(zdo) || !Lease(zdo, now)) { clock.ClearDamage(id); continue; }
                    // The clock turns base damage into an amount using the player-count and
                    // damage-rate scaling inputs. A false result means nothing is due for this id.
                    if (!clock.TryDamage(id, now, owner, baseDamage, game.m_difficultyScaleMaxPlayers, difficulty, game.m_healthScalePerPlayer, Game.m_playerDamageRate, out float amount)) continue;
                    var hit = new HitData { m_hitType = HitData.HitType.Undefined, m_point = pos }; hit.m_damage.m_damage = amount;
                    // The damage is sent to the owning peer, which is the one that applies it.
                    ZRoutedRpc.instance.InvokeRoutedRPC(owner, id, "RPC_Damage", hit);
                }
            }
            finally { sectors.Clear(); candidates.Clear(); running = false; if (revision != stamp) ClearDiscovery(); }
        }
        /// <summary>
        /// Discards known bosses and the cursor so discovery starts over from sector 0.
        /// </summary>
        private static void ClearDiscovery()
        { knownBosses.Clear(); knownBossIds.Clear(); sectors.Clear(); candidates.Clear(); discoveryManager = null; discoverySectors = null; discoveryBucket = null; discoverySector = discoveryEntry = 0; discoveryPortal = false; DiscoveryStepsLastTick = DiscoveryObjectsLastTick = 0; }
        /// <summary>
        /// Accepts a live, still-registered object whose prefab is a non-player Character flagged
        /// as a boss, or carries the one prefab name listed.
        /// </summary>
        private static bool Boss(ZDO zdo)
        {
            if (!zdo.IsValid() || ZDOMan.instance.GetZDO(zdo.m_uid) != zdo || !Alive(zdo)) return false;
            GameObject? prefab = Prefab(zdo); Character? character = prefab != null ? prefab.GetComponent<Character>() : null;
            return character != null && !character.IsPlayer() && (character.IsBoss() || Utils.GetPrefabName(prefab) == "Eikthyr");
        }
        /// <summary>
        /// Visits each sector's regular bucket and then its portal bucket before moving on. Every
        /// examined object costs one unit of object budget, and every exhausted or missing bucket
        /// costs one step. An empty sector therefore costs two steps.
        /// </summary>
        private static void Discover(long stamp, long expectedWorld, string expectedEpoch)
        {
            ZDOMan manager = ZDOMan.instance; var buckets = manager.m_objectsBySector;
            // A new manager or sector array invalidates the cursor and any bosses gathered so far.
            if (manager != discoveryManager || buckets != discoverySectors) { ClearDiscovery(); discoveryManager = manager; discoverySectors = buckets; }
            DiscoveryStepsLastTick = DiscoveryObjectsLastTick = 0;
            if (buckets == null || buckets.Length == 0) return;
            Dictionary<ZoneSystem.SectorIndex, List<ZDO>> portals = manager.GetPortals();
            while (DiscoveryObjectsLastTick < DiscoveryObjectBudget && DiscoveryStepsLastTick < DiscoveryStepBudget)
            {
                if (!Current(stamp, expectedWorld, expectedEpoch)) return;
                // Once past the last sector, the cursor rewinds and the tick ends. Known bosses
                // are kept, and the next tick begins a fresh pass.
                if (discoverySector >= buckets.Length) { discoverySector = discoveryEntry = 0; discoveryPortal = false; discoveryBucket = null; return; }
                List<ZDO>? bucket = discoveryPortal ? (portals.TryGetValue(new ZoneSystem.SectorIndex((uint)discoverySector), out List<ZDO>? portalBucket) ? portalBucket : null) : buckets[discoverySector];
                // If the list at this position is a different object, the entry index restarts at
                // 0 rather than indexing into the new list.
                if (!ReferenceEquals(bucket, discoveryBucket)) { discoveryBucket = bucket; discoveryEntry = 0; }
                if (bucket != null && discoveryEntry < bucket.Count)
                {
                    ZDO candidate = bucket[discoveryEntry++]; DiscoveryObjectsLastTick++;
                    // The id set deduplicates, so a boss seen on a later pass or in both buckets
                    // is listed only once.
                    if (candidate != null && Boss(candidate) && Current(stamp, expectedWorld, expectedEpoch) && knownBossIds.Add(candidate.m_uid)) knownBosses.Add(candidate.m_uid);
                }
                else { DiscoveryStepsLastTick++; discoveryEntry = 0; discoveryBucket = null; if (discoveryPortal) { discoverySector++; discoveryPortal = false; } else discoveryPortal = true; }
            }
        }
        /// <summary>
        /// Refreshes leases on the nearest eligible creatures around each known boss, up to
        /// MaxTargets per boss.
        /// </summary>
        private static void Scan(double now, long stamp, long expectedWorld, string expectedEpoch)
        {
            if (ZoneSystem.instance == null) return;
            // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
            for (int index = knownBosses.Count - 1; index >= 0; index--)
            {
                if (!Current(stamp, expectedWorld, expectedEpoch)) return;
                ZDOID id = knownBosses[index]; ZDO? boss = ZDOMan.instance.GetZDO(id);
                // Prunes bosses that vanished, were replaced or died, from both the list and the
                // id set.
                if (boss == null || boss.m_uid != id || !Boss(boss)) { knownBosses.RemoveAt(index); knownBossIds.Remove(id); continue; }
                Vector3 center = boss.GetPosition();
                // A boss with a non-finite position is skipped but kept. Scratch lists are cleared
                // per boss.
                if (!Finite(center.x) || !Finite(center.y) || !Finite(center.z)) continue; sectors.Clear(); candidates.Clear();
                // CeilToInt(0.5f) is 1, so the radius is 2 sectors around the boss's zone.
                int radius = Mathf.CeilToInt(0.5f) + 1;
                ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(center), new SimulationDistance(radius, 0, true), sectors, null);
                int ordinal = 0;
                foreach (ZDO candidate in sectors)
                {
                    if (candidate == null || candidate.m_uid == boss.m_uid || !Eligible(candidate)) continue;
                    Vector3 p = candidate.GetPosition();
                    // Only horizontal range matters. The squared distance that follows is used for
                    // ordering only.
                    if (!TamedPressure.InRange(center.x, center.z, p.x, p.z)) continue;
                    float dx = p.x - center.x, dz = p.z - center.z; candidates.Add((candidate, dx * dx + dz * dz, ordinal++));
                }
                // Nearest first; equal distances keep their discovery order through the ordinal.
                candidates.Sort((a, b) => { int v = a.Distance.CompareTo(b.Distance); return v != 0 ? v : a.Ordinal.CompareTo(b.Ordinal); });
                int refreshed = 0;
                foreach ((ZDO zdo, float _, int _) in candidates)
                {
                    if (!Current(stamp, expectedWorld, expectedEpoch)) return;
                    if (!Eligible(zdo)) continue;
                    // Refresh returns the expiry in seconds, stored as milliseconds; for example,
                    // 12.3456 s becomes 12345. World and epoch are written alongside so Lease can
                    // match them.
                    double until = clock.Refresh(zdo.m_uid, now); zdo.Set(UntilKey, (long)(until * 1000)); zdo.Set(WorldKey, expectedWorld); zdo.Set(EpochKey, expectedEpoch);
                    if (!Current(stamp, expectedWorld, expectedEpoch)) return;
                    // Pushes the updated lease values out immediately.
                    ZDOMan.instance.ForceSendZDO(zdo.m_uid);
                    if (!Current(stamp, expectedWorld, expectedEpoch)) return;
                    if (++refreshed >= TamedPressure.MaxTargets) break;
                }
            }
        }
        private static GameObject? Prefab(ZDO zdo) => ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
        /// <summary>
        /// Never below 1, including when the prefab or its Character is missing.
        /// </summary>
        private static float BaseHealth(ZDO zdo) => Math.Max(1f, Prefab(zdo)?.GetComponent<Character>()?.m_health ?? 1f);
        /// <summary>
        /// A loaded instance that is invalid, bound to another object, or dead counts as not alive.
        /// Otherwise stored health decides, falling back to max health and then base health.
        /// </summary>
        private static bool Alive(ZDO zdo)
        {
            if (!zdo.IsValid()) return false;
            ZNetView? view = ZNetScene.instance.FindInstance(zdo);
            if (view != null && view.GetComponent<Character>() is { } live && (!view.IsValid() || view.GetZDO() != zdo || live.IsDead())) return false;
            return zdo.GetFloat(ZDOVars.s_health, zdo.GetFloat(ZDOVars.s_maxHealth, BaseHealth(zdo))) > 0;
        }
        /// <summary>
        /// Delegates the rule to TamedPressure using the tamed flag, liveness, the player check and
        /// whether the prefab has a MonsterAI.
        /// </summary>
        private static bool Eligible(ZDO zdo)
        {
            if (!zdo.IsValid()) return false;
            GameObject? prefab = Prefab(zdo); Character? character = prefab?.GetComponent<Character>();
            return character != null && TamedPressure.Eligible(true, Alive(zdo), character.IsPlayer(), zdo.GetBool(ZDOVars.s_tamed, false), prefab!.GetComponent<MonsterAI>() != null);
        }
        /// <summary>
        /// Missing keys read as 0 and an empty string, and the expiry is converted back to seconds
        /// before the check.
        /// </summary>
        private static bool Lease(ZDO zdo, double now) => zdo.IsValid() && TamedPressure.ActiveLease(zdo.GetLong(UntilKey, 0) / 1000d, now, zdo.GetLong(WorldKey, 0), ZalraRia.Cyribex.Crucible.Plugin.Session.WorldId, zdo.GetString(EpochKey, ""), ZalraRia.Cyribex.Crucible.Plugin.Session.SessionId);
        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        /// <summary>
        /// Scales a strike by TamedPressure.Multiplier based on whether the victim and/or attacker
        /// currently hold a lease.
        /// </summary>
        internal static void Apply(Struck struck)
        {
            HitData? hit = struck.Hit;
            if (!Active || hit == null || !hit.HaveAttacker() || !struck.Owned || struck.Victim.IsDead()) return;
            ZDO? victim = struck.Victim.m_nview.GetZDO(); double now = Now;
            bool victimLeased = victim != null && Eligible(victim) && Lease(victim, now);
            // Prefers the attacker's live network object. Otherwise it looks up the hit's attacker
            // id, and the id must match for the attacker to count as leased.
            ZDO? attacker = struck.Attacker != null && struck.Attacker.m_nview != null && struck.Attacker.m_nview.IsValid() ? struck.Attacker.m_nview.GetZDO() : null;
            if (attacker == null && !hit.m_attacker.IsNone()) attacker = ZDOMan.instance.GetZDO(hit.m_attacker);
            bool attackerLeased = attacker != null && attacker.m_uid == hit.m_attacker && Eligible(attacker) && Lease(attacker, now);
            float multiplier = TamedPressure.Multiplier(true, victimLeased, attackerLeased);
            // A multiplier of exactly 1 leaves the hit untouched.
            if (multiplier != 1) hit.ApplyModifier(multiplier);
        }
    }
    /// <summary>
    /// Per player and world, maps each decision source to its journal record. It caches confirmed
    /// receipts and tracks sources whose receipt must not be trusted until a save succeeds.
    /// </summary>
    internal sealed class NativeTheftInventory : IInventoryImageStore, IInventoryCheckpointStore, IInventoryRecoveryDiagnostics
    {
        private readonly Dictionary<string, InventoryDecisionRecord> bindings = new(StringComparer.Ordinal);
        private readonly HashSet<string> confirmed = new(StringComparer.Ordinal);
        private readonly HashSet<string> unsaved = new(StringComparer.Ordinal);
        private readonly long world;
        private readonly string actor;
        private readonly Player player;
        /// <summary>
        /// Realtime threshold that throttles RecoveryRequired warnings to one every 10 seconds.
        /// </summary>
        private double nextWarning;
        internal NativeTheftInventory(InventoryDecisionJournal journal, long world, string actor, Player player) { this.world = world; this.actor = actor; this.player = player; Refresh(journal); }
        /// <summary>
        /// Adds only sources not yet bound. Both images are parsed first, so a malformed record
        /// throws before it is bound. Decided records start as unsaved, which keeps any stale
        /// receipt from counting.
        /// </summary>
        internal void Refresh(InventoryDecisionJournal journal)
        {
            foreach (InventoryDecisionRecord record in journal.Snapshot())
                if (!bindings.ContainsKey(record.Source))
                { _ = Read(record.Before); _ = Read(record.After); bindings.Add(record.Source, record); if (record.State == InventoryDecision.Decided) unsaved.Add(record.Source); }
        }
        /// <summary>
        /// Checks that the same local player is loaded and owned, its id matches actor, and the
        /// session and loaded world both match the bound world.
        /// </summary>
        private bool Current => player && !TheftInventoryGuards.Loading(player) && ReferenceEquals(Player.m_localPlayer, player) && player.GetPlayerID().ToString(CultureInfo.InvariantCulture) == actor && ZalraRia.Cyribex.Crucible.Plugin.IsReady && ZalraRia.Cyribex.Crucible.Plugin.Session.AuthorityReady && ZalraRia.Cyribex.Crucible.Plugin.Session.WorldId == world && player.m_nview && player.m_nview.IsValid() && player.m_nview.IsOwner() && ZNet.instance && ZNet.instance.GetWorldUID() == world;
        /// <summary>
        /// Re-parses the Before image on every call and requires its width and height to equal the
        /// live inventory's.
        /// </summary>
        public bool IsBound(string source) => Current && bindings.ContainsKey(source) && SameShape(Read(bindings[source].Before), player.GetInventory());
        /// <summary>
        /// The layout is version 1, then width and height, then the saved inventory body as a
        /// length-prefixed byte array.
        /// </summary>
        internal static byte[] Bytes(Inventory inventory)
        {
            var outer = new ZPackage(); outer.Write(1); outer.Write(inventory.GetWidth()); outer.Write(inventory.GetHeight());
            var body = new ZPackage(); inventory.Save(body); outer.Write(body.GetArray());
            return outer.GetArray();
        }
        /// <summary>
        /// Rejects any image with an oversize length, unknown version, width or height outside 1 to
        /// 256, oversize body, or trailing bytes. It also rejects any image whose loaded inventory
        /// does not save back to byte-identical data.
        /// </summary>
        internal static Inventory Read(byte[]? bytes)
        {
            if (bytes is null || bytes.Length > 2_096_128) throw new InvalidDataException("Delivery inventory image bound.");
            var packet = new ZPackage(bytes); if (packet.ReadInt() != 1) throw new InvalidDataException("Delivery inventory version.");
            int width = packet.ReadInt(), height = packet.ReadInt(); if (width is < 1 or > 256 || height is < 1 or > 256) throw new InvalidDataException("Delivery inventory shape.");
            byte[] body = ReadBlob(packet, 2_096_128); if (packet.GetPos() != packet.Size()) throw new InvalidDataException("Delivery image trailing data.");
            var inventory = new Inventory("Wildblood theft snapshot", null, width, height);
            TheftInventoryGuards.LoadSnapshot(inventory, () => inventory.Load(new ZPackage(body)));
            var round = new ZPackage(); inventory.Save(round);
            if (!round.GetArray().AsSpan().SequenceEqual(body)) throw new InvalidDataException("Delivery inventory cannot round-trip exactly; no live write permitted.");
            return inventory;
        }
        /// <summary>
        /// Reads the length prefix only to check it, then rewinds so ReadByteArray reads the prefix
        /// again together with the data.
        /// </summary>
        private static byte[] ReadBlob(ZPackage packet, int maximum)
        {
            int position = packet.GetPos(); int count = packet.ReadInt();
            if (count < 0 || count > maximum || count > packet.Size() - packet.GetPos()) throw new InvalidDataException("Theft image body bound.");
            packet.SetPos(position);
            return packet.ReadByteArray();
        }
        private static bool SameShape(Inventory a, Inventory b) => a.GetWidth() == b.GetWidth() && a.GetHeight() == b.GetHeight();
        /// <summary>
        /// After a confirmed receipt, returns the bound After image instead of a fresh snapshot of
        /// the live inventory.
        /// </summary>
        public byte[] Capture(string source) { if (!IsBound(source)) throw new InvalidOperationException("Delivery actor unavailable."); return ReceiptConfirmed(source) ? bindings[source].After! : Bytes(player.GetInventory()); }
        /// <summary>
        /// Accepts only the exact bound After image, and does nothing once a receipt is confirmed.
        /// Live item objects are kept where possible. For example, a live stack of 3 at the same
        /// grid position, identical apart from count to a desired stack of 5, is reused with its
        /// stack set to 5.
        /// </summary>
        public void Apply(string source, byte[] bytes)
        {
            if (!IsBound(source) || !bytes.AsSpan().SequenceEqual(bindings[source].After!)) throw new InvalidOperationException("Delivery image unavailable.");
            if (ReceiptConfirmed(source)) return;
            Inventory live = player.GetInventory(); Inventory desired = Read(bytes);
            ItemDrop.ItemData[] current = live.GetAllItems().ToArray(); var merged = new List<ItemDrop.ItemData>();
            // Checked before any mutation, so a refusal leaves the live inventory unchanged.
            if (TheftInventoryGuards.ForeignHeld(live, true)) throw new InvalidOperationException("Theft inventory is held by another product.");
            foreach (ItemDrop.ItemData item in desired.GetAllItems())
            {
                ItemDrop.ItemData? old = current.FirstOrDefault(old => old.m_gridPos == item.m_gridPos && SameExceptCount(old, item));
                if (old != null) { old.m_stack = item.m_stack; merged.Add(old); } else merged.Add(item);
            }
            // The flag stays raised only during the swap; finally lowers it even if the swap
            // throws.
            TheftInventoryGuards.Applying = true;
            try { live.GetAllItems().Clear(); live.GetAllItems().AddRange(merged); live.Changed(false, false); }
            finally { TheftInventoryGuards.Applying = false; }
        }
        /// <summary>
        /// Compares clones with both stacks forced to 1, serialized with their drop prefab names.
        /// Any other difference in saved data makes the items unequal.
        /// </summary>
        internal static bool SameExceptCount(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            ItemDrop.ItemData x = a.Clone(), y = b.Clone(); x.m_stack = y.m_stack = 1;
            var left = new ZPackage(); var right = new ZPackage();
            left.Write(x.m_dropPrefab ? x.m_dropPrefab.name : ""); right.Write(y.m_dropPrefab ? y.m_dropPrefab.name : "");
            x.Save(left); y.Save(right);
            return left.GetArray().AsSpan().SequenceEqual(right.GetArray());
        }
        internal static string ReceiptKey(string source) => "wildblood.theft.receipt." + source;
        private string Key(string source) => ReceiptKey(source);
        internal void InvalidateReceipts() => confirmed.Clear();
        /// <summary>
        /// A receipt counts once the custom-data key holds "1" and the source is not marked
        /// unsaved. After that, it is cached until InvalidateReceipts is called.
        /// </summary>
        public bool ReceiptConfirmed(string source)
        {
            if (!Current) return false;
            if (confirmed.Contains(source)) return true;
            if (unsaved.Contains(source) || !player.m_customData.TryGetValue(Key(source), out string? value) || value != "1") return false;
            confirmed.Add(source); return true;
        }
        /// <summary>
        /// The source is marked unsaved before writing the receipt and saving the profile. If the
        /// save fails or throws, the mark remains and the written receipt is not trusted. The mark
        /// is cleared only after a successful save.
        /// </summary>
        public void Save(string source)
        {
            if (!IsBound(source)) throw new InvalidOperationException("Delivery actor changed before save.");
            if (ReceiptConfirmed(source)) return;
            if (TheftInventoryGuards.ForeignHeld(player.GetInventory(), true)) throw new InvalidOperationException("Theft inventory is held by another product.");
            unsaved.Add(source); player.m_customData[Key(source)] = "1";
            PlayerProfile profile = Game.instance.GetPlayerProfile(); profile.SavePlayerData(player);
            if (!profile.Save()) throw new IOException("Native character save failed.");
            unsaved.Remove(source);
            if (!ReceiptConfirmed(source)) throw new IOException("Delivery character receipt missing.");
        }
        public void RecoveryRequired(string code)
        {
            if (Time.realtimeSinceStartupAsDouble < nextWarning) return;
            nextWarning = Time.realtimeSinceStartupAsDouble + 10;
            TheftTransfers.Warn("Wildblood theft " + OperationState.Unknown + ": " + code);
        }
    }
    /// <summary>
    /// Holds one drop ledger for the current world. It reopens the ledger when the world changes
    /// and retries after a failed open on later calls.
    /// </summary>
    internal static class PouchDropOwner
    {
        private static PouchDropLedger? ledger;
        private static long world;
        private static bool faulted;
        private static double nextWarning;
        internal static PouchDropLedger? Ledger()
        {
            // Evaluates to 0 when no world is loaded, which always yields null.
            long current = ZNet.instance != null && ZNet.m_world != null ? ZNet.instance.GetWorldUID() : 0;
            if (current == 0 || current != ZalraRia.Cyribex.Crucible.Plugin.Session.WorldId) return null;
            // A different world, or a missing ledger, disposes the old ledger before opening a new
            // one.
            if (ledger != null && world == current) return ledger; Reset(); world = current;
            try
            {
                // The directory name is a hash of the world uid, so each world gets its own ledger
                // path.
                string id = TheftMetadata.Hash(Encoding.UTF8.GetBytes("drops\n" + current.ToString(CultureInfo.InvariantCulture)));
                ledger = new PouchDropLedger(Path.Combine(Paths.BepInExRootPath, "Wildblood.transactions", "drops", id), 4096, 64);
                faulted = false;
                // Unresolved decisions are reported but left alone.
                if (ledger.Unresolved.Count != 0) Warn("Wildblood pouch drops: " + ledger.Unresolved.Count + " UNKNOWN drop decision(s) retained; nothing is recreated.");
                return ledger;
            }
            catch (Exception ex)
            { faulted = true; Warn("Wildblood pouch drop ledger unavailable: " + ex.GetType().Name); return null; }
        }
        internal static bool Faulted => faulted;
        /// <summary>
        /// Shared 10-second realtime throttle; messages inside the window are dropped.
        /// </summary>
        internal static void Warn(string message)
        { double now = Time.realtimeSinceStartupAsDouble; if (now < nextWarning) return; nextWarning = now + 10; Plugin.NativeLogger?.LogWarning(message); }
        internal static void Reset() { ledger?.Dispose(); ledger = null; world = 0; }
    }
    /// <summary>
    /// Rescales meat and hide entries in a generated drop list by the seasonal multiplier, only on
    /// the peer that owns the character.
    /// </summary>
    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    public static class SeasonMeatPatch
    { [HarmonyPostfix, HarmonyPriority(-2)] private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
      {
          if (__instance == null || __result == null) return;
          float multiplier = WildbloodSeasons.Meat(Want(WildbloodSettings.Loot.SeasonalMeat));
          if (multiplier == 1) return;
          var owner = __instance.m_character?.m_nview; if (owner == null || !owner.IsValid() || !owner.IsOwner()) return;
          // Iterates backwards so RemoveAt does not skip entries.
          for (int index = __result.Count - 1; index >= 0; index--)
          { KeyValuePair<GameObject, int> pair = __result[index]; if (pair.Key == null || !SeasonDrops.IsMeatOrHide(pair.Key.name)) continue;
            // A random roll is supplied only when the multiplier is below 1; otherwise 0 is
            // passed.
            int stack = SeasonDrops.Stack(pair.Key.name, pair.Value, multiplier, true, multiplier < 1 ? UnityEngine.Random.value : 0);
            // An entry is removed only when a positive count scales to 0; entries that started at
            // 0 are left alone.
            if (stack == 0 && pair.Value > 0) __result.RemoveAt(index); else if (stack != pair.Value) __result[index] = new KeyValuePair<GameObject, int>(pair.Key, stack); } }
        /// <summary>
        /// Requires both the general enable setting and the specific setting.
        /// </summary>
        internal static bool Want(WildbloodSetting<bool> setting) => Plugin.Settings is { } settings && settings.Get(WildbloodSettings.General.Enabled) && settings.Get(setting);
    }
    /// <summary>
    /// Lets SeasonWood scale the log's destroy drop table for the call, only on the owning peer.
    /// </summary>
    [HarmonyPatch(typeof(TreeLog), "Destroy")]
    public static class SeasonWoodLogPatch
    {
        /// <summary>
        /// Passes the drop table field and a state slot by reference to SeasonWood.Scale;
        /// non-owners leave the state null.
        /// </summary>
        private static void Prefix(ZNetView ___m_nview, ref DropTable ___m_dropWhenDestroyed, ref DropTable? __state)
        { if (___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner()) return; SeasonWood.Scale(ref ___m_dropWhenDestroyed!, ref __state); }
        /// <summary>
        /// As a finalizer, this runs even if Destroy throws, so Release always receives the state
        /// captured by Prefix.
        /// </summary>
        private static void Finalizer(ref DropTable ___m_dropWhenDestroyed, DropTable? __state) => SeasonWood.Release(ref ___m_dropWhenDestroyed, __state);
    }
}
