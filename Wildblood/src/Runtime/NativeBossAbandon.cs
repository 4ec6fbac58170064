/*
 * Makes boss summons at offering bowls server-decided and tracks each summon on a per-altar ledger
 * until it settles. A client's summon goes out as a request RPC. The server checks it, reserves a
 * Pending ledger entry and records payer, mode and spawn point on the altar ZDO. Payment is taken
 * either from the item stands directly or by asking the payer's client to pay. Only after payment
 * does the server spawn the boss, and a transpiled hook tags the spawned boss ZDO. Tick runs once
 * a second to retry queued requests and rebuild the boss group, record deaths and feed abandonment
 * inputs to the ledger. All state lives in static fields and is rebuilt whenever the world UID
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using ZalraRia.Wildblood.Adopted.Aspects;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Bosses;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Integration;
using HarmonyLib;
using ZalraRia.Cyribex.Crucible;
using UnityEngine;

namespace ZalraRia.Wildblood.Runtime
{
    /// <summary>Durable native boss-summon ledger and payment receipt.</summary>
    internal static class NativeBossAbandon
    {
        /// <summary>
        /// ZDO field names read and written by this class. Any ZDO holding a non-empty byte array
        /// under ImageKey gets a store opened for it in EnsureWorld.
        /// </summary>
        internal const string ImageKey = "wildblood.summon.image";
        internal const string RefundKey = "wildblood.summon.refund";
        internal const string HoldKey = "wildblood.summon.hold";
        internal const string BossKey = "wildblood.summon.altar";
        /// <summary>
        /// Written by ControllerReady and by the MaxHealth postfix; FullHealth falls back to it
        /// when the boss has no live instance.
        /// </summary>
        internal const string MaxHealthKey = "wildblood.summon.max-health";
        internal const string PrimaryKey = "wildblood.summon.primary";
        internal const string PendingIdKey = "wildblood.summon.pending-id";
        /// <summary>
        /// Set by MarkDead before anything else, so FinalizePending treats that member as removed
        /// even while the ledger is still Pending.
        /// </summary>
        internal const string DeathSeenKey = "wildblood.summon.death-seen";
        internal const string PrimaryIdentityKey = "wildblood.summon.primary-identity";
        internal const string TwinIdentityKey = "wildblood.summon.twin-identity";
        internal const string TetherIdentityKey = "wildblood.summon.tether-identity";
        internal const string SummonIdKey = "wildblood.summon.id";
        /// <summary>
        /// Set only in Spawned. FinalizePending uses it to find the primary by scanning when the
        /// altar has lost PrimaryIdentityKey.
        /// </summary>
        internal const string PrimaryBornKey = "wildblood.summon.primary-born";
        /// <summary>
        /// Stored on boss copies by CopyIdentity, and used by RepairLinks to re-point the phantom
        /// link from an identity string.
        /// </summary>
        internal const string PhantomIdentityKey = "wildblood.summon.phantom-parent";
        /// <summary>
        /// Register registers these five names together and also passes them to the RPC ownership
        /// helper.
        /// </summary>
        private const string RequestRpc = "Wildblood.Summon.Request";
        private const string NoticeRpc = "Wildblood.Summon.Notice";
        private const string DeathRpc = "Wildblood.Summon.Death";
        private const string OfferRpc = "Wildblood.Summon.Offer";
        private const string PaidRpc = "Wildblood.Summon.Paid";
        /// <summary>
        /// Holds the SummonId once payment for that summon has been taken. An empty string means
        /// unpaid, and Schedule spawns only when it equals the ledger's SummonId.
        /// </summary>
        private const string PaidKey = "wildblood.summon.paid";
        private const string PayerKey = "wildblood.summon.payer";
        private const string InventoryKey = "wildblood.summon.inventory";
        private const string SpawnPointKey = "wildblood.summon.spawn-point";

        /// <summary>
        /// One store per altar, keyed by the altar's identity string from SetIdentity. Store
        /// creates entries lazily, and Reset disposes them.
        /// </summary>
        private static readonly Dictionary<string, NativeSummonStore> stores =
            new Dictionary<string, NativeSummonStore>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by Id of the altar ZDOID, so at most one request per altar waits here. Tick
        /// retries each entry until Process returns true.
        /// </summary>
        private static readonly Dictionary<string, QueuedRequest> requests =
            new Dictionary<string, QueuedRequest>(StringComparer.Ordinal);
        /// <summary>
        /// UID of the world whose state the dictionaries hold. Reset sets it to 0, which forces the
        /// next EnsureWorld to reload.
        /// </summary>
        private static long world;
        /// <summary>
        /// Unscaled time before which Tick skips its work; Tick sets it one second ahead each time
        /// it runs.
        /// </summary>
        private static float next;
        /// <summary>
        /// True only while this class itself calls Reserve or SpawnBoss. Reserve throws without it,
        /// and the OwnerAdmission prefix lets boss spawns through only while it is set.
        /// </summary>
        private static bool executing;
        /// <summary>
        /// Base64 context built in Process and read by Reserve into the new ledger snapshot. The
        /// finally block in Process clears it even if Reserve throws.
        /// </summary>
        private static string pendingContext = "";

        /// <summary>
        /// Needs the plugin ready, this peer to be the server with a loaded world, and the session
        /// to report authority. Every server-side handler here returns early when it is false.
        /// </summary>
        internal static bool Authority =>
            Plugin.Ready && ZNet.instance && ZNet.instance.IsServer() && ZNet.m_world != null &&
            ZalraRia.Cyribex.Crucible.Plugin.Session.AuthorityReady && ZalraRia.Cyribex.Crucible.Plugin.Session.IsAuthority;
        private static bool Active => WildbloodModules.Active(WildbloodModule.Bosses);
        internal static long World => ZNet.instance.GetWorldUID();
        /// <summary>
        /// Network time in seconds, passed to Observe as the current time.
        /// </summary>
        internal static double Now => ZNet.instance.GetTimeSeconds();

        /// <summary>
        /// Captures one request. Expires is fixed at construction to 15 seconds of unscaled time,
        /// after which Process drops the request with a notice.
        /// </summary>
        private sealed class QueuedRequest
        {
            internal readonly long Sender;
            internal readonly ZDOID Altar;
            internal readonly bool Inventory;
            internal readonly float Expires;

            internal QueuedRequest(long sender, ZDOID altar, bool inventory)
            {
                Sender = sender;
                Altar = altar;
                Inventory = inventory;
                Expires = Time.unscaledTime + 15f;
            }
        }

        /// <summary>
        /// Only bowls whose boss prefab has a Character reporting IsBoss are governed; every other
        /// bowl goes through the game's normal path.
        /// </summary>
        private static bool IsBoss(OfferingBowl bowl)
        {
            return bowl && bowl.m_bossPrefab && bowl.m_bossPrefab.GetComponent<Character>()?.IsBoss() == true;
        }

        /// <summary>
        /// The ZDO of the nearest ZNetView at or above the bowl, or null when there is none.
        /// </summary>
        internal static ZDO Altar(OfferingBowl bowl)
        {
            return bowl.GetComponentInParent<ZNetView>()?.GetZDO();
        }

        internal static string Id(ZDOID id)
        {
            return NativeSummonIdentity.Id(id);
        }

        internal static string SetIdentity(ZDO zdo)
        {
            return NativeSummonIdentity.Enlist(zdo);
        }

        /// <summary>
        /// Splits on ':' and needs exactly two parts, so "123:45" gives ZDOID(123, 45). Anything
        /// else throws InvalidDataException, and number parse errors propagate to the caller.
        /// </summary>
        internal static ZDOID Parse(string id)
        {
            string[] parts = id.Split(':');
            if (parts.Length != 2)
            {
                throw new InvalidDataException("Invalid summon ZDO identity.");
            }
            return new ZDOID(
                long.Parse(parts[0], CultureInfo.InvariantCulture),
                uint.Parse(parts[1], CultureInfo.InvariantCulture));
        }

        internal static ZDO Find(string id)
        {
            return NativeSummonIdentity.Find(id);
        }

        /// <summary>
        /// The receiving client shows the key only when it comes from the server peer and is one of
        /// the two handled keys.
        /// </summary>
        private static void Notice(long peer, string key)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, NoticeRpc, key);
        }

        /// <summary>
        /// Safe to call repeatedly. It returns when the bus is missing or this owner already holds
        /// the routed names; otherwise the first delegate registers all five handlers. The second
        /// delegate passed to the helper does nothing.
        /// </summary>
        private static void Register()
        {
            ZRoutedRpc bus = ZRoutedRpc.instance;
            if (bus == null || Adopted.Runtime.NativeRpcOwnership.OwnsRouted(
                    bus, Adopted.Runtime.NativeRpcOwner.BossAbandon))
            {
                return;
            }
            Adopted.Runtime.NativeRpcOwnership.Routed(
                bus,
                Adopted.Runtime.NativeRpcOwner.BossAbandon,
                () =>
                {
                    bus.Register<ZDOID, bool>(RequestRpc, Request);
                    bus.Register<string>(NoticeRpc, delegate (long sender, string key)
                    {
                        if (sender == ZRoutedRpc.instance.GetServerPeerID() &&
                            (key == "boss_summon_blocked" || key == "boss_summon_recovery_pending"))
                        {
                            WildbloodText.TopLeft(WildbloodText.Text(key));
                        }
                    });
                    bus.Register<ZDOID>(DeathRpc, Death);
                    // Runs on the payer's client. Only offers sent by the server are honoured, and
                    // PaidRpc goes back only when NativeSummonPayment.Pay returns true, so the
                    // server learns of payment after the client has taken it.
                    bus.Register<ZDOID, string, string, int>(
                        OfferRpc,
                        delegate (long sender, ZDOID altar, string summon, string prefab, int amount)
                        {
                            if (sender == ZRoutedRpc.instance.GetServerPeerID() &&
                                NativeSummonPayment.Pay(altar, summon, prefab, amount))
                            {
                                ZRoutedRpc.instance.InvokeRoutedRPC(sender, PaidRpc, altar, summon);
                            }
                        });
                    bus.Register<ZDOID, string>(PaidRpc, Paid);
                },
                () =>
                {
                },
                RequestRpc,
                NoticeRpc,
                DeathRpc,
                OfferRpc,
                PaidRpc);
        }

        /// <summary>
        /// Result of the InitiateSpawnBoss prefix. It returns true, letting the game run, for
        /// non-boss bowls or when the module is off. For boss bowls it always returns false and
        /// sends the altar uid and inventory flag to the server instead. When the altar ZDO is
        /// missing or the RPCs are not owned, it only shows the recovery-pending text.
        /// </summary>
        internal static bool Initiate(OfferingBowl bowl, bool inventory)
        {
            if (!Active || !IsBoss(bowl))
            {
                return true;
            }
            Register();
            ZDO altarZdo = Altar(bowl);
            if (altarZdo != null &&
                Adopted.Runtime.NativeRpcOwnership.OwnsRouted(ZRoutedRpc.instance,
                    Adopted.Runtime.NativeRpcOwner.BossAbandon))
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(
                    ZRoutedRpc.instance.GetServerPeerID(),
                    RequestRpc,
                    altarZdo.m_uid,
                    inventory);
            }
            else
            {
                WildbloodText.TopLeft(WildbloodText.Text("boss_summon_recovery_pending"));
            }
            return false;
        }

        /// <summary>
        /// Server handler for RequestRpc. A second request for an altar already queued gets
        /// "blocked", and a queue already holding 128 entries gets "recovery pending". Otherwise
        /// the request is processed at once and queued for Tick only if Process returns false.
        /// Exceptions log just the type name and notify the sender.
        /// </summary>
        private static void Request(long sender, ZDOID id, bool inventory)
        {
            if (!Authority || !Active)
            {
                return;
            }
            try
            {
                EnsureWorld();
                string key = Id(id);
                if (requests.ContainsKey(key))
                {
                    Notice(sender, "boss_summon_blocked");
                    return;
                }
                if (requests.Count >= 128)
                {
                    Notice(sender, "boss_summon_recovery_pending");
                    return;
                }
                QueuedRequest request = new QueuedRequest(sender, id, inventory);
                if (!Process(request))
                {
                    requests.Add(key, request);
                }
            }
            catch (Exception exception)
            {
                Plugin.NativeLogger?.LogWarning(
                    "Wildblood summon held: " + exception.GetType().Name);
                Notice(sender, "boss_summon_recovery_pending");
            }
        }

        /// <summary>
        /// Returns true when the request is finished: accepted, rejected or failed. The caller then
        /// discards it. It returns false only when the bowl or its stands are not yet valid network
        /// objects, so Tick retries until Expires.
        /// </summary>
        private static bool Process(QueuedRequest request)
        {
            long sender = request.Sender;
            ZDOID id = request.Altar;
            bool inventory = request.Inventory;
            try
            {
                if (!Authority || !Active)
                {
                    return true;
                }
                // Checking expiry first bounds the retries to 15 seconds after the request was
                // made.
                if (Time.unscaledTime >= request.Expires)
                {
                    Notice(sender, "boss_summon_recovery_pending");
                    return true;
                }
                ZDO altar = ZDOMan.instance.GetZDO(id);
                // The requester's character must exist with health above zero and stand within 20
                // of the altar ZDO's position; otherwise the request is dropped silently.
                if (altar == null || !PlayerNear(sender, altar.GetPosition(), 20f))
                {
                    return true;
                }
                GameObject prefab = ZNetScene.instance.GetPrefab(altar.GetPrefab());
                // Since && binds tighter than ||, this rejects a missing prefab, or one that has
                // neither an OfferingBowl child nor a LocationProxy.
                if (!prefab || !prefab.GetComponentInChildren<OfferingBowl>(true) &&
                    !prefab.GetComponent<LocationProxy>())
                {
                    return true;
                }
                // Instantiates the altar on the server when it is not loaded, so the OfferingBowl
                // component can be inspected and driven.
                GameObject instance =
                    ZNetScene.instance.FindInstance(id) ?? ZNetScene.instance.CreateObject(altar);
                OfferingBowl bowl = instance ? instance.GetComponentInChildren<OfferingBowl>() : null;
                if (!bowl || bowl.m_nview == null || !bowl.m_nview.IsValid())
                {
                    return false;
                }
                // The inventory flag must be the opposite of m_useItemStands: inventory payment is
                // only for bowls without stands, and stand payment only for bowls with them. The
                // bowl's own ZDO must also be the requested one.
                if (!IsBoss(bowl) || inventory == bowl.m_useItemStands ||
                    Altar(bowl) is not ZDO owned || owned.m_uid != id)
                {
                    return true;
                }
                NativeSummonStore ledger = Store(altar);
                // The reply is "blocked" only when the ledger is ready and its stage is Alive; an
                // unready ledger or any other blocking stage gets "recovery pending".
                if (!ledger.Ready || ledger.State?.BlocksSummon == true)
                {
                    Notice(sender, ledger.Ready && ledger.State?.Stage == SummonStage.Alive ?
                        "boss_summon_blocked" : "boss_summon_recovery_pending");
                    return true;
                }
                // The server takes ownership of the altar before writing fields to it.
                altar.SetOwner(ZDOMan.GetSessionID());
                if (bowl.m_useItemStands)
                {
                    // Instantiates every unloaded ZDO whose prefab is an ItemStand with the bowl's
                    // name prefix and lies within m_itemstandMaxRange, so FindItemStands can see
                    // it. The loop runs over a copied array of the values.
                    ZDO[] attachments = ZDOMan.instance.m_objectsByID.Values.ToArray();
                    foreach (ZDO attachment in attachments)
                    {
                        GameObject stand = ZNetScene.instance.GetPrefab(attachment.GetPrefab());
                        if (stand && stand.GetComponent<ItemStand>() &&
                            stand.name.StartsWith(bowl.m_itemStandPrefix, StringComparison.Ordinal) &&
                            Vector3.Distance(attachment.GetPosition(), bowl.transform.position) <=
                                bowl.m_itemstandMaxRange &&
                            !ZNetScene.instance.FindInstance(attachment))
                        {
                            ZNetScene.instance.CreateObject(attachment);
                        }
                    }
                }
                if (bowl.IsBossSpawnQueued())
                {
                    Notice(sender, "boss_summon_blocked");
                    return true;
                }
                if (bowl.m_useItemStands)
                {
                    System.Collections.Generic.List<ItemStand> stands = bowl.FindItemStands();
                    // A stand without a valid view means it is still loading, so the request is
                    // retried. No stands, or any empty stand, drops the request.
                    if (stands.Any(stand => stand.m_nview == null || !stand.m_nview.IsValid()))
                    {
                        return false;
                    }
                    if (stands.Count == 0 || stands.Any(stand => !stand.HaveAttachment()))
                    {
                        return true;
                    }
                }
                // CanSpawnBoss yields the spawnPoint that is stored on the altar and later reused
                // by Schedule.
                if (!bowl.CanSpawnBoss(bowl.GetSpawnPosition(), out Vector3 spawnPoint))
                {
                    return true;
                }
                // The payer is the character's s_playerID, not the network peer id, so payment can
                // be matched after a reconnect. 0 means no character was found.
                long payer = Actor(sender);
                if (payer == 0L)
                {
                    return true;
                }
                if (bowl.m_useItemStands)
                {
                    // The server owns each stand ZDO before RemoveAltarItems clears them in stand
                    // mode.
                    foreach (ItemStand stand in bowl.FindItemStands())
                    {
                        stand.m_nview.GetZDO().SetOwner(ZDOMan.GetSessionID());
                    }
                }
                // Context layout: version 1, payer, inventory flag, spawn point. RestoreContext
                // reads it in the same order and rejects any other version or leftover bytes.
                ZPackage package = new ZPackage();
                package.Write(1);
                package.Write(payer);
                package.Write(inventory);
                package.Write(spawnPoint);
                pendingContext = Convert.ToBase64String(package.GetArray());
                // Reserve throws unless executing is set. The finally block resets both fields so
                // a failed reservation leaves neither behind.
                executing = true;
                try
                {
                    Reserve(bowl);
                }
                finally
                {
                    executing = false;
                    pendingContext = "";
                }
                // Confirms Reserve really left a Pending ledger. Otherwise the throw ends in the
                // catch below, which notifies the sender.
                if (ledger.State?.Stage != SummonStage.Pending)
                {
                    throw new InvalidOperationException("Summon reservation missing.");
                }
                altar.Set(PayerKey, payer);
                altar.Set(InventoryKey, inventory);
                // PaidKey is cleared so that Schedule waits until payment for this summon is
                // confirmed.
                altar.Set(PaidKey, "");
                altar.Set(SpawnPointKey, spawnPoint);
                // Inventory mode asks the payer's client to pay, and the spawn follows in Paid.
                // Stand mode debits on the server, checks that every stand is empty, marks the
                // summon paid and schedules the spawn now.
                if (inventory)
                {
                    Offer(ledger, sender);
                }
                else
                {
                    bowl.RemoveAltarItems();
                    if (bowl.FindItemStands().Any(stand => stand.HaveAttachment()))
                    {
                        throw new IOException("Summon stands not debited.");
                    }
                    altar.Set(PaidKey, ledger.State.SummonId);
                    Schedule(ledger);
                }
                ZNet.instance.Save(false, false, false);
                return true;
            }
            catch (Exception exception)
            {
                Plugin.NativeLogger?.LogWarning(
                    "Wildblood summon held: " + exception.GetType().Name);
                Notice(sender, "boss_summon_recovery_pending");
                // Any failure counts as finished, so a faulty request is never retried.
                return true;
            }
        }

        /// <summary>
        /// For the server's own session id it uses the local player; for others it uses the peer's
        /// character id. A missing health field defaults to 1 and counts as alive.
        /// </summary>
        private static bool PlayerNear(long sender, Vector3 position, float distance)
        {
            ZDOID? character = sender == ZDOMan.GetSessionID()
                ? Player.m_localPlayer?.GetZDOID()
                : ZNet.instance.GetPeer(sender)?.m_characterID;
            ZDO body = character.HasValue ? ZDOMan.instance.GetZDO(character.Value) : null;
            return body != null && body.GetFloat(ZDOVars.s_health, 1f) > 0f &&
                   Vector3.Distance(body.GetPosition(), position) <= distance;
        }

        /// <summary>
        /// Same character lookup as PlayerNear. It returns the character ZDO's s_playerID, or 0
        /// when any step is missing.
        /// </summary>
        private static long Actor(long sender)
        {
            ZDOID? character = sender == ZDOMan.GetSessionID()
                ? Player.m_localPlayer?.GetZDOID()
                : ZNet.instance.GetPeer(sender)?.m_characterID;
            return character.HasValue ? ZDOMan.instance.GetZDO(character.Value)?.GetLong(ZDOVars.s_playerID, 0L) ?? 0L : 0L;
        }

        /// <summary>
        /// Sends the payment request only when the ledger records exactly one offering, which is
        /// the case Reserve produces for bowls without stands. The client gets the altar uid,
        /// SummonId, prefab name and amount.
        /// </summary>
        private static void Offer(NativeSummonStore store, long peer)
        {
            SummonLedgerSnapshot state = store.State;
            if (state == null || state.Offerings.Count != 1)
            {
                return;
            }
            SummonOffering offering = state.Offerings[0];
            ZDO altar = Find(state.AltarId);
            if (altar != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, OfferRpc, altar.m_uid,
                    state.SummonId, offering.Prefab, offering.Amount);
            }
        }

        /// <summary>
        /// Accepted only when the SummonId matches the store, the altar is in inventory mode, and
        /// the sender's character has the recorded payer id. A matching Paid that repeats is
        /// stopped by Schedule's own checks.
        /// </summary>
        private static void Paid(long sender, ZDOID altarId, string summon)
        {
            if (!Authority || !stores.TryGetValue(Id(altarId), out NativeSummonStore store) ||
                store.State?.SummonId != summon)
            {
                return;
            }
            ZDO altar = ZDOMan.instance.GetZDO(altarId);
            if (altar == null || altar.GetLong(PayerKey, 0L) != Actor(sender) ||
                !altar.GetBool(InventoryKey, false))
            {
                return;
            }
            altar.SetOwner(ZDOMan.GetSessionID());
            altar.Set(PaidKey, summon);
            Schedule(store);
        }

        /// <summary>
        /// Spawns only when the ledger is Pending, paid for its current SummonId, has no primary
        /// recorded yet, and the bowl is valid with no spawn queued. Tick calls it every second, so
        /// a paid summon left unspawned is picked up again later. The stored spawn point is used,
        /// falling back to the bowl's current spawn position.
        /// </summary>
        private static void Schedule(NativeSummonStore store)
        {
            if (store.State?.Stage != SummonStage.Pending)
            {
                return;
            }
            ZDO altar = Find(store.State.AltarId);
            if (altar == null || altar.GetString(PaidKey, "") != store.State.SummonId ||
                altar.GetString(PrimaryIdentityKey, "").Length != 0 ||
                altar.GetZDOID(PrimaryKey) != ZDOID.None)
            {
                return;
            }
            GameObject instance =
                ZNetScene.instance.FindInstance(altar.m_uid) ?? ZNetScene.instance.CreateObject(altar);
            OfferingBowl bowl = instance ? instance.GetComponentInChildren<OfferingBowl>() : null;
            if (!bowl || bowl.m_nview == null || !bowl.m_nview.IsValid() || bowl.IsBossSpawnQueued())
            {
                return;
            }
            altar.SetOwner(ZDOMan.GetSessionID());
            // Raising executing makes OwnerAdmission and Reserve accept the spawn started here.
            executing = true;
            try
            {
                bowl.SpawnBoss(altar.GetVec3(SpawnPointKey, bowl.GetSpawnPosition()));
            }
            finally
            {
                executing = false;
            }
        }

        /// <summary>
        /// Writes a new Pending ledger entry for the bowl's altar. It throws unless this is the
        /// server inside a call made by this class. A ledger already Pending and paid for its
        /// SummonId makes it return without change. A ledger that is not ready, or one that blocks
        /// summons, makes it throw.
        /// </summary>
        internal static void Reserve(OfferingBowl bowl)
        {
            if (!Active || !IsBoss(bowl))
            {
                return;
            }
            if (!Authority || !executing)
            {
                throw new InvalidOperationException("Summon must be admitted by the server.");
            }
            ZDO altar = Altar(bowl) ??
                        throw new InvalidOperationException("Altar ZDO unavailable.");
            NativeSummonStore store = Store(altar);
            if (store.Ready && store.State?.Stage == SummonStage.Pending &&
                altar.GetString(PaidKey, "") == store.State.SummonId)
            {
                return;
            }
            if (!store.Ready || store.State?.BlocksSummon == true)
            {
                throw new InvalidOperationException("Altar has an unsettled summon.");
            }
            List<SummonOffering> offerings = new List<SummonOffering>();
            if (bowl.m_useItemStands)
            {
                // Each stand contributes one offering of amount 1, named from the stand's s_item
                // prefab. An empty stand or a prefab without ItemDrop throws and aborts the
                // reservation.
                foreach (ItemStand stand in bowl.FindItemStands())
                {
                    ZDO attachment = stand.m_nview.GetZDO();
                    GameObject item = ZNetScene.instance.GetPrefab(attachment.GetInt(ZDOVars.s_item, 0));
                    if (!stand.HaveAttachment() || item == null ||
                        item.GetComponent<ItemDrop>() == null)
                    {
                        throw new InvalidDataException("Altar offering unavailable.");
                    }
                    offerings.Add(new SummonOffering(Utils.GetPrefabName(item), 1));
                }
            }
            else if (bowl.m_bossItem != null)
            {
                offerings.Add(new SummonOffering(Utils.GetPrefabName(bowl.m_bossItem.gameObject),
                    bowl.m_bossItems));
            }
            // The "N" format gives 32 hex digits without hyphens.
            string newSummonId = Guid.NewGuid().ToString("N");
            SummonLedgerSnapshot state = SummonLedgerSnapshot.Start(World, Id(altar.m_uid),
                newSummonId, offerings, pendingContext);
            store.Change(state, false);
            // Clearing the primary fields makes Spawned and FinalizePending treat this summon as
            // having no boss yet.
            altar.Set(PrimaryKey, ZDOID.None);
            altar.Set(PrimaryIdentityKey, "");
            altar.Set(PendingIdKey, state.SummonId);
        }

        /// <summary>
        /// Called from the transpiled DelayedSpawnBoss with the freshly instantiated boss and the
        /// bowl. It acts only while the ledger is Pending. It tags the boss ZDO with altar, summon
        /// id and the born flag, then records the boss on the altar. A boss without a valid view
        /// throws back into the spawn code.
        /// </summary>
        internal static void Spawned(GameObject boss, OfferingBowl bowl)
        {
            if (!Authority || !IsBoss(bowl))
            {
                return;
            }
            ZDO altar = Altar(bowl);
            if (altar == null)
            {
                return;
            }
            NativeSummonStore store = Store(altar);
            if (store.State?.Stage != SummonStage.Pending)
            {
                return;
            }
            ZNetView bossView = boss.GetComponent<ZNetView>();
            if (bossView == null || !bossView.IsValid())
            {
                throw new InvalidDataException("Summoned boss has no durable identity.");
            }
            string primaryIdentity = SetIdentity(bossView.GetZDO());
            bossView.GetZDO().Set(BossKey, store.State.AltarId);
            bossView.GetZDO().Set(SummonIdKey, store.State.SummonId);
            bossView.GetZDO().Set(PrimaryBornKey, true);
            altar.Set(PrimaryKey, bossView.GetZDO().m_uid);
            altar.Set(PrimaryIdentityKey, primaryIdentity);
            altar.Set(PendingIdKey, store.State.SummonId);
        }

        /// <summary>
        /// Needs a live Character. It must have an EliteController reporting Ready, or else no
        /// controller while ProtectedCreatures marks it protected. On success it records the
        /// current max health.
        /// </summary>
        private static bool ControllerReady(ZDO boss)
        {
            ZNetView view = ZNetScene.instance.FindInstance(boss);
            Character character = view ? view.GetComponent<Character>() : null;
            if (character == null)
            {
                return false;
            }
            EliteController controller = character.GetComponent<EliteController>();
            if (controller == null && !ProtectedCreatures.IsProtected(character.gameObject) ||
                controller != null && !controller.Ready)
            {
                return false;
            }
            boss.Set(MaxHealthKey, character.GetMaxHealth());
            return true;
        }

        /// <summary>
        /// Turns a Pending ledger into a known boss group, or returns to try again on a later tick.
        /// It finds the primary on the altar, or by scanning for exactly one born-tagged ZDO. From
        /// there it walks twin and tether links and requires each living member to be loaded and
        /// ready. It then attaches the whole group and marks each removed member killed.
        /// </summary>
        private static void FinalizePending(NativeSummonStore store)
        {
            SummonLedgerSnapshot pendingAfter = store.State;
            if (!store.Ready || pendingAfter?.Stage != SummonStage.Pending)
            {
                return;
            }
            ZDO altar = Find(pendingAfter.AltarId);
            if (altar == null || altar.GetString(PendingIdKey, "") != pendingAfter.SummonId)
            {
                return;
            }
            string primaryIdentity = altar.GetString(PrimaryIdentityKey, "");
            if (primaryIdentity.Length == 0)
            {
                ZDO[] candidates = ZDOMan.instance.m_objectsByID.Values.Where(
                    z => z.GetString(BossKey, "") == pendingAfter.AltarId &&
                         z.GetString(SummonIdKey, "") == pendingAfter.SummonId &&
                         z.GetBool(PrimaryBornKey, false)).Take(2).ToArray();
                if (candidates.Length > 1)
                {
                    // Two born-tagged matches leave the primary ambiguous, so the ledger is not
                    // advanced.
                    throw new InvalidDataException("Conflicting exact summoned primary identities.");
                }
                if (candidates.Length == 0)
                {
                    return; // Spawn transaction has not yet exposed its single callback identity.
                }
                primaryIdentity = SetIdentity(candidates[0]);
                altar.Set(PrimaryIdentityKey, primaryIdentity);
                altar.Set(PrimaryKey, candidates[0].m_uid);
            }
            List<string> ids = new List<string> { primaryIdentity };
            // Skips empty and duplicate ids. More than 16 ids throws, which bounds the walk.
            void add(string id)
            {
                if (id.Length == 0 || ids.Contains(id))
                {
                    return;
                }
                if (ids.Count >= 16)
                {
                    throw new InvalidDataException("Summoned boss partner group exceeds bounds.");
                }
                ids.Add(id);
            }
            // Prefers the partner identity string already stored on the member. With none stored
            // and no live link there is nothing to add. With a live link, it returns false (wait)
            // unless NativeSummonIdentity.Fresh accepts the member. Otherwise it enlists the
            // partner and stores its identity on the member.
            bool link(ZDO member, ZDOID linked, string key)
            {
                string partner = member.GetString(key, "");
                if (partner.Length != 0)
                {
                    add(partner);
                    return true;
                }
                if (linked == ZDOID.None)
                {
                    return true;
                }
                if (!NativeSummonIdentity.Fresh(Id(member.m_uid)))
                {
                    return false;
                }
                ZDO partnerZdo = ZDOMan.instance.GetZDO(linked);
                if (partnerZdo == null)
                {
                    return false;
                }
                partner = SetIdentity(partnerZdo);
                member.Set(key, partner);
                add(partner);
                return true;
            }
            List<string> removed = new List<string>();
            // ids.Count is read on every pass, so members added during the walk are visited too.
            // For a primary P with twin T: ids starts as [P]. Visiting P adds T, index 1 then
            // visits T, and T's link back to P is a duplicate.
            for (int index = 0; index < ids.Count; index++)
            {
                string memberId = ids[index];
                ZDO member = Find(memberId);
                if (member == null)
                {
                    // A missing ZDO that is not reported destroyed may only be unloaded, so the
                    // walk stops and waits.
                    if (!NativeSummonIdentity.Destroyed(memberId))
                    {
                        return;
                    }
                    removed.Add(memberId);
                    // A destroyed member still pulls in any ZDO that names it as twin or tether,
                    // so survivors join the group.
                    foreach (ZDO other in ZDOMan.instance.m_objectsByID.Values)
                    {
                        if (other.GetString(TwinIdentityKey, "") == memberId ||
                            other.GetString(TetherIdentityKey, "") == memberId)
                        {
                            add(SetIdentity(other));
                        }
                    }
                    continue;
                }
                // Dead members are listed as removed but still followed through their links below.
                if (member.GetBool(DeathSeenKey, false) ||
                    member.GetFloat(ZDOVars.s_health, 1f) <= 0f)
                {
                    removed.Add(memberId);
                }
                else
                {
                    if (!ZNetScene.instance.FindInstance(member))
                    {
                        ZNetScene.instance.CreateObject(member);
                    }
                    if (!ControllerReady(member))
                    {
                        return;
                    }
                    // For the primary only, the walk waits while a Twin or Tethered aspect has no
                    // partner recorded in either form. Grouping before the partner spawns would
                    // miss it.
                    if (index == 0)
                    {
                        EliteController controller =
                            ZNetScene.instance.FindInstance(member)?.GetComponent<EliteController>();
                        if (controller != null && (controller.Traits.HasAspect(Aspect.Twin) &&
                            member.GetString(TwinIdentityKey, "").Length == 0 &&
                            AspectStore.GetTwin(member) == ZDOID.None ||
                            controller.Traits.HasAspect(Aspect.Tethered) &&
                            member.GetString(TetherIdentityKey, "").Length == 0 &&
                            AspectStore.GetTether(member) == ZDOID.None))
                        {
                            return;
                        }
                    }
                }
                if (!link(member, AspectStore.GetTwin(member), TwinIdentityKey) ||
                    !link(member, AspectStore.GetTether(member), TetherIdentityKey))
                {
                    return;
                }
                // Tags every member so MarkDead and later scans tie it to this altar and summon.
                member.Set(BossKey, pendingAfter.AltarId);
                member.Set(SummonIdKey, pendingAfter.SummonId);
            }
            // The group is attached first, then each removed member is marked killed, so each kill
            // is applied against the attached list.
            store.Change(pendingAfter.AttachBosses(ids), false);
            foreach (string removedId in removed)
            {
                store.Change(store.State.MarkKilled(removedId), true);
            }
        }

        /// <summary>
        /// Server handler for death reports sent by clients. It accepts a report only from the peer
        /// that currently owns the body ZDO, and exceptions are only logged.
        /// </summary>
        private static void Death(long sender, ZDOID id)
        {
            if (!Authority)
            {
                return;
            }
            try
            {
                ZDO body = ZDOMan.instance.GetZDO(id);
                if (body == null || body.GetOwner() != sender)
                {
                    return;
                }
                MarkDead(body);
            }
            catch (Exception exception)
            {
                Plugin.NativeLogger?.LogWarning(
                    "Wildblood death receipt held: " + exception.GetType().Name);
            }
        }

        /// <summary>
        /// Reached from the OnDeath prefix on the server, from the Death RPC and from Tick.
        /// Untagged ZDOs are ignored. DeathSeenKey is set before the ledger check, so a death
        /// during Pending still counts when FinalizePending runs. The store is loaded from the
        /// altar when it is not cached yet.
        /// </summary>
        internal static void MarkDead(ZDO boss)
        {
            if (!Authority)
            {
                return;
            }
            string altarId = boss.GetString(BossKey, "");
            if (altarId.Length == 0)
            {
                return;
            }
            boss.Set(DeathSeenKey, true);
            EnsureWorld();
            if (!stores.TryGetValue(altarId, out NativeSummonStore store))
            {
                ZDO altar = Find(altarId);
                if (altar == null)
                {
                    return;
                }
                store = Store(altar);
            }
            // Finalizing first lets a boss that dies before its group is attached still reach
            // BossIds, and so be marked killed.
            if (store.State?.Stage == SummonStage.Pending)
            {
                FinalizePending(store);
            }
            SummonLedgerSnapshot state = store.State;
            if (state?.Stage != SummonStage.Alive || !state.BossIds.Contains(Id(boss.m_uid)))
            {
                return;
            }
            SummonLedgerSnapshot updated = state.MarkKilled(Id(boss.m_uid));
            // MarkKilled returning the same instance means nothing changed, and no write is made.
            if (!ReferenceEquals(updated, store.State))
            {
                store.Change(updated, true);
            }
        }

        /// <summary>
        /// Checks the host's own player and then each connected peer.
        /// </summary>
        private static bool Near(ZDO boss, float range)
        {
            if (PlayerNear(ZDOMan.GetSessionID(), boss.GetPosition(), range))
            {
                return true;
            }
            foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
            {
                if (PlayerNear(peer.m_uid, boss.GetPosition(), range))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A live Character reports its real health. Otherwise the ZDO health is compared with the
        /// stored max: no stored max gives false, and a missing health field defaults to the max.
        /// For example, max 2000 with health absent gives 2000 &gt;= 2000, which is true.
        /// </summary>
        private static bool FullHealth(ZDO boss)
        {
            Character character = ZNetScene.instance.FindInstance(boss)?.GetComponent<Character>();
            if (character != null)
            {
                return !character.IsDead() && character.GetHealth() >= character.GetMaxHealth();
            }
            float maximum = boss.GetFloat(MaxHealthKey, 0f);
            return maximum > 0f && boss.GetFloat(ZDOVars.s_health, maximum) >= maximum;
        }

        /// <summary>
        /// Runs the server loop at most once per second of unscaled time. It retries the queue,
        /// then brings each store forward in a fixed order: recover, restore context, finalize,
        /// schedule, refund, re-offer, deaths, then observe. Each store's exceptions go to its own
        /// Warn, so one altar cannot halt the others. Saving happens once at the end through
        /// SaveDue.
        /// </summary>
        internal static void Tick()
        {
            Register();
            if (!Authority)
            {
                return;
            }
            EnsureWorld();
            if (Time.unscaledTime < next)
            {
                return;
            }
            next = Time.unscaledTime + 1f;
            // Iterates a copy because entries are removed inside the loop.
            foreach (KeyValuePair<string, QueuedRequest> entry in requests.ToArray())
            {
                if (Process(entry.Value))
                {
                    requests.Remove(entry.Key);
                }
            }
            foreach (NativeSummonStore store in stores.Values.ToArray())
            {
                try
                {
                    store.Recover();
                    RestoreContext(store);
                    FinalizePending(store);
                    Schedule(store);
                    SummonLedgerSnapshot before = store.State;
                    if (!store.Ready || before == null)
                    {
                        continue;
                    }
                    // A decided refund is delivered and the rest of this tick is skipped for that
                    // store.
                    if (before.Stage == SummonStage.RefundDecided)
                    {
                        store.Change(before.DeliverRefund(), false);
                        continue;
                    }
                    ZDO altar = Find(before.AltarId);
                    bool consumed = altar != null && altar.GetString(PaidKey, "") == before.SummonId;
                    // An unpaid inventory summon with a known payer re-sends the offer every tick
                    // to whichever player, host included, has that player id. A payer who
                    // reconnected can therefore still pay.
                    if (!consumed && altar != null && altar.GetBool(InventoryKey, false))
                    {
                        long payer = altar.GetLong(PayerKey, 0L);
                        if (payer != 0L)
                        {
                            if (Actor(ZDOMan.GetSessionID()) == payer)
                            {
                                Offer(store, ZDOMan.GetSessionID());
                            }
                            foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
                            {
                                if (Actor(peer.m_uid) == payer)
                                {
                                    Offer(store, peer.m_uid);
                                }
                            }
                        }
                    }
                    if (before.Stage != SummonStage.Alive)
                    {
                        continue;
                    }
                    ZDO[] bosses = before.BossIds.Select(Find).ToArray();
                    // Each destroyed boss is marked killed. The state is re-read each time because
                    // Change replaces it.
                    foreach (string bossId in before.BossIds.Where(id => Find(id) == null && NativeSummonIdentity.Destroyed(id)))
                    {
                        SummonLedgerSnapshot current = store.State;
                        if (current?.Stage == SummonStage.Alive &&
                            !current.KilledBossIds.Contains(bossId))
                        {
                            store.Change(current.MarkKilled(bossId), true);
                        }
                    }
                    // Once the ledger has changed, before and bosses are stale, so the rest waits
                    // for the next tick.
                    if (!ReferenceEquals(before, store.State))
                    {
                        continue;
                    }
                    bool alive = bosses.All(b => b != null && b.GetFloat(ZDOVars.s_health, 1f) > 0f);
                    // Bosses whose stored health has reached zero go through MarkDead, in case no
                    // death report arrived.
                    foreach (ZDO boss in bosses.Where(b => b != null && b.GetFloat(ZDOVars.s_health, 1f) <= 0f))
                    {
                        MarkDead(boss);
                    }
                    if (!ReferenceEquals(before, store.State))
                    {
                        continue;
                    }
                    // Crowded when any present boss has any player within the configured
                    // AbandonRange.
                    bool crowded = bosses.Any(b => b != null &&
                        Near(b, Plugin.Settings.Get<float>(WildbloodSettings.Bosses.AbandonRange)));
                    // Abandonment is allowed only when paid, the module is active and the setting
                    // is on. The minutes setting is converted to seconds, so 10 becomes 600.
                    SummonLedgerSnapshot changed = before.Observe(consumed &&
                        Active && Plugin.Settings.Get<bool>(WildbloodSettings.Bosses.AbandonedBosses),
                        crowded, bosses.All(b => b != null && FullHealth(b)), alive, Now,
                        Plugin.Settings.Get<int>(WildbloodSettings.Bosses.AbandonMinutes) * 60d);
                    if (!ReferenceEquals(changed, before))
                    {
                        store.Change(changed, false);
                    }
                }
                catch (Exception exception)
                {
                    store.Warn(exception);
                }
            }
            NativeSummonStore.SaveDue();
        }

        /// <summary>
        /// Keys stores by the identity that SetIdentity enlists for the altar. New stores are bound
        /// to the current World.
        /// </summary>
        private static NativeSummonStore Store(ZDO altar)
        {
            string id = SetIdentity(altar);
            if (!stores.TryGetValue(id, out NativeSummonStore store))
            {
                stores.Add(id, store = new NativeSummonStore(altar, World));
            }
            return store;
        }

        /// <summary>
        /// Rewrites the altar's payer, mode, spawn point and pending id from the context saved in
        /// the ledger. Nothing is written when the altar already shows the current SummonId with a
        /// non-zero payer. A bad version, zero payer, extra bytes or a non-finite coordinate
        /// throws.
        /// </summary>
        private static void RestoreContext(NativeSummonStore store)
        {
            SummonLedgerSnapshot state = store.State;
            if (state == null || state.Context.Length == 0)
            {
                return;
            }
            ZDO altar = Find(state.AltarId);
            if (altar == null)
            {
                return;
            }
            if (altar.GetString(PendingIdKey, "") == state.SummonId && altar.GetLong(PayerKey, 0L) != 0L)
            {
                return;
            }
            ZPackage package = new ZPackage(Convert.FromBase64String(state.Context));
            if (package.ReadInt() != 1)
            {
                throw new InvalidDataException("Unknown summoned-boss context.");
            }
            long payer = package.ReadLong();
            bool inventory = package.ReadBool();
            Vector3 spawnPoint = package.ReadVector3();
            if (payer == 0L || package.GetPos() != package.Size() ||
                float.IsNaN(spawnPoint.x) || float.IsNaN(spawnPoint.y) || float.IsNaN(spawnPoint.z) ||
                float.IsInfinity(spawnPoint.x) || float.IsInfinity(spawnPoint.y) ||
                float.IsInfinity(spawnPoint.z))
            {
                throw new InvalidDataException("Invalid summoned-boss context.");
            }
            // When the altar's pending id belongs to another summon, its primary fields are
            // cleared so an older boss is not taken as this summon's primary.
            if (altar.GetString(PendingIdKey, "") != state.SummonId)
            {
                altar.Set(PrimaryIdentityKey, "");
                altar.Set(PrimaryKey, ZDOID.None);
            }
            altar.Set(PayerKey, payer);
            altar.Set(InventoryKey, inventory);
            altar.Set(SpawnPointKey, spawnPoint);
            altar.Set(PendingIdKey, state.SummonId);
        }

        /// <summary>
        /// Does nothing until the world UID differs from the cached one, including the 0 left by
        /// Reset. Then it resets state, rescans identities and repairs links. It opens a store for
        /// each altar named by a .wal file and for each ZDO holding a ledger image.
        /// </summary>
        private static void EnsureWorld()
        {
            if (world == World)
            {
                return;
            }
            Reset();
            world = World;
            NativeSummonIdentity.Scan();
            RepairLinks();
            string directory = NativeSummonStore.DirectoryFor(world);
            if (Directory.Exists(directory))
            {
                foreach (string file in Directory.EnumerateFiles(directory, "*.wal"))
                {
                    // A file named "123_45" maps to the identity "123:45"; names that do not split
                    // into exactly two parts are skipped.
                    string[] parts = Path.GetFileNameWithoutExtension(file).Split('_');
                    if (parts.Length == 2)
                    {
                        ZDO altar = Find(parts[0] + ":" + parts[1]);
                        if (altar != null)
                        {
                            Store(altar);
                        }
                    }
                }
            }
            foreach (ZDO candidate in ZDOMan.instance.m_objectsByID.Values.ToArray())
            {
                byte[] image = candidate.GetByteArray(ImageKey, null);
                if (image != null && image.Length != 0)
                {
                    Store(candidate);
                }
            }
        }

        /// <summary>
        /// Re-points phantom, twin and tether ZDOID links from the identity strings stored on each
        /// ZDO. A twin or tether identity that cannot be found sets that link to ZDOID.None. The
        /// server takes ownership before writing.
        /// </summary>
        private static void RepairLinks()
        {
            foreach (ZDO child in ZDOMan.instance.m_objectsByID.Values)
            {
                string parentIdentity = child.GetString(PhantomIdentityKey, "");
                if (parentIdentity.Length != 0)
                {
                    ZDO parent = Find(parentIdentity);
                    if (parent != null)
                    {
                        child.SetOwner(ZDOMan.GetSessionID());
                        AspectStore.SetPhantomOf(child, parent.m_uid);
                    }
                }
                if (child.GetString(NativeSummonIdentity.Key, "").Length != 0)
                {
                    string twin = child.GetString(TwinIdentityKey, "");
                    string tether = child.GetString(TetherIdentityKey, "");
                    if (twin.Length != 0 || tether.Length != 0)
                    {
                        child.SetOwner(ZDOMan.GetSessionID());
                        if (twin.Length != 0)
                        {
                            AspectStore.SetTwin(child, Find(twin)?.m_uid ?? ZDOID.None);
                        }
                        if (tether.Length != 0)
                        {
                            AspectStore.SetTether(child, Find(tether)?.m_uid ?? ZDOID.None);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Disposes every store and clears queues, identities, flags and the save schedule. World
        /// is set to 0 so the next EnsureWorld reloads.
        /// </summary>
        internal static void Reset()
        {
            foreach (NativeSummonStore store in stores.Values)
            {
                store.Dispose();
            }
            stores.Clear();
            requests.Clear();
            NativeSummonIdentity.Reset();
            world = 0L;
            next = 0f;
            executing = false;
            pendingContext = "";
            NativeSummonStore.ResetSave();
        }

        [HarmonyPatch(typeof(OfferingBowl), nameof(OfferingBowl.InitiateSpawnBoss))]
        internal static class Initiation
        {
            private static bool Prefix(OfferingBowl __instance, bool removeItemsFromInventory)
            {
                return Initiate(__instance, removeItemsFromInventory);
            }
        }

        /// <summary>
        /// For boss bowls with the module active, RPC_SpawnBoss runs only on the server while
        /// executing is set, which holds back spawns started by any other path.
        /// </summary>
        [HarmonyPatch(typeof(OfferingBowl), "RPC_SpawnBoss")]
        internal static class OwnerAdmission
        {
            private static bool Prefix(OfferingBowl __instance)
            {
                return !IsBoss(__instance) || !Active || (executing && Authority);
            }
        }

        [HarmonyPatch(typeof(OfferingBowl), nameof(OfferingBowl.DelayedSpawnBoss))]
        internal static class ExactSpawn
        {
            /// <summary>
            /// After the single Instantiate call returning GameObject, it inserts dup, ldarg_0 and
            /// a call to Spawned. The stack goes [boss] to [boss, boss, bowl], and Spawned consumes
            /// two, leaving [boss] for the original code. Any count other than one throws while
            /// patching.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                int found = 0;
                foreach (CodeInstruction instruction in instructions)
                {
                    yield return instruction;
                    if (instruction.opcode == OpCodes.Call &&
                        instruction.operand is System.Reflection.MethodInfo callee &&
                        callee.DeclaringType == typeof(UnityEngine.Object) &&
                        callee.Name == "Instantiate" &&
                        callee.ReturnType == typeof(GameObject))
                    {
                        found++;
                        yield return new CodeInstruction(OpCodes.Dup);
                        yield return new CodeInstruction(OpCodes.Ldarg_0);
                        yield return new CodeInstruction(OpCodes.Call,
                            AccessTools.Method(typeof(NativeBossAbandon), nameof(Spawned)));
                    }
                }
                if (found != 1)
                {
                    throw new InvalidOperationException(
                        "Wildblood cannot identify the exact altar boss spawn.");
                }
            }
        }

        [HarmonyPatch(typeof(Character), "OnDeath")]
        internal static class Killed
        {
            /// <summary>
            /// Runs first among prefixes. Only the owner of a tagged boss reports: the server marks
            /// the death directly, and clients route it to the server. Exceptions are only logged,
            /// so the death itself proceeds.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Character __instance)
            {
                try
                {
                    ZNetView view = __instance.m_nview;
                    if (!view || !view.IsValid() || !view.IsOwner() ||
                        view.GetZDO().GetString(BossKey, "").Length == 0)
                    {
                        return;
                    }
                    if (Authority)
                    {
                        MarkDead(view.GetZDO());
                    }
                    else
                    {
                        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(),
                            DeathRpc, view.GetZDO().m_uid);
                    }
                }
                catch (Exception exception)
                {
                    Plugin.NativeLogger?.LogWarning(
                        "Wildblood death receipt held: " + exception.GetType().Name);
                }
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.SetMaxHealth))]
        internal static class MaxHealth
        {
            /// <summary>
            /// The owner records max health on boss ZDOs after every SetMaxHealth, so FullHealth
            /// still works while the boss is unloaded.
            /// </summary>
            private static void Postfix(Character __instance)
            {
                ZNetView view = __instance.m_nview;
                if (view && view.IsValid() && view.IsOwner() && __instance.IsBoss())
                {
                    view.GetZDO().Set(MaxHealthKey, __instance.GetMaxHealth());
                }
            }
        }

        [HarmonyPatch(typeof(BossCopy), "Make")]
        internal static class CopyIdentity
        {
            /// <summary>
            /// When a tagged boss yields a copy that is its phantom, the boss's identity is stored
            /// on the copy so RepairLinks can restore the phantom link.
            /// </summary>
            private static void Postfix(EliteController boss, Character __result)
            {
                if (__result == null || boss.View == null || !boss.View.IsValid() ||
                    boss.View.GetZDO().GetString(BossKey, "").Length == 0)
                {
                    return;
                }
                ZNetView view = __result.m_nview;
                if (!view || !view.IsValid() || !view.IsOwner())
                {
                    return;
                }
                ZDO copy = view.GetZDO();
                if (AspectStore.GetPhantomOf(copy) == boss.View.GetZDO().m_uid)
                {
                    copy.Set(PhantomIdentityKey, NativeSummonIdentity.Id(boss.View.GetZDO().m_uid));
                }
            }
        }
    }
}
