/*
 * Keeps one boss-summon altar's ledger image in step with a write-ahead journal, and holds refund
 * drops until a world save is known to contain the refund. Each store wraps an altar ZDO and hands
 * itself to a DurableInventoryParticipant as image and checkpoint store: Change drives a
 * transition through Prepare and Commit, and Recover replays journalled transitions the altar
 * image has not yet reached. A refund-stage image destroys the summoned bosses and spawns held
 * drops, and Save stamps a receipt and schedules a world save. Harmony patches record which
 * receipts each world save wrote, SaveDue hands them to registered stores on the main thread, and
 * guards keep held drops from pickup, stacking and expiry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using ZalraRia.Wildblood.Bosses;
using ZalraRia.Wildblood.Transfers;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Wildblood.Runtime
{
    internal sealed class NativeSummonStore : IInventoryImageStore, IInventoryCheckpointStore, IDisposable
    {
        /// <summary>
        /// Altar ZDO field holding the fingerprint of the last checkpointed transition; it counts
        /// as durable only once a completed world save has carried it.
        /// </summary>
        private const string ReceiptKey = "wildblood.summon.receipt";
        private readonly global::ZDO altar;
        private readonly long world;
        private readonly string identity;
        private readonly InventoryDecisionJournal journal;
        private readonly DurableInventoryParticipant participant;
        /// <summary>
        /// Journal record of the latest transition driven or recovered here; null means no
        /// transition yet, which Ready treats as ready.
        /// </summary>
        private InventoryDecisionRecord binding;
        /// <summary>
        /// Non-null only while participant.Prepare runs, so IsBound accepts the new transition's
        /// source before its journal record can be looked up.
        /// </summary>
        private SummonLedgerTransition preparing;
        /// <summary>
        /// Receipt known to be on disk: read from the altar at construction, then replaced by
        /// SaveDue from completed world saves.
        /// </summary>
        private string savedReceipt;
        /// <summary>
        /// Set only on a journal/world image conflict in Recover; from then on Recover returns at
        /// once and Change throws for this instance.
        /// </summary>
        private bool faulted;
        private bool dropsReleased;
        private string lastWarning = "";
        internal SummonLedgerSnapshot State { get; private set; }
        /// <summary>
        /// Ready when not faulted and either no transition exists or the participant reports the
        /// bound one as Committed.
        /// </summary>
        internal bool Ready => !faulted && binding != null && participant.Status(binding.Id) == InventoryDecision.Committed ||
                               !faulted && binding == null;

        /// <summary>
        /// Guards the state shared with the world save thread: captured, completed, saveWorld,
        /// completedWorld, saveEpoch and completedEpoch.
        /// </summary>
        private static readonly object saveGate = new object();
        private static readonly Dictionary<string, NativeSummonStore> saveStores =
            new Dictionary<string, NativeSummonStore>(StringComparer.Ordinal);
        private static readonly HashSet<string> readyRefunds =
            new HashSet<string>(StringComparer.Ordinal);
        private static Dictionary<string, string> captured =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private static Dictionary<string, string> completed =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// saveRequested is the unscaled time a world save is due, 0 when none is pending;
        /// saveRetry is the earliest time SaveDue may start another.
        /// </summary>
        private static float saveRequested, saveRetry;
        /// <summary>
        /// Thread-static so only the thread running SaveWorldThread sees its own flag and receipt
        /// copy.
        /// </summary>
        [ThreadStatic] private static bool worldSaveThread;
        [ThreadStatic] private static Dictionary<string, string> writingReceipts;
        [ThreadStatic] private static int writingEpoch;
        private static long saveWorld, completedWorld;
        /// <summary>
        /// ResetSave bumps saveEpoch; a save started under an older epoch is not published as
        /// completed.
        /// </summary>
        private static int saveEpoch, completedEpoch;

        /// <summary>
        /// The ":" suffix keeps prefixes apart: token "ab1:3" matches ready id "ab1" but not "ab".
        /// </summary>
        internal static bool RefundClaimReady(string token) =>
            readyRefunds.Any(id => token.StartsWith(id + ":", StringComparison.Ordinal));

        /// <summary>
        /// One directory per world, named by the world id in invariant digits.
        /// </summary>
        internal static string DirectoryFor(long world) =>
            Path.Combine(Paths.BepInExRootPath, "Wildblood.boss-summons",
                world.ToString(CultureInfo.InvariantCulture));

        internal NativeSummonStore(global::ZDO altar, long world)
        {
            this.altar = altar;
            this.world = world;
            // The identity keys both the static registry and the journal file name, with ':'
            // turned into '_'.
            var identity = this.identity = NativeBossAbandon.SetIdentity(altar);
            journal = new InventoryDecisionJournal(
                Path.Combine(DirectoryFor(world), identity.Replace(':', '_') + ".wal"));
            try
            {
                savedReceipt = altar.GetString(ReceiptKey);
                participant = new DurableInventoryParticipant(journal, this,
                    () => Time.realtimeSinceStartupAsDouble);
                var raw = altar.GetByteArray(NativeBossAbandon.ImageKey);
                if (raw != null && raw.Length > 0) State = SummonLedgerSnapshot.Decode(raw);
                // Add throws on a duplicate identity; the catch then leaves the other store's
                // entry alone and only closes this journal.
                saveStores.Add(identity, this);
                Recover();
            }
            catch
            {
                if (saveStores.TryGetValue(identity, out var registered) && registered == this)
                    saveStores.Remove(identity);
                journal.Dispose();
                throw;
            }
        }

        /// <summary>
        /// True only while this peer has authority, the active world matches, and the identity
        /// still resolves to this same altar ZDO.
        /// </summary>
        private bool Current => NativeBossAbandon.Authority && NativeBossAbandon.World == world &&
                                NativeBossAbandon.Find(identity) == altar;

        public bool IsBound(string source) =>
            Current && (preparing?.Source == source || binding?.Source == source);

        public byte[] Capture(string source)
        {
            if (!IsBound(source)) throw new InvalidOperationException("Summon altar unavailable.");
            return altar.GetByteArray(NativeBossAbandon.ImageKey) ?? Array.Empty<byte>();
        }

        /// <summary>
        /// A refund-stage transition is confirmed only after a completed world save holds its
        /// fingerprint; other stages need just the applied After image.
        /// </summary>
        public bool ReceiptConfirmed(string source)
        {
            if (!IsBound(source)) return false;
            if (binding == null) return true;
            if (!Capture(source).SequenceEqual(binding.After)) return false;
            return SummonLedgerSnapshot.Decode(binding.After).Stage != SummonStage.RefundDelivered ||
                   savedReceipt == binding.Fingerprint;
        }

        /// <summary>
        /// allowUncheckpointed lets a caller move on while the bound transition is not yet
        /// Committed; faults and loss of authority still block.
        /// </summary>
        internal void Change(SummonLedgerSnapshot next, bool allowUncheckpointed = false)
        {
            if (!Current || faulted || (!Ready && !allowUncheckpointed))
                throw new InvalidOperationException("Summon recovery is pending.");
            var transition = new SummonLedgerTransition(State, next);
            preparing = transition;
            InventoryDecision decision;
            try
            { decision = participant.Prepare(transition.Id, transition.Source,
                transition.Fingerprint, transition.Before, transition.After); }
            finally { preparing = null; }
            // binding moves to the new record before Commit, so Apply and Save see this transition
            // through IsBound.
            if (decision != InventoryDecision.Rejected) binding = journal.Find(transition.Id);
            if (binding == null || decision == InventoryDecision.Rejected)
                throw new IOException("Summon ledger refused the transition.");
            switch (participant.Commit(binding.Id))
            {
                case InventoryDecision.Committed:
                // RecoveryRequired is taken as success only when the altar already shows the After
                // image.
                case InventoryDecision.RecoveryRequired:
                    if (!Capture(binding.Source).SequenceEqual(transition.After))
                        throw new IOException("Summon world image requires recovery.");
                    State = next;
                    break;
                default: throw new IOException("Summon decision not committed.");
            }
        }

        /// <summary>
        /// Replays Prepared or Committed records in journal order, starting after the last one
        /// whose After image the altar already shows.
        /// </summary>
        internal void Recover()
        {
            if (!Current || faulted) return;
            var records = journal.Snapshot()
                .Where(r => r.State == InventoryDecision.Prepared || r.State == InventoryDecision.Committed)
                .ToArray();
            var current = altar.GetByteArray(NativeBossAbandon.ImageKey) ?? Array.Empty<byte>();
            // With records A→B, B→C, C→D and the altar showing C, the search finds B→C and replay
            // starts at C→D; if nothing matches, replay starts at the first record.
            for (int i = Array.FindLastIndex(records, r => r.After.SequenceEqual(current)) + 1; i < records.Length; i++)
            {
                var record = records[i];
                // A record that does not start from the current image means journal and world
                // diverged, which marks the store faulted.
                if (!record.Before.SequenceEqual(current))
                {
                    faulted = true;
                    throw new InvalidDataException("Summon ledger/world image conflict.");
                }
                binding = record;
                var decision = participant.Commit(record.Id);
                current = altar.GetByteArray(NativeBossAbandon.ImageKey) ?? Array.Empty<byte>();
                if (!current.SequenceEqual(record.After))
                    throw new IOException("Summon decision still requires world recovery: " + decision);
            }
            binding = records.LastOrDefault();
            if (current.Length > 0) State = SummonLedgerSnapshot.Decode(current);
            // Refunds of earlier summons in the journal count as claimable; the current summon's
            // refund waits for ReleaseCheckpointedDrops.
            foreach (var state in records.Select(r => SummonLedgerSnapshot.Decode(r.After)))
                if (state.Stage == SummonStage.RefundDelivered && State != null && state.SummonId != State.SummonId)
                    readyRefunds.Add(state.RefundId);
            // Commits the last record again when it is still Prepared or awaits world recovery.
            if (binding != null && (binding.State == InventoryDecision.Prepared ||
                participant.Status(binding.Id) == InventoryDecision.RecoveryRequired))
                participant.Commit(binding.Id);
            ReleaseCheckpointedDrops();
        }

        public void Apply(string source, byte[] image)
        {
            // Accepts only the bound After image, applied over the bound Before image.
            if (!IsBound(source) || !image.SequenceEqual(binding.After) || !Capture(source).SequenceEqual(binding.Before))
                throw new InvalidDataException("Summon image is not the decided transition.");
            var snapshot = SummonLedgerSnapshot.Decode(image);
            if (snapshot.WorldUid != world || snapshot.AltarId != identity)
                throw new InvalidDataException("Summon binding changed.");
            // Takes ownership so the destroy and set calls below are made by this peer.
            altar.SetOwner(ZDOMan.GetSessionID());
            if (snapshot.Stage == SummonStage.Pending) dropsReleased = false;
            // Drops are spawned before the image is written; if Deliver throws, the altar keeps
            // the Before image and a retry reuses tokens already present.
            if (snapshot.Stage == SummonStage.RefundDelivered) Deliver(snapshot);
            altar.Set(NativeBossAbandon.ImageKey, image);
        }

        /// <summary>
        /// Idempotent by token: refund drops already carrying a token are not spawned twice.
        /// </summary>
        private void Deliver(SummonLedgerSnapshot snapshot)
        {
            var existing = ZDOMan.instance.m_objectsByID.Values
                .Where(z => z.GetString(NativeBossAbandon.RefundKey).StartsWith(snapshot.RefundId + ":", StringComparison.Ordinal))
                .ToArray();
            // Merging offerings per prefab in ordinal order keeps token numbering the same on
            // every retry.
            var offers = snapshot.Offerings.GroupBy(o => o.Prefab, StringComparer.Ordinal)
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => new SummonOffering(g.Key, g.Sum(o => o.Amount))).ToArray();
            // Every prefab is checked before any boss is destroyed, so a missing prefab leaves the
            // world untouched.
            foreach (var offer in offers)
                if (!ZNetScene.instance.GetPrefab(offer.Prefab)?.GetComponent<ItemDrop>())
                    throw new InvalidDataException("Refund offering prefab unavailable.");
            foreach (var bossId in snapshot.BossIds)
            {
                var boss = NativeBossAbandon.Find(bossId);
                if (boss == null) continue;
                var uid = boss.m_uid;
                // Phantom and echo links by uid are followed only for a valid uid of a fresh
                // summon identity; phantom identity matches are always followed.
                var canRelateRecords = uid != ZDOID.None && NativeSummonIdentity.Fresh(bossId);
                DestroyBoss(boss);
                foreach (var zdo in ZDOMan.instance.m_objectsByID.Values.ToArray())
                    if (zdo.GetString(NativeBossAbandon.PhantomIdentityKey) == bossId ||
                        (canRelateRecords &&
                         (Adopted.Traits.AspectStore.GetPhantomOf(zdo) == uid ||
                          Adopted.Traits.AspectStore.GetEchoOf(zdo) == uid)))
                        DestroyBoss(zdo);
            }
            // Shared across offerings: 120 of a prefab with stack size 50 gives tokens :0, :1, :2
            // holding 50, 50 and 20, and the next prefab continues at :3.
            int index = 0;
            foreach (var offer in offers)
            {
                var prefab = ZNetScene.instance.GetPrefab(offer.Prefab);
                int remaining = offer.Amount;
                int maxStack = Math.Max(1, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
                while (remaining > 0)
                {
                    int amount = Math.Min(remaining, maxStack);
                    remaining -= amount;
                    string token = snapshot.RefundId + ":" + (index++).ToString(CultureInfo.InvariantCulture);
                    // The index still advances on a skip, so later tokens keep their numbers.
                    if (existing.Any(z => z.GetString(NativeBossAbandon.RefundKey) == token)) continue;
                    var drop = UnityEngine.Object.Instantiate(prefab,
                        altar.GetPosition() + Vector3.up, Quaternion.identity).GetComponent<ItemDrop>();
                    var refund = drop.m_nview.GetZDO();
                    refund.Set(NativeBossAbandon.RefundKey, token);
                    // New drops start held, with auto pickup and auto destroy off, until
                    // ReleaseCheckpointedDrops clears the hold.
                    refund.Set(NativeBossAbandon.HoldKey, true);
                    drop.m_itemData.m_stack = amount;
                    drop.m_itemData.m_worldLevel = Game.m_worldLevel;
                    drop.m_autoPickup = drop.m_autoDestroy = false;
                    drop.Save();
                }
            }
        }

        private static void DestroyBoss(global::ZDO zdo)
        {
            zdo.SetOwner(ZDOMan.GetSessionID());
            // Only a ZDO flagged as counted lowers the active-boss global key, floored at 0, and
            // the flag is cleared first so it is not counted twice.
            if (zdo.GetBool("bosscount"))
            {
                zdo.Set("bosscount", false);
                ZoneSystem.instance.GetGlobalKey(GlobalKeys.activeBosses, out float count);
                ZoneSystem.instance.SetGlobalKey(GlobalKeys.activeBosses, Mathf.Max(0, count - 1));
            }
            var view = ZNetScene.instance.FindInstance(zdo);
            if (view) ZNetScene.instance.Destroy(view.gameObject);
            ZDOMan.instance.DestroyZDO(zdo);
            ZDOMan.instance.SendDestroyed();
        }

        /// <summary>
        /// Runs only after Apply: stamps the fingerprint on the altar; a refund stage also
        /// schedules a world save 0.1 s later unless one is already pending.
        /// </summary>
        public void Save(string source)
        {
            if (!IsBound(source) || !Capture(source).SequenceEqual(binding.After))
                throw new IOException("Summon image not applied.");
            altar.Set(ReceiptKey, binding.Fingerprint);
            if (SummonLedgerSnapshot.Decode(binding.After).Stage == SummonStage.RefundDelivered && saveRequested == 0)
                saveRequested = Time.unscaledTime + .1f;
        }

        /// <summary>
        /// Releases refund drops once the bound refund-stage fingerprint matches savedReceipt, that
        /// is, once a world save holds the refund.
        /// </summary>
        private void ReleaseCheckpointedDrops()
        {
            if (dropsReleased || State?.Stage != SummonStage.RefundDelivered || binding == null ||
                savedReceipt != binding.Fingerprint) return;
            foreach (var zdo in ZDOMan.instance.m_objectsByID.Values)
                if (zdo.GetString(NativeBossAbandon.RefundKey).StartsWith(State.RefundId + ":", StringComparison.Ordinal) &&
                    zdo.GetBool(NativeBossAbandon.HoldKey))
                {
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    zdo.Set(NativeBossAbandon.HoldKey, false);
                    var drop = ZNetScene.instance.FindInstance(zdo)?.GetComponent<ItemDrop>();
                    if (drop) drop.m_autoPickup = drop.m_autoDestroy = true;
                }
            dropsReleased = true;
            // Marks the refund id claimable for RefundClaimReady.
            readyRefunds.Add(State.RefundId);
        }

        internal void Warn(Exception error)
        {
            var message = error.GetType().Name + ":" + error.Message;
            // Repeats of the same type and message are logged once until a different warning
            // arrives.
            if (lastWarning == message) return;
            lastWarning = message;
            Plugin.NativeLogger?.LogWarning("Wildblood altar " + NativeBossAbandon.Id(altar.m_uid) + " held: " + message);
        }

        /// <summary>
        /// Main-thread pump: adopts receipts from the last completed save, then starts any due
        /// world save.
        /// </summary>
        internal static void SaveDue()
        {
            Dictionary<string, string> observed;
            lock (saveGate)
            {
                // Receipts count only when they came from this world and the current epoch; either
                // way completed is swapped out so each result is used once.
                observed = completedWorld == NativeBossAbandon.World && completedEpoch == saveEpoch
                    ? completed : new Dictionary<string, string>(StringComparer.Ordinal);
                completed = new Dictionary<string, string>(StringComparer.Ordinal);
            }
            foreach (var entry in observed)
                if (saveStores.TryGetValue(entry.Key, out var store)) store.savedReceipt = entry.Value;
            if (saveRequested > 0 && Time.unscaledTime >= saveRequested &&
                Time.unscaledTime >= saveRetry && !ZNet.instance.IsSaving())
            {
                saveRequested = 0;
                // Blocks another triggered save for 10 s: a request at t=6 after a save at t=5.1
                // waits until t=15.1.
                saveRetry = Time.unscaledTime + 10;
                ZNet.instance.Save(false, false, false);
            }
        }

        /// <summary>
        /// Clears all static state between sessions; the epoch bump voids a save thread still in
        /// flight.
        /// </summary>
        internal static void ResetSave()
        {
            saveStores.Clear();
            readyRefunds.Clear();
            saveRequested = saveRetry = 0;
            lock (saveGate)
            {
                captured.Clear();
                completed.Clear();
                saveWorld = completedWorld = 0;
                saveEpoch++;
            }
        }

        public void Dispose()
        {
            journal.Dispose();
            saveStores.Remove(identity);
        }

        /// <summary>
        /// Held when the drop's ZDO has the hold flag or any refund token.
        /// </summary>
        internal static bool Held(ItemDrop drop) => drop &&
            drop.m_nview && drop.m_nview.IsValid() &&
            (drop.m_nview.GetZDO().GetBool(NativeBossAbandon.HoldKey) ||
             drop.m_nview.GetZDO().GetString(NativeBossAbandon.RefundKey).Length > 0);

        /// <summary>
        /// After ZDOMan prepares save data, snapshots the world and each registered altar's
        /// receipt, so the receipts match what that save will write.
        /// </summary>
        [HarmonyPatch(typeof(ZDOMan), "PrepareSave")]
        internal static class CaptureSave
        {
            private static void Postfix()
            {
                if (!NativeBossAbandon.Authority) return;
                lock (saveGate)
                {
                    saveWorld = NativeBossAbandon.World;
                    captured = saveStores.ToDictionary(p => p.Key, p => p.Value.altar.GetString(ReceiptKey),
                        StringComparer.Ordinal);
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), "SaveWorldThread")]
        internal static class WorldSaveScope
        {
            /// <summary>
            /// Copies the captured receipts and epoch into thread-statics so later captures do not
            /// change what this save reports.
            /// </summary>
            private static void Prefix()
            {
                worldSaveThread = true;
                lock (saveGate)
                {
                    writingReceipts = new Dictionary<string, string>(captured, StringComparer.Ordinal);
                    writingEpoch = saveEpoch;
                }
            }

            /// <summary>
            /// Clears the thread state whether the save throws or not, and passes the original
            /// exception on unchanged.
            /// </summary>
            private static Exception Finalizer(Exception __exception)
            { worldSaveThread = false; writingReceipts = null; return __exception; }
        }

        [HarmonyPatch]
        internal static class SuccessfulSave
        {
            /// <summary>
            /// Resolved by name at patch time.
            /// </summary>
            private static MethodBase TargetMethod() =>
                AccessTools.Method(AccessTools.TypeByName("SaveSystem"), "EndSave");

            private static void Postfix(bool writeOK)
            {
                if (!worldSaveThread) return;
                // Publishes only a successful write from the world save thread under an unchanged
                // epoch.
                lock (saveGate)
                    if (writeOK && writingEpoch == saveEpoch && writingReceipts != null)
                    {
                        completed = new Dictionary<string, string>(writingReceipts, StringComparer.Ordinal);
                        completedWorld = saveWorld;
                        completedEpoch = writingEpoch;
                    }
            }
        }

        [HarmonyPatch(typeof(ItemDrop), "CanPickup")]
        internal static class PickupGuard
        {
            /// <summary>
            /// Held drops report CanPickup as false and skip the original.
            /// </summary>
            private static bool Prefix(ItemDrop __instance, ref bool __result)
            {
                if (!Held(__instance)) return true;
                __result = false; return false;
            }
        }

        [HarmonyPatch(typeof(ItemDrop), "AutoStackItems")]
        internal static class StackGuard
        {
            /// <summary>
            /// Held drops do not gather neighbours, and Available hides held neighbours from a free
            /// drop's stacking.
            /// </summary>
            private static bool Prefix(ItemDrop __instance) => !Held(__instance);
            private static ItemDrop Available(ItemDrop drop) => Held(drop) ? null : drop;

            /// <summary>
            /// Wraps the one GetComponent&lt;ItemDrop&gt; result with Available, so a held
            /// neighbour becomes null.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                int found = 0;
                foreach (var instruction in instructions)
                {
                    yield return instruction;
                    if (instruction.operand is MethodInfo method &&
                        method.Name == "GetComponent" && method.ReturnType == typeof(ItemDrop))
                    {
                        found++;
                        yield return new CodeInstruction(OpCodes.Call,
                            AccessTools.Method(typeof(StackGuard), nameof(Available)));
                    }
                }
                // Any other count fails the patch rather than leaving stacking unguarded.
                if (found != 1) throw new InvalidOperationException("Wildblood cannot guard refund stacking.");
            }
        }

        [HarmonyPatch(typeof(ItemDrop), "TimedDestruction")]
        internal static class ExpiryGuard
        {
            /// <summary>
            /// Held drops skip timed destruction.
            /// </summary>
            private static bool Prefix(ItemDrop __instance) => !Held(__instance);
        }
    }
}
