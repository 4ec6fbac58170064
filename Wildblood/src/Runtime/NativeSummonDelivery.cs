/*
 * Delivers boss summon refunds: world drops tagged with a refund token cannot be picked up
 * normally, and touching one sends a request to the server instead. The server checks the sender,
 * range and drop, writes a per-token claim journal that moves from Prepared to Decided, and sends
 * the encoded claim back as a grant. The client tries the addition on a copy of its inventory,
 * journals the before and after bytes, commits through a durable participant and acknowledges with
 * the same claim bytes. The server then marks the claim Committed and removes every drop copy
 * carrying the token. Tick drives both halves, and while a grant is unfinished the local inventory
 * is marked held, which Held reports.
 */
#pragma warning disable 1591
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Wildblood.AdoptedLibs.PlayerGrid;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Transfers;
using ZalraRia.Wildblood.Transfers;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Wildblood.Runtime
{
    internal static class NativeSummonDelivery
    {
        /// <summary>
        /// Request and Ack are sent to the server peer, Grant and Notice to a client; Register
        /// binds all four together under one ownership entry.
        /// </summary>
        private const string RequestRpc = "Wildblood.Summon.Refund.Request";
        private const string GrantRpc = "Wildblood.Summon.Refund.Grant";
        private const string AckRpc = "Wildblood.Summon.Refund.Ack";
        private const string NoticeRpc = "Wildblood.Summon.Refund.Notice";
        /// <summary>
        /// Bounds the claims loaded or admitted, the journal files scanned per directory, and the
        /// refund index inside a token (0 to 4095).
        /// </summary>
        private const int MaximumClaims = 4096;
        /// <summary>
        /// Byte limit enforced by Receive, Request and Claim.Decode before any parsing.
        /// </summary>
        private const int MaximumPacket = 2048;

        /// <summary>
        /// Server-side claims keyed by token, loaded by EnsureServer and updated with the journal
        /// state after every transition.
        /// </summary>
        private static readonly Dictionary<string, Claim> claims = new Dictionary<string, Claim>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by "sender:token"; the value is the earliest time SendGrant may send that grant
        /// again.
        /// </summary>
        private static readonly Dictionary<string, float> sent = new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// Client-side last request time per token, used by Pickup to throttle requests.
        /// </summary>
        private static readonly Dictionary<string, float> requested = new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// Identifies the network instance and world whose claims are loaded; a change of either
        /// makes EnsureServer reload.
        /// </summary>
        private static ZNet serverNetwork;
        private static long serverWorld;
        /// <summary>
        /// Once set, EnsureServer returns false, so Tick, Request and Acknowledge do nothing until
        /// the world or network changes.
        /// </summary>
        private static bool serverFault;
        /// <summary>
        /// Set while Grant runs so a grant arriving during that call is ignored.
        /// </summary>
        private static bool granting;
        private static float nextServer;
        private static float nextNotice;
        /// <summary>
        /// Receipt context whose grant journals were fully recovered; Hold clears it so
        /// RecoverClient scans again.
        /// </summary>
        private static object scannedContext;
        private static float nextRecovery;
        /// <summary>
        /// The held fields record which player, inventory, world and source an unfinished grant or
        /// recovery has claimed.
        /// </summary>
        private static Inventory heldInventory;
        private static Player heldPlayer;
        private static long heldWorld;
        private static string heldSource = "";

        /// <summary>
        /// True only for the exact held inventory object, while its player is still the local
        /// player and the connected world matches the held one.
        /// </summary>
        internal static bool Held(Inventory inventory) => inventory != null
            && ReferenceEquals(inventory, heldInventory)
            && heldPlayer
            && heldPlayer == Player.m_localPlayer
            && ZNet.instance
            && ZNet.m_world != null
            && ZNet.instance.GetWorldUID() == heldWorld;
        /// <summary>
        /// Accepts "&lt;32 hex digits&gt;:refund:&lt;n&gt;" with n from 0 to 4095 in plain form;
        /// for example "...:refund:07" fails because "07" does not round-trip to "7", and "+7"
        /// fails under NumberStyles.None.
        /// </summary>
        private static bool Canonical(string token)
        {
            if (string.IsNullOrEmpty(token) || token.Length > 64) return false;
            string[] parts = token.Split(':');
            return parts.Length == 3
                && Guid.TryParseExact(parts[0], "N", out _)
                && parts[1] == "refund"
                && int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out int item)
                && item >= 0
                && item < MaximumClaims
                && parts[2] == item.ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Any NaN or infinite component, or components large enough to overflow the squared
        /// length, make sqrMagnitude non-finite.
        /// </summary>
        private static bool Finite(Vector3 value) => !float.IsNaN(value.sqrMagnitude) && !float.IsInfinity(value.sqrMagnitude);
        /// <summary>
        /// Empty when the drop, its view or the refund key is missing, which every patch below
        /// treats as an ordinary item.
        /// </summary>
        private static string Token(ItemDrop drop) => drop && drop.m_nview && drop.m_nview.IsValid() ? drop.m_nview.GetZDO().GetString(NativeBossAbandon.RefundKey, "") : "";
        /// <summary>
        /// Rebuilds the item from its prefab plus the ZDO data and compares it with a fresh prefab
        /// item sharing only the world level, so only the stack count may differ from the prefab;
        /// the stack must be 1 to 1,000,000.
        /// </summary>
        private static ItemDrop.ItemData ReadOffering(ZDO drop, out string name)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(drop.GetPrefab());
            ItemDrop definition = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!definition) throw new InvalidDataException("Refund offering prefab unavailable.");
            ItemDrop.ItemData item = definition.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            ItemDrop.LoadFromZDO(item, drop);
            name = Utils.GetPrefabName(prefab);
            ItemDrop.ItemData expected = definition.m_itemData.Clone();
            expected.m_dropPrefab = prefab;
            expected.m_worldLevel = item.m_worldLevel;
            if (item.m_stack < 1 || item.m_stack > 1000000 || !NativeTheftInventory.SameExceptCount(item, expected))
                throw new InvalidDataException("Refund offering metadata differs from its recorded prefab.");
            return item;
        }
        /// <summary>
        /// Adds the item to the copy inventory while the live one stays untouched, requiring the
        /// full amount to land, new entries to sit in unprotected main rows, old entries not to
        /// move, and the live guards to read the same before and after.
        /// </summary>
        private static bool AddComplete(Player player, Inventory live, Inventory inventory, ItemDrop.ItemData item)
        {
            string prefab = Utils.GetPrefabName(item.m_dropPrefab);
            int requested = item.m_stack;
            // Both inventories must have the same size, because cell checks made on the copy stand
            // for the live grid.
            if (!WildbloodInventory.Current(player, live) || !live.CanAddItem(item, requested)
                || !WildbloodInventory.TryProtected(player, live, out HashSet<Vector2i> protectedCells)
                || !PackPanelGrid.TryMainRows(player, out int mainRows) || mainRows <= 0
                || live.GetWidth() != inventory.GetWidth() || live.GetHeight() != inventory.GetHeight()) return false;
            // The items and their cells are saved so the final check can prove AddItem moved none
            // of the existing stacks.
            ItemDrop.ItemData[] original = inventory.GetAllItems().ToArray();
            Vector2i[] originalCells = original.Select(entry => entry.m_gridPos).ToArray();
            // Sums as long so large stack totals cannot overflow.
            long PrefabCount() => inventory.GetAllItems().Where(i => i.m_dropPrefab && Utils.GetPrefabName(i.m_dropPrefab) == prefab).Sum(i => (long)i.m_stack);
            long before = PrefabCount();
            // AddItem may split the amount over existing stacks and new entries; for example 40
            // added beside a stack of 30 with room for 50 merges 20 and creates a new stack of 20,
            // and the prefab total still rises by exactly 40.
            if (!inventory.AddItem(item) || PrefabCount() - before != requested) return false;
            // Only entries that are new since the snapshot are checked; partial stacks merged into
            // old items keep their cell.
            foreach (ItemDrop.ItemData added in inventory.GetAllItems().Where(i => !original.Contains(i)))
            {
                bool Available(Vector2i cell) => cell.x >= 0 && cell.x < inventory.GetWidth()
                    && cell.y >= 0 && cell.y < inventory.GetHeight()
                    && cell.y < mainRows && !protectedCells.Contains(cell);
                if (Available(added.m_gridPos)) continue;
                Vector2i? replacement = null;
                // Scans row by row from the top left and takes the first free, unprotected cell
                // within the main rows.
                for (int y = 0; y < Math.Min(mainRows, inventory.GetHeight()) && !replacement.HasValue; y++)
                    for (int x = 0; x < inventory.GetWidth(); x++)
                    {
                        Vector2i cell = new Vector2i(x, y);
                        if (Available(cell) && !inventory.GetAllItems().Any(entry => entry.m_gridPos == cell))
                        {
                            replacement = cell;
                            break;
                        }
                    }
                // One new entry without a valid cell fails the whole addition.
                if (!replacement.HasValue) return false;
                added.m_gridPos = replacement.Value;
            }
            // Rechecks the live inventory afterwards so a change in protection or row count during
            // the placement is refused.
            return original.Select((entry, index) => entry.m_gridPos == originalCells[index]).All(unchanged => unchanged)
                && WildbloodInventory.Current(player, live)
                && live.CanAddItem(item, requested)
                && WildbloodInventory.TryProtected(player, live, out HashSet<Vector2i> protectedAfter)
                && protectedCells.SetEquals(protectedAfter)
                && PackPanelGrid.TryMainRows(player, out int mainRowsAfter)
                && mainRowsAfter == mainRows;
        }
        /// <summary>
        /// Lowercase hex of SHA-256, always 64 characters.
        /// </summary>
        private static string Hash(byte[] bytes)
        {
            using SHA256 hash = SHA256.Create();
            return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Journal file names come from the token hash, so token text never becomes part of a path.
        /// </summary>
        private static string Name(string token) => Hash(System.Text.Encoding.UTF8.GetBytes(token));
        /// <summary>
        /// Server claim journals are kept per world under the BepInEx root.
        /// </summary>
        private static string ServerDirectory(long world) => Path.Combine(BepInEx.Paths.BepInExRootPath, "Wildblood.boss-refund-claims", world.ToString(CultureInfo.InvariantCulture));
        /// <summary>
        /// Client grant journals are kept per world and per player ID.
        /// </summary>
        private static string ClientDirectory(long world, long actor) => Path.Combine(BepInEx.Paths.BepInExRootPath, "Wildblood.boss-refund-grants", world.ToString(CultureInfo.InvariantCulture), actor.ToString(CultureInfo.InvariantCulture));
        /// <summary>
        /// Logs only the exception type name.
        /// </summary>
        private static void Warning(Exception error) => Plugin.NativeLogger?.LogWarning("Wildblood boss refund held: " + error.GetType().Name);
        /// <summary>
        /// Shows the pending-recovery text at most once every 5 seconds.
        /// </summary>
        private static void LocalNotice()
        {
            if (Time.unscaledTime >= nextNotice)
            {
                nextNotice = Time.unscaledTime + 5f;
                WildbloodText.TopLeft(WildbloodText.Text("boss_summon_recovery_pending"));
            }
        }
        private static void NoRoom() => WildbloodText.TopLeft(global::Localization.instance.Localize("$msg_noroom"));
        /// <summary>
        /// Asks the sender's client to show the pending-recovery text.
        /// </summary>
        private static void Notice(long sender) => ZRoutedRpc.instance.InvokeRoutedRPC(sender, NoticeRpc, "boss_summon_recovery_pending");
        /// <summary>
        /// Null or oversized packets are dropped before the handler sees them.
        /// </summary>
        private static void Receive(long sender, ZPackage packet, Action<long, byte[]> handler)
        {
            if (packet != null && packet.Size() <= MaximumPacket) handler(sender, packet.GetArray());
        }
        private static void Register()
        {
            ZRoutedRpc bus = ZRoutedRpc.instance;
            // Registration happens once per routed RPC instance, as tracked by the ownership
            // table.
            if (bus == null || NativeRpcOwnership.OwnsRouted(bus, NativeRpcOwner.BossRefundDelivery)) return;
            NativeRpcOwnership.Routed(bus, NativeRpcOwner.BossRefundDelivery, () =>
            {
                bus.Register<ZPackage>(RequestRpc, (sender, packet) => Receive(sender, packet, Request));
                bus.Register<ZPackage>(GrantRpc, (sender, packet) => Receive(sender, packet, Grant));
                bus.Register<ZPackage>(AckRpc, (sender, packet) => Receive(sender, packet, Acknowledge));
                bus.Register<string>(NoticeRpc, (sender, key) =>
                {
                    // Notices are honoured only from the server peer and only with this exact key.
                    if (sender == ZRoutedRpc.instance.GetServerPeerID() && key == "boss_summon_recovery_pending") LocalNotice();
                });
            }, () => { }, RequestRpc, GrantRpc, AckRpc, NoticeRpc);
        }

        /// <summary>
        /// Client recovery runs first on every tick. The server part runs at most once a second: it
        /// removes world drops whose claim is Committed, and resends Decided claims to the paying
        /// player when that player is within range.
        /// </summary>
        internal static void Tick()
        {
            RecoverClient();
            // Server work waits until both plugins and the session authority are ready.
            if (!Plugin.Ready || !Cyribex.Crucible.Plugin.IsReady || !Cyribex.Crucible.Plugin.Session.AuthorityReady || ZRoutedRpc.instance == null) return;
            Register();
            if (!NativeBossAbandon.Authority || !EnsureServer() || Time.unscaledTime < nextServer) return;
            nextServer = Time.unscaledTime + 1f;
            // The ID map is copied first because Destroy removes entries from it.
            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values.ToArray())
            {
                string token = zdo.GetString(NativeBossAbandon.RefundKey, "");
                if (token.Length != 0 && claims.TryGetValue(token, out Claim claim)
                    && claim.State == InventoryDecision.Committed) Destroy(zdo);
            }
            // SendGrant's 2-second throttle keeps this once-a-second resend from repeating faster
            // per recipient.
            foreach (Claim claim in claims.Values.Where(c => c.State == InventoryDecision.Decided).ToArray())
                foreach (long recipient in Recipients(claim.Actor))
                {
                    ZDO player = Character(recipient);
                    if (player != null && Near(player, claim.Position)) SendGrant(recipient, claim);
                }
        }
        /// <summary>
        /// Loads every claim file for the current world once per network instance and world.
        /// Prepared records are promoted to Decided on load. A wrong file name, duplicate token
        /// or more than 4096 files sets serverFault, and nothing is handled until the world or
        /// network changes.
        /// </summary>
        private static bool EnsureServer()
        {
            if (!NativeBossAbandon.Authority) return false;
            long world = ZNet.instance.GetWorldUID();
            // Same network and world: the loaded claims stand, unless a fault was recorded.
            if (ReferenceEquals(serverNetwork, ZNet.instance) && serverWorld == world) return !serverFault;
            // A new world or network discards claims and throttles from the previous one.
            claims.Clear(); sent.Clear(); serverFault = false;
            serverNetwork = ZNet.instance; serverWorld = world;
            try
            {
                string directory = ServerDirectory(world);
                if (!Directory.Exists(directory)) return true;
                // Taking one file past the bound detects overflow without listing the whole
                // directory.
                string[] files = Directory.EnumerateFiles(directory, "*.wal").Take(MaximumClaims + 1).ToArray();
                if (files.Length > MaximumClaims) throw new InvalidDataException("Refund claim history bound.");
                foreach (string file in files)
                    using (InventoryDecisionJournal journal = new InventoryDecisionJournal(file, 1, true))
                    {
                        // Each file holds at most one record; an empty journal is skipped.
                        InventoryDecisionRecord record = journal.Snapshot().SingleOrDefault();
                        if (record == null) continue;
                        Claim claim = VerifyClaim(record, world);
                        // The file must be named after its own token and no token may load twice,
                        // or the whole load faults.
                        if (Path.GetFileNameWithoutExtension(file) != Name(claim.Token) || claims.ContainsKey(claim.Token))
                            throw new InvalidDataException("Refund claim file identity.");
                        // A Prepared record at load is promoted, so every loaded claim is Decided
                        // or Committed.
                        if (record.State == InventoryDecision.Prepared) journal.Transition(record, InventoryDecision.Decided);
                        claim.State = record.State;
                        claims.Add(claim.Token, claim);
                    }
                return true;
            }
            catch (Exception error) { serverFault = true; Warning(error); return false; }
        }
        /// <summary>
        /// A server record must keep the layout Request writes: empty Before, After and Metadata
        /// equal to the claim bytes, fingerprint equal to the hash of those bytes, and an identity
        /// matching the claim.
        /// </summary>
        private static Claim VerifyClaim(InventoryDecisionRecord record, long world)
        {
            Claim claim = Claim.Decode(record.Metadata);
            if (claim.World != world || record.Id != claim.Token || record.Source != claim.Source
                || record.Fingerprint != Hash(record.Metadata) || record.Before.Length != 0 || !record.After.SequenceEqual(record.Metadata)
                || (record.State != InventoryDecision.Prepared && record.State != InventoryDecision.Decided
                    && record.State != InventoryDecision.Committed))
                throw new InvalidDataException("Refund claim journal conflict.");
            return claim;
        }
        /// <summary>
        /// Maps a session ID to that player's character ZDO, or null when the peer is not ready and
        /// connected or the ZDO is not a Player owned by it.
        /// </summary>
        private static ZDO Character(long sender)
        {
            // The host's own session resolves to its local player, only while this machine owns
            // that ZDO.
            if (sender == ZDOMan.GetSessionID())
            {
                Player local = Player.m_localPlayer;
                return local && local.m_nview && local.m_nview.IsValid() && local.m_nview.IsOwner()
                    ? local.m_nview.GetZDO() : null;
            }
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null || !peer.IsReady() || peer.m_rpc == null || !peer.m_rpc.IsConnected() || peer.m_characterID.IsNone()) return null;
            ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            // The player ID on the ZDO must be set and, when the peer reports one, equal to it.
            if (zdo == null || zdo.GetOwner() != sender || zdo.GetLong(ZDOVars.s_playerID, 0L) == 0L
                || (peer.m_playerID != 0L && peer.m_playerID != zdo.GetLong(ZDOVars.s_playerID, 0L))) return null;
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            return prefab && prefab.GetComponent<Player>() ? zdo : null;
        }
        /// <summary>
        /// Within 30 units (900 is 30 squared) and alive; for example an offset of (18, 0, 24)
        /// gives 900 and passes, while (18, 0, 25) gives 949 and fails.
        /// </summary>
        private static bool Near(ZDO player, Vector3 position)
        {
            float distance = (player.GetPosition() - position).sqrMagnitude;
            return float.IsNaN(distance) == false && float.IsInfinity(distance) == false && distance <= 900f && !player.GetBool(ZDOVars.s_dead, false);
        }
        /// <summary>
        /// Yields every session, host included, whose character carries the paying player's ID.
        /// </summary>
        private static IEnumerable<long> Recipients(long actor)
        {
            ZDO localCharacter = Character(ZDOMan.GetSessionID());
            if (localCharacter?.GetLong(ZDOVars.s_playerID, 0L) == actor) yield return ZDOMan.GetSessionID();
            foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
            {
                ZDO zdo = Character(peer.m_uid);
                if (zdo?.GetLong(ZDOVars.s_playerID, 0L) == actor) yield return peer.m_uid;
            }
        }
        /// <summary>
        /// Server handler: admits a new claim for a tagged drop or resends an existing one.
        /// </summary>
        private static void Request(long sender, byte[] bytes)
        {
            if (!NativeBossAbandon.Authority || !EnsureServer()) return;
            bool reserved = false;
            try
            {
                if (bytes == null || bytes.Length > MaximumPacket) return;
                using (MemoryStream stream = new MemoryStream(bytes, false))
                using (BinaryReader reader = new BinaryReader(stream, System.Text.Encoding.UTF8))
                {
                    // Layout is world, player ID, token, then drop ZDOID, as written by Pickup.
                    long world = reader.ReadInt64(), actor = reader.ReadInt64();
                    string token = reader.ReadString();
                    ZDOID id = new ZDOID(reader.ReadInt64(), reader.ReadUInt32());
                    ZDO player = Character(sender);
                    // Trailing bytes, another world, a malformed token or a sender whose character
                    // is not the stated player end the request silently.
                    if (stream.Position != stream.Length || world != serverWorld || !Canonical(token)
                        || player == null || actor == 0L || player.GetLong(ZDOVars.s_playerID, 0L) != actor) return;
                    // A known claim is only resent, never recreated; for a Committed claim any
                    // surviving copies of the drop are removed first.
                    if (claims.TryGetValue(token, out Claim existing))
                    {
                        // Another player or an out-of-range sender only gets a notice.
                        if (existing.Actor != actor || !Near(player, existing.Position)) { Notice(sender); return; }
                        if (existing.State == InventoryDecision.Committed) DestroyCopies(token);
                        SendGrant(sender, existing);
                        return;
                    }
                    ZDO drop = ZDOMan.instance.GetZDO(id);
                    // A new claim needs free capacity, the same drop still carrying this token,
                    // the sender within range and the store reporting the token ready.
                    if (claims.Count >= MaximumClaims || drop == null || drop.GetString(NativeBossAbandon.RefundKey, "") != token
                        || !Near(player, drop.GetPosition()) || !NativeSummonStore.RefundClaimReady(token)) { Notice(sender); return; }
                    ItemDrop.ItemData item = ReadOffering(drop, out string prefab);
                    // Encoding and decoding the new claim applies Decode's checks on prefab name,
                    // amount and world level before anything is written.
                    Claim claim = Claim.Decode(new Claim
                    {
                        World = world, Actor = actor, Token = token, Drop = id, Prefab = prefab,
                        Amount = item.m_stack, WorldLevel = item.m_worldLevel, Position = drop.GetPosition()
                    }.Encode());
                    byte[] encoded = claim.Encode();
                    // From here a failure may leave a partial journal, so the catch sets
                    // serverFault.
                    reserved = true;
                    using (InventoryDecisionJournal journal = new InventoryDecisionJournal(Path.Combine(ServerDirectory(world), Name(token) + ".wal"), 1, false))
                    {
                        // A fresh claim must start from an empty journal file.
                        if (journal.Snapshot().Count != 0) throw new InvalidDataException("Refund claim admission raced retained history.");
                        // Before is empty and both After and Metadata hold the claim bytes,
                        // matching what VerifyClaim expects.
                        InventoryDecisionRecord record = journal.Prepare(token, claim.Source, Hash(encoded), 0d, Array.Empty<byte>(), encoded, encoded);
                        journal.Transition(record, InventoryDecision.Decided);
                        claim.State = record.State;
                    }
                    claims.Add(token, claim);
                    SendGrant(sender, claim);
                }
            }
            catch (Exception error) { if (reserved) serverFault = true; Warning(error); Notice(sender); }
        }
        /// <summary>
        /// Sends at most once per 2 seconds per recipient and token; a call at 10.0 s blocks
        /// further sends until 12.0 s.
        /// </summary>
        private static void SendGrant(long sender, Claim claim)
        {
            string key = sender.ToString(CultureInfo.InvariantCulture) + ":" + claim.Token;
            if (sent.TryGetValue(key, out float when) && Time.unscaledTime < when) return;
            sent[key] = Time.unscaledTime + 2f;
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, GrantRpc, new ZPackage(claim.Encode()));
        }
        /// <summary>
        /// Completes a claim only when the returned bytes equal the stored claim exactly and the
        /// sender is the paying player within range. The journal is reread and checked before the
        /// transition, and drop copies are destroyed only after it is Committed.
        /// </summary>
        private static void Acknowledge(long sender, byte[] bytes)
        {
            if (!NativeBossAbandon.Authority || !EnsureServer()) return;
            bool reserved = false;
            try
            {
                Claim acknowledgement = Claim.Decode(bytes);
                ZDO player = Character(sender);
                // The returned bytes must equal the stored claim byte for byte, and the sender
                // must be the paying player within range.
                if (acknowledgement.World != serverWorld || !claims.TryGetValue(acknowledgement.Token, out Claim claim)
                    || claim.Actor != acknowledgement.Actor || !claim.Encode().SequenceEqual(bytes)
                    || player == null || player.GetLong(ZDOVars.s_playerID, 0L) != claim.Actor || !Near(player, claim.Position)) return;
                // Failures after this point set serverFault, since the journal may be
                // half-updated.
                reserved = true;
                using (InventoryDecisionJournal journal = new InventoryDecisionJournal(Path.Combine(ServerDirectory(serverWorld), Name(claim.Token) + ".wal"), 1, true))
                {
                    // The claim is reread from disk and verified again instead of trusting the
                    // in-memory copy.
                    InventoryDecisionRecord record = journal.Find(claim.Token) ?? throw new InvalidDataException("Refund claim disappeared.");
                    VerifyClaim(record, serverWorld);
                    if (!record.Metadata.SequenceEqual(bytes)) throw new InvalidDataException("Refund acknowledgment changed its claim.");
                    // The Committed transition below needs a Decided record, so a record still
                    // Prepared is promoted first.
                    if (record.State == InventoryDecision.Prepared) journal.Transition(record, InventoryDecision.Decided);
                    journal.Transition(record, InventoryDecision.Committed);
                    claim.State = record.State;
                    // Drops are removed only once Committed is recorded; Tick repeats this removal
                    // for copies that appear later.
                    DestroyCopies(claim.Token);
                }
            }
            catch (Exception error) { if (reserved) serverFault = true; Warning(error); }
        }
        private static void DestroyCopies(string token)
        {
            // The matching ZDOs are collected before destroying so the map is not changed during
            // enumeration.
            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values.Where(z => z.GetString(NativeBossAbandon.RefundKey, "") == token).ToArray()) Destroy(zdo);
        }
        private static void Destroy(ZDO zdo)
        {
            // Taking ownership first lets this machine destroy the ZDO and broadcast its removal.
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZNetView view = ZNetScene.instance.FindInstance(zdo);
            if (view) ZNetScene.instance.Destroy(view.gameObject);
            ZDOMan.instance.DestroyZDO(zdo);
            ZDOMan.instance.SendDestroyed();
        }

        /// <summary>
        /// Replays leftover grant journals at most every 2 seconds, once per receipt context, while
        /// no other transfer holds the inventory.
        /// </summary>
        private static void RecoverClient()
        {
            if (!NativeSummonReceipts.Refresh() || ReferenceEquals(scannedContext, NativeSummonReceipts.Context)
                || Time.unscaledTime < nextRecovery) return;
            nextRecovery = Time.unscaledTime + 2f;
            Player player = Player.m_localPlayer;
            long world = ZNet.instance.GetWorldUID(), actor = player.GetPlayerID();
            string directory = ClientDirectory(world, actor);
            // With no journal directory there is nothing to recover, and the context counts as
            // scanned.
            if (!Directory.Exists(directory)) { scannedContext = NativeSummonReceipts.Context; return; }
            // Another transfer holding the inventory defers recovery without marking the context
            // scanned.
            if (NativeSummonPayment.Held(player.GetInventory()) || NativeRaidChest.Held(player.GetInventory())
                || TheftTransfers.RawHeld(player.GetInventory()) || TheftInventoryGuards.ForeignHeld(player.GetInventory(), true)) return;
            // The inventory is held before any file is read, so a failure below leaves it held.
            Hold(player, world, "recovery");
            try
            {
                string[] files = Directory.EnumerateFiles(directory, "*.wal").Take(MaximumClaims + 1).ToArray();
                if (files.Length > MaximumClaims) throw new InvalidDataException("Refund grant recovery file bound.");
                foreach (string file in files)
                    using (InventoryDecisionJournal journal = new InventoryDecisionJournal(file, 1, true))
                    {
                        InventoryDecisionRecord record = journal.Snapshot().SingleOrDefault();
                        if (record == null) continue;
                        Claim claim = VerifyGrant(record, world, actor);
                        if (Path.GetFileNameWithoutExtension(file) != Name(claim.Token)) throw new InvalidDataException("Refund grant recovery file identity.");
                        Hold(player, world, claim.Source);
                        // An unfinished record stops the scan and keeps the inventory held; the
                        // next attempt starts from the first file.
                        if (!Finish(journal, record, claim, player)) return;
                    }
                // The hold is released only after every journal finished.
                Release();
                scannedContext = NativeSummonReceipts.Context;
            }
            catch (Exception error) { Warning(error); }
        }
        /// <summary>
        /// A client record is checked by its fingerprint over metadata, before and after bytes,
        /// plus the claim's world, player and source.
        /// </summary>
        private static Claim VerifyGrant(InventoryDecisionRecord record, long world, long actor)
        {
            Claim claim = Claim.Decode(record.Metadata);
            if (claim.World != world || claim.Actor != actor || record.Id != claim.Token || record.Source != claim.Source
                || record.Fingerprint != Fingerprint(record.Metadata, record.Before, record.After))
                throw new InvalidDataException("Refund grant journal identity.");
            return claim;
        }
        /// <summary>
        /// Only a Decided or Committed record is applied. Success needs both the participant to
        /// report Committed and the receipt for the source to be confirmed.
        /// </summary>
        private static bool Finish(InventoryDecisionJournal journal, InventoryDecisionRecord record, Claim claim, Player player)
        {
            if (record.State == InventoryDecision.Prepared) journal.Transition(record, InventoryDecision.Decided);
            // Any state other than Decided or Committed here means the grant is not applied.
            if (record.State != InventoryDecision.Decided && record.State != InventoryDecision.Committed) return false;
            NativeSummonInventory store = new NativeSummonInventory(journal, claim.World, claim.Actor.ToString(CultureInfo.InvariantCulture), player, record);
            DurableInventoryParticipant participant = new DurableInventoryParticipant(journal, store, () => Time.realtimeSinceStartupAsDouble);
            return participant.Commit(record.Id) == InventoryDecision.Committed && store.ReceiptConfirmed(record.Source);
        }
        /// <summary>
        /// Writes the three arrays into one package and hashes it, so changing any of them changes
        /// the fingerprint.
        /// </summary>
        private static string Fingerprint(byte[] metadata, byte[] before, byte[] after)
        {
            ZPackage package = new ZPackage();
            package.Write(metadata);
            package.Write(before);
            package.Write(after);
            return Hash(package.GetArray());
        }
        /// <summary>
        /// Client handler: applies a server grant once, journals it, and acknowledges with the
        /// exact received bytes.
        /// </summary>
        private static void Grant(long sender, byte[] bytes)
        {
            // Grants are taken only from the server peer, only once receipts are loaded, and never
            // while another Grant call runs.
            if (granting || ZRoutedRpc.instance == null || sender != ZRoutedRpc.instance.GetServerPeerID() || !NativeSummonReceipts.Refresh()) return;
            Player player = Player.m_localPlayer;
            Inventory inventory = player.GetInventory();
            Claim packet = null;
            string recoveryPath = "";
            try
            {
                Claim claim = Claim.Decode(bytes);
                packet = claim;
                // The player must be alive, not teleporting, within 30 units of the claim, and the
                // inventory must not be held by another transfer or by a different refund source.
                if (claim.World != ZNet.instance.GetWorldUID() || claim.Actor != player.GetPlayerID()
                    || !WildbloodInventory.Current(player, inventory) || player.IsDead() || player.IsTeleporting()
                    || !Finite(player.transform.position - claim.Position)
                    || (player.transform.position - claim.Position).sqrMagnitude > 900f
                    || NativeSummonPayment.Held(inventory) || TheftTransfers.RawHeld(inventory)
                    || NativeRaidChest.Held(inventory) || TheftInventoryGuards.ForeignHeld(inventory, true)
                    || (Held(inventory) && heldSource != claim.Source)) return;
                granting = true;
                recoveryPath = Path.Combine(ClientDirectory(claim.World, claim.Actor), Name(claim.Token) + ".wal");
                // A receipt for this source means the grant was applied earlier, so its journal
                // must already exist.
                bool hasReceipt = player.m_customData.ContainsKey(NativeTheftInventory.ReceiptKey(claim.Source));
                if (hasReceipt && !File.Exists(recoveryPath)) { Hold(player, claim.World, claim.Source); throw new InvalidDataException("Refund receipt has no grant journal."); }
                using (InventoryDecisionJournal journal = new InventoryDecisionJournal(recoveryPath, 1, hasReceipt))
                {
                    InventoryDecisionRecord record = journal.Find(claim.Token);
                    if (record == null)
                    {
                        // A new record needs an empty, admissible journal and no receipt.
                        if (journal.Snapshot().Count != 0 || !journal.CanAdmit || hasReceipt) throw new InvalidDataException("Refund grant admission conflict.");
                        GameObject prefab = ZNetScene.instance.GetPrefab(claim.Prefab);
                        ItemDrop definition = prefab ? prefab.GetComponent<ItemDrop>() : null;
                        if (!definition) return;
                        byte[] before = NativeTheftInventory.Bytes(inventory);
                        Inventory comparison = NativeTheftInventory.Read(before);
                        ItemDrop.ItemData delivered = definition.m_itemData.Clone();
                        delivered.m_dropPrefab = prefab;
                        delivered.m_stack = claim.Amount;
                        delivered.m_worldLevel = claim.WorldLevel;
                        delivered.m_pickedUp = true;
                        // The addition is tried on a copy read back from the inventory bytes; no
                        // room shows the game's no-room message.
                        if (!AddComplete(player, inventory, comparison, delivered)) { NoRoom(); return; }
                        // The live inventory must be byte-identical to the snapshot, or the
                        // prepared before state would be stale.
                        if (!NativeTheftInventory.Bytes(inventory).SequenceEqual(before)) return;
                        byte[] after = NativeTheftInventory.Bytes(comparison);
                        // The hold is taken before Prepare so the journaled inventory cannot
                        // change while the record is written.
                        Hold(player, claim.World, claim.Source);
                        // The received packet is kept as metadata so later grants and
                        // acknowledgements are compared byte for byte.
                        record = journal.Prepare(claim.Token, claim.Source, Fingerprint(bytes, before, after), 0d, before, after, bytes);
                    }
                    Hold(player, claim.World, claim.Source);
                    VerifyGrant(record, claim.World, claim.Actor);
                    if (!record.Metadata.SequenceEqual(bytes)) throw new InvalidDataException("Refund grant conflicts with retained claim.");
                    // If Finish fails, the inventory stays held and no acknowledgement is sent;
                    // recovery retries later.
                    if (!Finish(journal, record, claim, player)) return;
                    Release();
                    // The acknowledgement repeats the grant bytes, which Acknowledge requires to
                    // equal its stored claim.
                    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), AckRpc, new ZPackage(bytes));
                }
            }
            catch (Exception error)
            {
                // If a journal was written, the inventory is held so recovery handles it; the file
                // check's own errors are ignored.
                if (packet != null && recoveryPath.Length > 0)
                {
                    try
                    {
                        if (new FileInfo(recoveryPath).Length > 0) Hold(player, packet.World, packet.Source);
                    }
                    catch { }
                }
                Warning(error); LocalNotice();
            }
            finally { granting = false; }
        }
        /// <summary>
        /// Clearing scannedContext makes RecoverClient scan the journals again.
        /// </summary>
        private static void Hold(Player player, long world, string source)
        {
            heldPlayer = player; heldInventory = player.GetInventory(); heldWorld = world; heldSource = source; scannedContext = null;
        }
        private static void Release()
        {
            heldPlayer = null; heldInventory = null; heldWorld = 0L; heldSource = "";
        }
        /// <summary>
        /// Starts a refund for a tagged drop touched by the local player; the item itself is never
        /// picked up here.
        /// </summary>
        private static void Pickup(ItemDrop drop, Humanoid user)
        {
            string token = Token(drop);
            if (token.Length == 0 || user != Player.m_localPlayer || !NativeSummonReceipts.Refresh()) return;
            Register();
            // A malformed token or RPC handlers owned elsewhere only show the pending notice.
            if (!Canonical(token) || !NativeRpcOwnership.OwnsRouted(ZRoutedRpc.instance, NativeRpcOwner.BossRefundDelivery)) { LocalNotice(); return; }
            long world = ZNet.instance.GetWorldUID(), actor = Player.m_localPlayer.GetPlayerID();
            // Without a receipt for this source, the item must fit first; with one, the request
            // only lets the server resend the grant.
            if (!NativeSummonReceipts.Has("boss-refund:" + world.ToString(CultureInfo.InvariantCulture) + ":" + actor.ToString(CultureInfo.InvariantCulture) + ":" + token))
            {
                try
                {
                    Inventory live = Player.m_localPlayer.GetInventory();
                    if (NativeSummonPayment.Held(live) || NativeRaidChest.Held(live) || TheftTransfers.RawHeld(live)
                        || TheftInventoryGuards.ForeignHeld(live, true)) return;
                    ItemDrop.ItemData item = ReadOffering(drop.m_nview.GetZDO(), out string prefab);
                    byte[] current = NativeTheftInventory.Bytes(live);
                    Inventory comparison = NativeTheftInventory.Read(current);
                    // The room check uses a copy; any change to the live inventory counts as no
                    // room.
                    if (!AddComplete(Player.m_localPlayer, live, comparison, item) || !NativeTheftInventory.Bytes(live).SequenceEqual(current)) { NoRoom(); return; }
                }
                catch (Exception error) { Warning(error); LocalNotice(); return; }
            }
            // Entries older than 10 seconds are dropped; a token requested within the last second,
            // or 128 pending tokens, skip this request.
            foreach (string expired in requested.Where(p => Time.unscaledTime - p.Value > 10f).Select(p => p.Key).ToArray()) requested.Remove(expired);
            if (requested.TryGetValue(token, out float when) && Time.unscaledTime - when < 1f || requested.Count >= 128) return;
            requested[token] = Time.unscaledTime;
            using (MemoryStream stream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true))
                {
                    // Field order must match the reads in Request.
                    writer.Write(ZNet.instance.GetWorldUID());
                    writer.Write(Player.m_localPlayer.GetPlayerID());
                    writer.Write(token);
                    writer.Write(drop.m_nview.GetZDO().m_uid.UserID);
                    writer.Write(drop.m_nview.GetZDO().m_uid.ID);
                }
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), RequestRpc, new ZPackage(stream.ToArray()));
            }
        }
        /// <summary>
        /// Clears every server and client cache and drops any hold, so the next Tick reloads from
        /// disk.
        /// </summary>
        internal static void Reset()
        {
            claims.Clear(); sent.Clear(); requested.Clear();
            serverNetwork = null; serverWorld = 0L; serverFault = false; scannedContext = null; nextServer = 0f;
            Release();
        }
        /// <summary>
        /// Refund claim exchanged between server and client and stored as journal metadata; State
        /// is kept only in memory.
        /// </summary>
        private sealed class Claim
        {
            internal long World, Actor;
            internal ZDOID Drop;
            internal int Amount, WorldLevel;
            internal Vector3 Position;
            internal InventoryDecision State;
            internal string Token = "", Prefab = "";
            /// <summary>
            /// Source string shared with the receipt check in Pickup and with journal records.
            /// </summary>
            internal string Source => "boss-refund:" + World.ToString(CultureInfo.InvariantCulture) + ":" + Actor.ToString(CultureInfo.InvariantCulture) + ":" + Token;
            internal byte[] Encode()
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    using (BinaryWriter writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true))
                    {
                        // Version 1, then world, player, token, drop ID, prefab, amount, world
                        // level and position; Decode reads the same order.
                        writer.Write(1); writer.Write(World); writer.Write(Actor); writer.Write(Token);
                        writer.Write(Drop.UserID); writer.Write(Drop.ID); writer.Write(Prefab);
                        writer.Write(Amount); writer.Write(WorldLevel); writer.Write(Position.x); writer.Write(Position.y); writer.Write(Position.z);
                    }
                    return stream.ToArray();
                }
            }
            /// <summary>
            /// Decode accepts only version 1 with every byte consumed and every field within its
            /// range; anything else throws.
            /// </summary>
            internal static Claim Decode(byte[] bytes)
            {
                if (bytes == null || bytes.Length > MaximumPacket) throw new InvalidDataException("Refund claim packet bound.");
                using (MemoryStream stream = new MemoryStream(bytes, false))
                using (BinaryReader reader = new BinaryReader(stream, System.Text.Encoding.UTF8))
                {
                    if (reader.ReadInt32() != 1) throw new InvalidDataException("Refund claim version.");
                    Claim claim = new Claim { World = reader.ReadInt64(), Actor = reader.ReadInt64(), Token = reader.ReadString(), Drop = new ZDOID(reader.ReadInt64(), reader.ReadUInt32()), Prefab = reader.ReadString(), Amount = reader.ReadInt32(), WorldLevel = reader.ReadInt32(), Position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()) };
                    if (stream.Position != stream.Length || claim.World == 0L || claim.Actor == 0L || !Canonical(claim.Token)
                        || string.IsNullOrWhiteSpace(claim.Prefab) || claim.Prefab.Length > 256 || claim.Prefab.IndexOfAny(new[] { '\0', '\r', '\n' }) >= 0
                        || claim.Amount < 1 || claim.Amount > 1000000 || claim.WorldLevel < 0 || claim.WorldLevel > 10000 || !Finite(claim.Position)) throw new InvalidDataException("Refund claim facts.");
                    return claim;
                }
            }
        }

        /// <summary>
        /// CanPickup reports false for tagged drops so they are not collected automatically.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop), "CanPickup")]
        internal static class PickupGuard
        {
            private static bool Prefix(ItemDrop __instance, ref bool __result)
            {
                if (Token(__instance).Length == 0) return true;
                __result = false;
                return false;
            }
        }

        /// <summary>
        /// Interacting with a tagged drop starts a refund request instead of the game's pickup.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop), "Interact")]
        internal static class Interact
        {
            [HarmonyPriority(Priority.VeryHigh)]
            private static bool Prefix(ItemDrop __instance, object[] __args, ref bool __result)
            {
                if (Token(__instance).Length == 0) return true;
                Pickup(__instance, __args.OfType<Humanoid>().FirstOrDefault());
                __result = false;
                return false;
            }
        }

        /// <summary>
        /// Patches every Humanoid method named Pickup, so direct pickups of tagged drops are
        /// diverted as well.
        /// </summary>
        [HarmonyPatch]
        internal static class NativePickup
        {
            private static IEnumerable<System.Reflection.MethodBase> TargetMethods() => typeof(Humanoid).GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).Where(m => m.Name == "Pickup");
            [HarmonyPriority(Priority.VeryHigh)]
            private static bool Prefix(Humanoid __instance, object[] __args)
            {
                // The drop is the first GameObject argument that has an ItemDrop component.
                ItemDrop drop = __args.OfType<GameObject>().Select(go => go ? go.GetComponent<ItemDrop>() : null).FirstOrDefault(item => item);
                if (!drop || Token(drop).Length == 0) return true;
                Pickup(drop, __instance);
                return false;
            }
        }
    }
}
