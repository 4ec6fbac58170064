/*
 * Ties one server-owned container to a durable per-world, per-token journal of coin debits, so a
 * raid stake can be prepared, decided, applied to the live chest and saved across restarts. The
 * constructor replays journal records into in-memory bindings, each a source mapped to before and
 * after images plus a fingerprint. It also settles prepared debits against an optional authority
 * journal, then builds a DurableInventoryParticipant that calls back into this object through
 * IsBound, Capture, Apply, Save and DecisionFlushed. A hold flag on the chest's ZDO tracks whether
 * any debit is held, and the Harmony prefixes read it to block use, ownership claims and
 * destruction. Most operations first pass Available, which requires Current on the constructing
 * thread.
 */
using System.Runtime.CompilerServices;
using System.Reflection;
using System.IO;
using System.Threading;
using System.Linq;
using System.Collections.Generic;
using BepInEx;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Wildblood.Adopted.Transfers;
using ZalraRia.Wildblood.Raids;
using ZalraRia.Wildblood.Transfers;
using HarmonyLib;
using UnityEngine;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Wildblood.Runtime
{
    internal sealed class NativeRaidChest : IInventoryImageStore, IInventoryCheckpointStore,
        IInventoryDecisionObserver, System.IDisposable
    {
        /// <summary>
        /// ZDO string that must equal this instance's token for Current to hold.
        /// </summary>
        internal const string TokenKey = "wildblood.raid.chest";
        /// <summary>
        /// ZDO bool read by Held. Because it lives in the networked data, the Harmony prefixes
        /// honour it on any peer that sees the ZDO.
        /// </summary>
        internal const string HoldKey = "wildblood.raid.hold";
        private readonly Container chest;
        private readonly long world;
        private readonly string token;
        private readonly InventoryDecisionJournal journal;
        /// <summary>
        /// Optional peer journal. When null, constructor recovery, the retention check in
        /// AcceptDecision and the re-accept in Reconcile are all skipped.
        /// </summary>
        private readonly InventoryDecisionJournal authorityDecisions;
        private readonly DurableInventoryParticipant participant;
        private bool disposed;

        internal NativeRaidChest(Container chest, long world, string token) : this(chest, world, token, null) { }

        /// <summary>
        /// Field initialisers run before the constructor body, so this is the constructing thread,
        /// and Current fails on every other thread.
        /// </summary>
        private readonly int thread = Thread.CurrentThread.ManagedThreadId;
        /// <summary>
        /// Filled by Bind and Prepare and read by IsBound, Capture, Apply and Save. Entries are
        /// overwritten per source and never removed.
        /// </summary>
        private readonly Dictionary<string, (byte[] Before, byte[] After, string Fingerprint)> bindings =
            new Dictionary<string, (byte[] Before, byte[] After, string Fingerprint)>(System.StringComparer.Ordinal);

        internal NativeRaidChest(Container chest, long world, string token,
            InventoryDecisionJournal authorityDecisions)
        {
            this.chest = chest;
            this.world = world;
            this.token = token;
            this.authorityDecisions = authorityDecisions;
            // opened holds containers that already have a live instance in this process, so a
            // second instance for the same chest is refused.
            if (!Current || !InstanceToken.IsValid(token) || opened.Contains(chest))
                throw new System.InvalidOperationException("Raid chest authority/identity unavailable.");

            string directory = Path.Combine(Paths.BepInExRootPath, "Wildblood.raid-owner",
                world.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Directory.CreateDirectory(directory);
            journal = new InventoryDecisionJournal(Path.Combine(directory, token + ".wal"), 4096);
            try
            {
                // Bind verifies every record against this world and token, so a corrupt journal
                // throws into the catch below before anything is resolved.
                foreach (InventoryDecisionRecord record in journal.Snapshot()) Bind(record);
                if (authorityDecisions != null)
                    foreach (InventoryDecisionRecord prepared in journal.Snapshot().Where(r =>
                        r.State == InventoryDecision.Prepared))
                    {
                        // A prepared debit that the authority never took is aborted here, as the
                        // participant's rollback does; one whose authority peer is still undecided
                        // or rolled back is aborted on both sides. Any other peer outcome goes to
                        // Accept.
                        InventoryDecisionRecord peer = authorityDecisions.Find(prepared.Id);
                        // ReceiptConfirmed can run here before the participant exists because it
                        // only needs Current and the bindings filled above.
                        if (peer == null)
                            journal.Transition(prepared, InventoryDecision.Aborted);
                        else if (peer.State == InventoryDecision.Prepared ||
                                 peer.State == InventoryDecision.Aborted)
                            RaidStakeOwnerDecision.AbortUndecided(journal, authorityDecisions, world,
                                token, prepared.Id, NativeTheftInventory.Bytes(chest.GetInventory()),
                                ReceiptConfirmed(prepared.Source));
                        else
                            RaidStakeOwnerDecision.Accept(journal, peer, world, token);
                    }
                // The participant is built only after recovery, so the steps above work on the
                // journal directly. It receives this object as its image store and observer, plus
                // the game's real-time clock.
                participant = new DurableInventoryParticipant(journal, this, () => Time.realtimeSinceStartupAsDouble);
                // RefreshHold rewrites the hold flag from the recovered journal, clearing it when
                // no source is held.
                Track(chest); opened.Add(chest); RefreshHold();
            }
            catch
            {
                // On any failure the hold is forced on, so the prefixes keep the chest locked
                // while its journal is unresolved, then the journal is closed and the exception
                // rethrown.
                WriteKeys(chest, zdo => zdo.Set(HoldKey, true)); journal.Dispose(); throw;
            }
        }

        private bool Current
        {
            get
            {
                // Requires a live, undisposed instance on its own thread, a ready Crucible
                // authority session for this world, a server with the same world UID, and an
                // owned, valid view whose token matches.
                return !disposed && Thread.CurrentThread.ManagedThreadId == thread &&
                    chest && chest.GetInventory() != null && CruciblePlugin.IsReady &&
                    CruciblePlugin.Session.IsAuthority && CruciblePlugin.Session.AuthorityReady &&
                    CruciblePlugin.Session.WorldId == world && ZNet.instance && ZNet.instance.IsServer() &&
                    ZNet.instance.GetWorldUID() == world && chest.GetComponent<ZNetView>() &&
                    chest.GetComponent<ZNetView>().IsValid() && chest.GetComponent<ZNetView>().IsOwner() &&
                    chest.GetComponent<ZNetView>().GetZDO().GetString(TokenKey, "") == token;
            }
        }
        // ZDO revisions advance per write. Preserving the container's compare-and-write cursor while
        // adding our namespaced keys avoids a self-inflicted native stale-save after ownership release.
        internal static void WriteKeys(Container chest, System.Action<ZDO> write)
        {
            ZNetView view = chest ? chest.GetComponent<ZNetView>() : null;
            if (!view || !view.IsValid()) return;
            ZDO zdo = view.GetZDO(); uint revision = zdo.DataRevision;
            write(zdo);
            // Example: cursor 7, DataRevision 7 before the write and 8 after, so the cursor moves
            // to 8. If the cursor was already different, or this peer does not own the view, it is
            // left alone.
            if (view.IsOwner() && chest.m_lastRevision == revision) chest.m_lastRevision = zdo.DataRevision;
        }

        // The weak table maps inventories to their containers without retaining native objects.
        private static readonly
            ConditionalWeakTable<Inventory, Container> containers =
                new ConditionalWeakTable<Inventory, Container>();
        /// <summary>
        /// Added by a successful constructor and removed by Dispose.
        /// </summary>
        private static readonly HashSet<Container> opened = new HashSet<Container>();

        /// <summary>
        /// ConditionalWeakTable.Add throws on an existing key, so the old entry is removed first,
        /// rebinding the inventory to the latest container.
        /// </summary>
        internal static void Track(Container value)
        {
            if (value && value.GetInventory() != null)
            {
                containers.Remove(value.GetInventory());
                containers.Add(value.GetInventory(), value);
            }
        }

        /// <summary>
        /// An inventory with no tracked container counts as not held.
        /// </summary>
        internal static bool Held(Inventory inventory)
        {
            Container container; return inventory != null && containers.TryGetValue(inventory, out container) && Held(container);
        }
        /// <summary>
        /// A null container, a missing or invalid view, or an absent key all read as not held.
        /// </summary>
        private static bool Held(Container c)
        {
            return c && c.GetComponent<ZNetView>() && c.GetComponent<ZNetView>().IsValid() &&
                c.GetComponent<ZNetView>().GetZDO().GetBool(HoldKey, false);
        }

        /// <summary>
        /// Beyond Current, refuses when the theft-transfer guards report the live inventory as
        /// raw-held or foreign-held.
        /// </summary>
        private void Available()
        {
            if (!Current || TheftTransfers.RawHeld(chest.GetInventory()) ||
                TheftInventoryGuards.ForeignHeld(chest.GetInventory(), false))
                throw new System.InvalidOperationException("Raid chest unavailable or held by another participant.");
        }

        /// <summary>
        /// Checks the record's plan against world, token and the fingerprint of its images, and
        /// parses both images before storing the binding.
        /// </summary>
        private void Bind(InventoryDecisionRecord record)
        {
            RaidStakePlan plan = RaidStakePlan.Decode(record.Metadata);
            RaidStakePlan.Verify(record, world, token, plan.EventRoot, plan.RequestId,
                plan.Fingerprint(record.Before, record.After));
            NativeTheftInventory.Read(record.Before);
            NativeTheftInventory.Read(record.After);
            bindings[record.Source] = (record.Before, record.After, record.Fingerprint);
        }

        /// <summary>
        /// Sets the flag to whether the participant holds any journal source. When Current fails
        /// the flag is left as it was.
        /// </summary>
        private void RefreshHold()
        {
            if (!Current) return;
            bool held = journal.Snapshot().Any(r => participant.IsHeld(r.Source));
            WriteKeys(chest, zdo => zdo.Set(HoldKey, held));
        }

        /// <summary>
        /// Every container that wakes is mapped, so Held(Inventory) can find it.
        /// </summary>
        [HarmonyPatch(typeof(Container), "Awake")]
        private static class TrackChest { private static void Postfix(Container __instance) { Track(__instance); } }

        [HarmonyPatch(typeof(Container), "Interact")]
        private static class Interaction
        {
            /// <summary>
            /// Returning false skips the native interaction, and __result false reports it as
            /// refused.
            /// </summary>
            private static bool Prefix(Container __instance, ref bool __result)
            {
                if (!Held(__instance)) return true;
                __result = false; return false;
            }
        }

        /// <summary>
        /// A held chest cannot change owner, which keeps Current true for this instance.
        /// </summary>
        [HarmonyPatch(typeof(ZNetView), "ClaimOwnership")]
        private static class Ownership
        {
            private static bool Prefix(ZNetView __instance)
            {
                return !Held(__instance.GetComponent<Container>());
            }
        }

        /// <summary>
        /// A null object passes through to native destruction.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Destroy")]
        private static class Destruction
        {
            private static bool Prefix(GameObject go)
            {
                return !go || !Held(go.GetComponent<Container>());
            }
        }

        [HarmonyPatch]
        private static class PieceDestruction
        {
            /// <summary>
            /// Patches every declared instance overload named Destroy or Damage on WearNTear, so
            /// held chests take no damage and cannot be removed.
            /// </summary>
            private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
            {
                return typeof(WearNTear).GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance |
                        BindingFlags.NonPublic | BindingFlags.Public)
                    .Where(m => m.Name == "Destroy" ||
                        m.Name == "Damage");
            }

            private static bool Prefix(WearNTear __instance)
            {
                return !Held(__instance.GetComponent<Container>());
            }
        }

        internal ZalraRia.Wildblood.Transfers.InventoryDecision Prepare(RaidStakePlan plan)
        {
            Available(); participant.Expire(); RefreshHold();
            // Round-tripping makes the plan used below byte-identical to what the journal's
            // metadata will decode to.
            plan = RaidStakePlan.Decode(plan.Encode());
            if (plan.WorldUid != world || plan.ChestToken != token)
                return ZalraRia.Wildblood.Transfers.InventoryDecision.Rejected;
            InventoryDecisionRecord existing = journal.Find(plan.EventRoot);
            if (existing != null)
            {
                // Exact idempotency and the durable debit hold are one admission. A transport replay
                // may ask for the same cleanup, but it must never deduct again until that completes.
                if (!plan.Encode().SequenceEqual(existing.Metadata))
                    return ZalraRia.Wildblood.Transfers.InventoryDecision.Rejected;
                return participant.Status(plan.EventRoot);
            }
            // Only one held debit per chest: a new event is rejected while any source is still
            // held.
            if (journal.Snapshot().Any(r => participant.IsHeld(r.Source)))
                return ZalraRia.Wildblood.Transfers.InventoryDecision.Rejected;
            // The debit runs on a parsed copy. The live inventory changes only later, in Apply.
            byte[] before = NativeTheftInventory.Bytes(chest.GetInventory());
            Inventory inventory = NativeTheftInventory.Read(before);
            int remaining = plan.Stake;
            // Canonical coin-stack ordering keeps the frozen plan independent of native list order.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().Where(i =>
                    i.m_dropPrefab && i.m_dropPrefab.name == "Coins")
                .OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToList())
            {
                // Example: stake 150 with stacks of 100 at x=0 and 100 at x=1 in one row. The
                // first stack drains and is removed, the second drops to 50. With only 120 coins,
                // remaining ends at 30 and the plan is rejected.
                if (item.m_stack < 1) throw new System.IO.InvalidDataException("Invalid coin stack.");
                int take = System.Math.Min(remaining, item.m_stack);
                item.m_stack -= take; remaining -= take;
                // Removing during the loop is allowed because it iterates a ToList snapshot.
                if (item.m_stack == 0) inventory.GetAllItems().Remove(item);
                if (remaining == 0) break;
            }
            // Rejection here happens before any binding or hold is written.
            if (remaining != 0) return ZalraRia.Wildblood.Transfers.InventoryDecision.Rejected;
            byte[] after = NativeTheftInventory.Bytes(inventory);
            string fingerprint = plan.Fingerprint(before, after);
            bindings[plan.Source] = (before, after, fingerprint);
            // The binding and hold are set before the participant writes, so the chest is locked
            // even if Prepare throws. RefreshHold then recomputes the flag from the journal.
            WriteKeys(chest, zdo => zdo.Set(HoldKey, true));
            try
            {
                return participant.Prepare(plan.EventRoot, plan.Source, fingerprint, before, after,
                    plan.Encode());
            }
            finally { RefreshHold(); }
        }

        /// <summary>
        /// Each plan goes through Record, so every entry is re-verified and rebound on read.
        /// </summary>
        internal System.Collections.Generic.IReadOnlyList<RaidStakePlan> Records
        {
            get
            {
                Available(); return journal.Snapshot().Select(r =>
                    RaidStakePlan.Decode(Record(r.Id).Metadata)).ToArray();
            }
        }
        /// <summary>
        /// Throws on an unknown root rather than returning null, and refreshes the binding from the
        /// stored record.
        /// </summary>
        internal InventoryDecisionRecord Record(string root)
        {
            Available(); InventoryDecisionRecord record = journal.Find(root);
            if (record == null) throw new System.IO.InvalidDataException("Missing raid debit record.");
            Bind(record); return record;
        }
        internal string Fingerprint(string root) { return Record(root).Fingerprint; }

        /// <summary>
        /// With an authority journal, the record passed in must be the very instance that journal
        /// returns, compared by reference.
        /// </summary>
        internal InventoryDecision AcceptDecision(InventoryDecisionRecord authority)
        {
            Available();
            if (authorityDecisions != null &&
                (authority == null || (object)authorityDecisions.Find(authority.Id) != authority))
                throw new System.IO.InvalidDataException("Raid decision is not retained by this authority.");
            InventoryDecisionRecord record = RaidStakeOwnerDecision.Accept(journal,
                authority, world, token);
            Bind(record);
            WriteKeys(chest, zdo => zdo.Set(HoldKey, true));
            try { return participant.Commit(record.Id); }
            finally { RefreshHold(); }
        }
        /// <summary>
        /// Undecided records just report status. A decided record has the authority outcome, if
        /// any, re-accepted before the commit is retried.
        /// </summary>
        internal InventoryDecision Reconcile(string root)
        {
            Available(); InventoryDecisionRecord record = Record(root);
            if (record.State != InventoryDecision.Aborted && record.State != InventoryDecision.Committed)
                return participant.Status(root);
            if (authorityDecisions != null) RaidStakeOwnerDecision.Accept(journal,
                authorityDecisions.Find(root), world, token);
            try { return participant.Commit(root); }
            finally { RefreshHold(); }
        }
        /// <summary>
        /// These wrappers rerun RefreshHold in finally, so the flag follows the participant's
        /// outcome even when it throws.
        /// </summary>
        internal InventoryDecision Commit(string root)
        {
            Available(); try { return participant.Commit(root); } finally { RefreshHold(); }
        }
        internal InventoryDecision Status(string root)
        {
            Available(); try { return participant.Status(root); } finally { RefreshHold(); }
        }
        internal InventoryDecision Abort(string root)
        {
            Available(); try { return participant.Rollback(root); } finally { RefreshHold(); }
        }

        /// <summary>
        /// Also requires the bound before image to have the live grid's width and height.
        /// </summary>
        public bool IsBound(string source)
        {
            (byte[] Before, byte[] After, string Fingerprint) b;
            return Current && bindings.TryGetValue(source, out b) &&
                NativeTheftInventory.Read(b.Before).GetWidth() == chest.GetInventory().GetWidth() &&
                NativeTheftInventory.Read(b.Before).GetHeight() == chest.GetInventory().GetHeight();
        }

        private string ReceiptKey(string source) { return "wildblood.raid.receipt." + source; }

        /// <summary>
        /// Save writes the fingerprint under this key only after a verified native save, so a match
        /// means the debited image is persisted.
        /// </summary>
        public bool ReceiptConfirmed(string source)
        {
            (byte[] Before, byte[] After, string Fingerprint) b;
            return Current && bindings.TryGetValue(source, out b) &&
                chest.GetComponent<ZNetView>().GetZDO().GetString(ReceiptKey(source), "") == b.Fingerprint;
        }

        /// <summary>
        /// After a confirmed receipt the participant sees the debited image, otherwise the current
        /// live bytes.
        /// </summary>
        public byte[] Capture(string source)
        {
            Available();
            if (!IsBound(source)) throw new System.InvalidOperationException("Raid binding unavailable.");
            return ReceiptConfirmed(source) ? bindings[source].After :
                NativeTheftInventory.Bytes(chest.GetInventory());
        }

        /// <summary>
        /// SingleOrDefault throws if two records share a source. A record still Prepared is
        /// refused, and the rest are re-verified.
        /// </summary>
        private void Decided(string source)
        {
            InventoryDecisionRecord record = journal.Snapshot().SingleOrDefault(r => r.Source == source);
            if (record == null || record.State == InventoryDecision.Prepared)
                throw new System.InvalidOperationException("Raid debit requires a flushed decision.");
            DecisionFlushed(record);
        }

        /// <summary>
        /// Live bytes must still equal the before image, so a second Apply of the same debit is
        /// refused once the first has changed the chest.
        /// </summary>
        public void Apply(string source, byte[] image)
        {
            Available(); Decided(source);
            if (!IsBound(source) || !image.SequenceEqual(bindings[source].After) ||
                !NativeTheftInventory.Bytes(chest.GetInventory()).SequenceEqual(bindings[source].Before))
                throw new System.InvalidOperationException("Raid image unavailable.");
            Inventory postTransfer = NativeTheftInventory.Read(image);
            Inventory inventory = chest.GetInventory();
            // Live items that keep their slot and kind are reused so their identity survives the debit.
            ItemDrop.ItemData[] live = inventory.GetAllItems().ToArray();
            System.Collections.Generic.List<ItemDrop.ItemData> result = new System.Collections.Generic.List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in postTransfer.GetAllItems())
            {
                // Items are matched by grid position and SameExceptCount, so only the stack count
                // of a reused item changes.
                ItemDrop.ItemData current = live.FirstOrDefault(i => i.m_gridPos == item.m_gridPos &&
                    NativeTheftInventory.SameExceptCount(i, item));
                if (current != null) { current.m_stack = item.m_stack; result.Add(current); }
                else result.Add(item);
            }
            // The flag is raised only for the swap and cleared in finally even if Changed throws.
            TheftInventoryGuards.Applying = true;
            try
            {
                inventory.GetAllItems().Clear(); inventory.GetAllItems().AddRange(result); inventory.Changed(false, false);
            }
            finally { TheftInventoryGuards.Applying = false; }
        }
        /// <summary>
        /// The live chest must already hold the after image. The native save is then compared byte
        /// for byte with a fresh serialisation before the receipt is written.
        /// </summary>
        public void Save(string source)
        {
            Available(); Decided(source);
            if (!IsBound(source) || !NativeTheftInventory.Bytes(chest.GetInventory())
                    .SequenceEqual(bindings[source].After))
                throw new System.InvalidOperationException("Raid binding/image unavailable.");
            chest.Save();
            ZPackage package = new ZPackage(); chest.GetInventory().Save(package);
            if (!chest.GetComponent<ZNetView>().GetZDO().GetByteArray(ZDOVars.s_items, null)
                    .SequenceEqual(package.GetArray()))
                throw new IOException("Native raid chest save did not retain the exact inventory.");
            WriteKeys(chest, zdo => zdo.Set(ReceiptKey(source), bindings[source].Fingerprint));
        }
        /// <summary>
        /// Re-verifies the plan against the record without checking Current, so Decided can call it
        /// for any journal record.
        /// </summary>
        public void DecisionFlushed(InventoryDecisionRecord record)
        {
            RaidStakePlan plan = RaidStakePlan.Decode(record.Metadata);
            RaidStakePlan.Verify(record, world, token, plan.EventRoot, plan.RequestId,
                plan.Fingerprint(record.Before, record.After));
        }
        /// <summary>
        /// Prepared debits are rolled back while the instance is still current. The finally block
        /// marks it disposed, frees the chest slot and closes the journal even if a rollback
        /// throws, and later calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            try
            {
                foreach (InventoryDecisionRecord record in journal.Snapshot().Where(r =>
                    r.State == InventoryDecision.Prepared)) participant.Rollback(record.Id);
                RefreshHold();
            }
            finally
            {
                disposed = true; opened.Remove(chest); journal.Dispose();
            }
        }
    }
}
