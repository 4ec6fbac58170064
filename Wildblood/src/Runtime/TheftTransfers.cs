/*
 * Moves an item out of the local player's inventory toward the owner of a networked source object
 * as a journaled two-step transfer, then settles or refunds it once an outcome is known. Hold
 * snapshots the inventory, admits an intent to a ledger kept per world and actor on disk, and
 * commits the debit before queuing an encoded request under a counter. Reply and Answer record
 * outcomes, and Tick walks the ledger in order, reconciling, preparing and committing each
 * settlement and marking confirmed roots as verified. The static flags held, waiting, opening and
 * fault form a hold that RawHeld and HasLocalHold report while the native inventory may not match
 * the journal. Open must succeed before any ledger use, and Reset, Stop and ProfileLoading drop
 * cached state when the player, world or profile changes.
 */
using BepInEx;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Transfers;
using ZalraRia.Wildblood.AdoptedLibs.PlayerGrid;
using ZalraRia.Wildblood.Transfers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Wildblood.Runtime
{
    /// <summary>
    /// All state is static, so there is one ledger and one set of caches for the single local actor
    /// at a time.
    /// </summary>
    internal static class TheftTransfers
    {

        /// <summary>
        /// These delegates can be replaced from outside; Bind fills only the ones still null, so a
        /// replacement set beforehand is kept.
        /// </summary>
        internal static Action<TheftRequest> Settled;
        internal static Func<TheftRequest, TheftStatusAnswer> Proof;
        internal static Func<TheftRequest, long> Probe;
        internal static Func<double> Clock;
        internal static Func<TheftRequest, bool> ReleaseRow;
        /// <summary>
        /// Minimum seconds of real time between two owner probes for the same root, enforced
        /// through nextProbe.
        /// </summary>
        private const double ProbeInterval = 5;
        /// <summary>
        /// Identity the ledger was opened for; Open and NativeActorCurrent compare these against
        /// the live session and local player.
        /// </summary>
        private static Player player;
        private static long world, actor;
        private static TheftClientLedger ledger;
        /// <summary>
        /// One inventory adapter per journal, created on first use and refreshed on later lookups
        /// so receipts stay tied to it.
        /// </summary>
        private static readonly Dictionary<InventoryDecisionJournal, NativeTheftInventory> stores = new Dictionary<InventoryDecisionJournal, NativeTheftInventory>();
        /// <summary>
        /// In-flight requests keyed by the counter that Hold returns; Reply looks them up by that
        /// counter, and Answer by root.
        /// </summary>
        private static readonly Dictionary<int, Pending> pending = new Dictionary<int, Pending>();
        /// <summary>
        /// Roots whose final receipt is confirmed; Tick skips them, and Hold refuses new work until
        /// every ledger root is here.
        /// </summary>
        private static readonly HashSet<string> verified = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Root to owner id that a probe or Recover asked; an Answer from that sender is accepted
        /// even without a pending entry.
        /// </summary>
        private static readonly Dictionary<string, long> asked = new Dictionary<string, long>(StringComparer.Ordinal);
        private static readonly Dictionary<string, double> nextProbe = new Dictionary<string, double>(StringComparer.Ordinal);
        /// <summary>
        /// Any of the four flags being set is what RawHeld and HasLocalHold treat as an active
        /// inventory hold.
        /// </summary>
        private static bool held, fault, opening, waiting;
        private static double nextWarning, nextTick;
        /// <summary>
        /// Defaults are filled lazily instead of in a static constructor, so the game-side
        /// delegates resolve only when first needed.
        /// </summary>
        private static void Bind()
        {
            Proof ??= ThievingArchive.Proof;
            Probe ??= ThievingStatus.Ask;
            Settled ??= ThievingStatus.Acknowledge;
            ReleaseRow ??= ThievingArchive.Release;
            // NaN when there is no network instance makes Hold reject the request, because its
            // clock check refuses NaN.
            Clock ??= delegate { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : double.NaN; };
        }

        private static bool OwnerCurrent
        {
            get
            {
                // Every condition must hold: plugin and authority ready, nonzero world id equal to
                // the live world UID, and a local player that is not loading and owns its valid
                // network view.
                return Plugin.Ready && CruciblePlugin.Session.AuthorityReady && CruciblePlugin.Session.WorldId != 0 && ZNet.instance != null &&
                    ZNet.m_world != null && ZNet.instance.GetWorldUID() == CruciblePlugin.Session.WorldId && Player.m_localPlayer != null &&
                    !TheftInventoryGuards.Loading(Player.m_localPlayer) && Player.m_localPlayer.m_nview != null &&
                    Player.m_localPlayer.m_nview.IsValid() && Player.m_localPlayer.m_nview.IsOwner();
            }
        }

        private static bool NativeActorCurrent
        {
            get
            {
                // Compares the cached identity with the live one; a player, world or id change
                // makes this false, and Tick then resets.
                return player != null && player == Player.m_localPlayer && player.GetPlayerID() == actor &&
                    ZNet.instance != null && ZNet.m_world != null && ZNet.instance.GetWorldUID() == world;
            }
        }

        internal static bool HasLocalHold
        {
            // The hold is reported only while the cached actor is still current, so a stale hold
            // from another actor or world never shows.
            get { return NativeActorCurrent && (opening || fault || held || waiting); }
        }

        internal static bool RawHeld(Inventory inventory)
        {
            // Applies the hold only to the cached player's own inventory and not while its profile
            // is loading.
            return (opening || fault || held || waiting) && player != null && !TheftInventoryGuards.Loading(player) &&
                player == Player.m_localPlayer && inventory == player.GetInventory() && NativeActorCurrent;
        }

        private static NativeTheftInventory Store(InventoryDecisionJournal journal)
        {
            NativeTheftInventory store;
            // The store captures world, actor and player when it is first created; after a Reset
            // it is rebuilt with the new identity.
            if (!stores.TryGetValue(journal, out store)) { store = new NativeTheftInventory(journal, world, actor.ToString(CultureInfo.InvariantCulture), player); stores.Add(journal, store); }
            else store.Refresh(journal);
            return store;
        }

        /// <summary>
        /// Opens the ledger lazily and returns whether it can be used; all public entry points call
        /// this first.
        /// </summary>
        private static bool Open()
        {
            if (!OwnerCurrent || TheftInventoryGuards.Loading(Player.m_localPlayer)) return false;
            // Same player, world and actor as the open ledger: reuse it, and a previous failure
            // keeps reporting false until a Reset.
            if (ledger != null && player == Player.m_localPlayer && world == CruciblePlugin.Session.WorldId && actor == player.GetPlayerID()) return !fault;
            // Reset disposes any ledger left from another actor or world before the new identity
            // is captured.
            Reset();
            player = Player.m_localPlayer; world = CruciblePlugin.Session.WorldId; actor = player.GetPlayerID();
            try
            {
                opening = true;
                // The folder name is a hash of "world\nactor" in invariant digits, so each world
                // and character pair gets its own journal folder.
                string actorPath = TheftMetadata.Hash(Encoding.UTF8.GetBytes(world.ToString(CultureInfo.InvariantCulture) + "\n" + actor.ToString(CultureInfo.InvariantCulture)));
                string directory = Path.Combine(Paths.BepInExRootPath, "Wildblood.transactions", actorPath);
                Cleanup(directory);
                ledger = new TheftClientLedger(directory);
                // A record for any other world or actor aborts opening through the catch below,
                // which sets fault.
                foreach (TheftIntent intent in ledger.All) if (intent.Request.World != world || intent.Request.Actor != actor)
                        throw new InvalidDataException("Theft journal actor/world mismatch.");
                // HoldOnOpen receives one flag per intent that is true only when the intent is
                // committed and its final receipt is confirmed, and it decides whether to start in
                // the waiting hold.
                waiting = TheftHoldRules.HoldOnOpen(ledger.All.Select(i => i.Record.State == InventoryDecision.Committed && ledger.FinalReceiptConfirmed(i, Store)));
                return true;
            }
            catch (Exception exception) { fault = true; Warn("Wildblood theft recovery unavailable: " + exception.GetType().Name); return false; }
            finally { opening = false; }
        }

        private static void Cleanup(string directory)
        {
            Bind();
            Dictionary<string, string> data = player.m_customData;
            // The cleanup predicate treats a source as settled only when the character data holds
            // its receipt key with the value "1".
            TheftCleanupResult result = TheftJournalCleanup.Run(directory, source => { string value; return data.TryGetValue(NativeTheftInventory.ReceiptKey(source), out value) && value == "1"; });
            // On a cleanup error nothing is removed from the character data and no world rows are
            // released.
            if (result.Error != null) { Warn("Wildblood theft history cleanup skipped: " + result.Error); return; }
            int receipts = 0, rows = 0;
            // Deletes the character receipts of every source under each removed root, counting
            // only keys that were actually present.
            foreach (string root in result.ReceiptRoots) foreach (string source in TheftJournalCleanup.Sources(root)) if (data.Remove(NativeTheftInventory.ReceiptKey(source))) receipts++;
            // Each pruned request's world row is released separately, so one failing release does
            // not stop the rest.
            foreach (TheftRequest request in result.Pruned)
                try { if (ReleaseRow != null && ReleaseRow(request)) rows++; }
                catch (Exception exception) { Warn("Wildblood theft world row kept: " + exception.GetType().Name); }
            if (result.Pruned.Count != 0 || result.Rows != 0 || receipts != 0) Plugin.NativeLogger?.LogInfo(string.Format(CultureInfo.InvariantCulture,
                "Wildblood theft history cleanup: removed {0} settled thefts ({1} journal records, {2} character receipts, {3} world rows); kept {4} recent.", result.Pruned.Count, result.Rows, receipts, rows, result.Kept));
        }

        /// <summary>
        /// Returns the new request counter, or 0 when nothing was debited and no request may be
        /// sent.
        /// </summary>
        internal static int Hold(Inventory inventory, ItemDrop.ItemData item, ZNetView source, long owner)
        {
            // The checks also require the source's current owner to equal the given nonzero owner,
            // the item to still be in the inventory, and no foreign hold or open hold of our own.
            if (!ThievingRpc.Active || !WildbloodInventory.Current(Player.m_localPlayer, inventory) || Player.m_localPlayer.IsDead() || Player.m_localPlayer.IsTeleporting() ||
                !Open() || held || ledger == null || !ledger.CanAdmit || TheftInventoryGuards.ForeignHeld(inventory, true) || source == null || !source.IsValid() ||
                source.GetZDO().GetOwner() != owner || owner == 0 || !ThievingRpc.CanSend(source) || !inventory.ContainsItem(item)) return 0;
            // A forced Tick settles what it can first, and the line after refuses new debits while
            // any earlier intent is incomplete or unverified.
            Tick(true);
            if (fault || held || ledger.Incomplete.Count != 0 || ledger.All.Any(i => !verified.Contains(i.Root))) return 0;
            try
            {
                byte[] before = NativeTheftInventory.Bytes(inventory);
                // Work is done on a copy read back from the serialized bytes, so the live
                // inventory is untouched until the ledger commits.
                Inventory copy = NativeTheftInventory.Read(before);
                ItemDrop.ItemData same = copy.GetItemAt(item.m_gridPos.x, item.m_gridPos.y);
                // The copy at the item's grid position must match the live item, including its
                // stack count, or the snapshot is not trusted.
                if (same == null || !NativeTheftInventory.SameExceptCount(same, item) || same.m_stack != item.m_stack) return 0;
                ZPackage package = new ZPackage(); same.Save(package); byte[] itemBytes = package.GetArray();
                if (itemBytes.Length == 0 || itemBytes.Length > TheftWire.MaxItem) return 0;
                // Counters increase past the highest in the ledger: counters 1, 2 and 5 give 6, an
                // empty ledger gives 1. Overflow throws and is caught below, setting fault.
                int counter = checked(ledger.All.Select(i => i.Request.Counter).DefaultIfEmpty(0).Max() + 1);
                double clock = Clock == null ? double.NaN : Clock();
                if (double.IsNaN(clock) || double.IsInfinity(clock) || clock < 0) return 0;
                global::ZDOID sourceId = source.GetZDO().m_uid;
                TheftRequest request = new TheftRequest(Guid.NewGuid().ToString("N"), world, actor, sourceId.UserID, sourceId.ID,
                    owner, counter, item.m_gridPos.x, item.m_gridPos.y, CruciblePlugin.Session.SessionId, TheftMetadata.Hash(itemBytes));
                copy.RemoveItem(same);
                byte[] after = NativeTheftInventory.Bytes(copy);
                // Rechecked after building the request: if ownership, the inventory bytes or the
                // source owner changed meanwhile, nothing is admitted.
                if (!OwnerCurrent || !WildbloodInventory.Current(player, inventory) || TheftInventoryGuards.ForeignHeld(inventory, true) ||
                    !StructuralComparisons.StructuralEqualityComparer.Equals(before, NativeTheftInventory.Bytes(inventory)) || source.GetZDO().GetOwner() != owner) return 0;
                // Admits the intent with wire version 2, recording the before and after inventory
                // images.
                TheftIntent intent = ledger.Admit(request, before, after, 2);
                // Both flags are set before the commit, so an exception inside CommitDebit leaves
                // the hold in place.
                waiting = held = true;
                // The hold lifts only when the debit committed; any other decision keeps it and no
                // request is queued.
                held = waiting = ledger.CommitDebit(intent, Store) != InventoryDecision.Committed;
                if (held) { Warn("Wildblood theft debit requires recovery; no request sent."); return 0; }
                // Binds the pending entry to the current bus, network, generation and session, so
                // a reply from an older connection is ignored.
                pending[counter] = new Pending { Intent = intent, Bus = ZRoutedRpc.instance, Network = ZNet.instance,
                    Generation = CruciblePlugin.Session.Generation, Session = CruciblePlugin.Session.SessionId, Deadline = Time.realtimeSinceStartupAsDouble + TheftWire.ReplyDeadlineSeconds,
                    Ask = TheftWire.EncodeAsk(request.Root, counter, request.Fingerprint, itemBytes, clock) };
                return counter;
            }
            catch (Exception exception) { fault = true; Warn("Wildblood theft debit retained for recovery: " + exception.GetType().Name); return 0; }
        }

        /// <summary>
        /// Returns null for an unknown or already settled counter.
        /// </summary>
        internal static byte[] AskBytes(int counter) { Pending pendingAsk; return pending.TryGetValue(counter, out pendingAsk) ? pendingAsk.Ask : null; }
        internal static void Answer(ZRoutedRpc bus, long sender, byte[] bytes)
        {
            // The same identity checks as Reply, plus ownership of the steal reply route on the
            // current bus.
            if (ledger == null || !OwnerCurrent || player != Player.m_localPlayer || actor != player.GetPlayerID() || world != CruciblePlugin.Session.WorldId ||
                bus != ZRoutedRpc.instance || !NativeRpcOwnership.OwnsRouted(bus, NativeRpcOwner.StealReply)) return;
            try
            {
                TheftStatusQuery answer = TheftWire.DecodeAnswer(bytes);
                TheftIntent intent = ledger.All.FirstOrDefault(i => i.Root == answer.Root);
                // Answers are used only for version 2 intents whose item fingerprint matches.
                if (intent == null || intent.WireVersion != 2 || answer.Fingerprint != intent.Request.Fingerprint) return;
                Pending awaiting = pending.Values.FirstOrDefault(p => p.Intent.Root == answer.Root);
                long probed;
                // The answer counts as current only from the request's owner over the same bus,
                // network, generation and session that sent it.
                bool current = awaiting != null && sender == intent.Request.Owner && bus == awaiting.Bus &&
                    awaiting.Network == ZNet.instance && awaiting.Generation == CruciblePlugin.Session.Generation && awaiting.Session == CruciblePlugin.Session.SessionId;
                // Otherwise the sender must be the owner recorded by a probe or Recover for this
                // root; the entry is used up once it matches.
                if (!(current || asked.TryGetValue(answer.Root, out probed) && probed == sender)) return;
                asked.Remove(answer.Root);
                // Retain and Settled stop here; any other step goes on to check the proof and
                // record the outcome.
                switch (TheftRecovery.Step(answer.Answer, ledger.HasOutcome(intent)))
                {
                    case TheftRecoveryStep.Retain: Warn("Wildblood theft owner has no authoritative outcome; debit retained."); return;
                    case TheftRecoveryStep.Settled: return;
                }
                // When a proof source exists and disagrees with the answer, the outcome is not
                // recorded yet.
                if (Proof != null && Proof(intent.Request) != answer.Answer) { Warn("Wildblood theft answer awaits its replicated proof; debit retained."); return; }
                if (!ledger.RecordOutcome(intent, TheftRecovery.Receipt(intent.Request, answer.Answer))) { Warn("Wildblood theft outcome conflict; recovery required."); return; }
                // The pending entry is dropped only after the outcome is stored, then a forced
                // Tick applies the settlement.
                if (awaiting != null) pending.Remove(awaiting.Intent.Request.Counter);
                Tick(true);
            }
            catch (Exception exception) { Warn("Wildblood theft answer refused: " + exception.GetType().Name); }
        }

        internal sealed class StatusLine { internal int Counter; internal string Root = "", Phase = ""; internal bool Legacy; }
        internal static IReadOnlyList<StatusLine> Status()
        {
            if (!Open() || ledger == null) return Array.Empty<StatusLine>();
            List<StatusLine> lines = new List<StatusLine>();
            // Lists only intents not yet committed; Root is cut to its first eight characters,
            // which assumes roots of at least that length.
            foreach (TheftIntent intent in ledger.All) if (intent.Record.State != InventoryDecision.Committed)
                    lines.Add(new StatusLine { Root = intent.Root.Substring(0, 8), Counter = intent.Request.Counter,
                        Phase = !ledger.HasOutcome(intent) ? "unknown" : ledger.Outcome(intent).Disposition == TheftDisposition.Stored ? "approved" : "denied",
                        Legacy = intent.WireVersion != 2 });
            return lines;
        }

        /// <summary>
        /// Returns how many intents were asked, how many got owner 0 back (quiet), and how many are
        /// not eligible for recovery.
        /// </summary>
        internal static (int, int, int) Recover(Func<TheftRequest, long> ask)
        {
            if (!Open() || ledger == null) return (0, 0, 0);
            int askedCount = 0, quiet = 0, unavailable = 0;
            foreach (TheftIntent intent in ledger.Incomplete) if (!ledger.HasOutcome(intent))
                    if (!TheftRecovery.Eligible(intent.Request, intent.WireVersion == 2)) unavailable++;
                    else { long owner = ask(intent.Request); if (owner == 0) quiet++; else { asked[intent.Root] = owner; askedCount++; } }
            return (askedCount, quiet, unavailable);
        }

        internal static void Reply(ZRoutedRpc bus, long sender, int counter, bool banked)
        {
            Pending pendingReply;
            // Accepts the reply only for a live pending counter from its owner over the same bus,
            // network, generation and session, on the current identity and route.
            if (ledger == null || !pending.TryGetValue(counter, out pendingReply) || !OwnerCurrent || player != Player.m_localPlayer || actor != player.GetPlayerID() ||
                world != CruciblePlugin.Session.WorldId || sender != pendingReply.Intent.Request.Owner || bus != pendingReply.Bus || bus != ZRoutedRpc.instance ||
                pendingReply.Network != ZNet.instance || pendingReply.Generation != CruciblePlugin.Session.Generation || pendingReply.Session != CruciblePlugin.Session.SessionId ||
                !NativeRpcOwnership.OwnsRouted(bus, NativeRpcOwner.StealReply)) return;
            try
            {
                // A conflicting outcome leaves the pending entry, so the request stays open for
                // recovery.
                if (!ledger.RecordOutcome(pendingReply.Intent, TheftReceipt.For(pendingReply.Intent.Request, banked)))
                { Warn("Wildblood theft outcome conflict; recovery required."); return; }
                pending.Remove(counter);
                Tick(true);
            }
            catch (Exception exception) { fault = true; Warn("Wildblood theft outcome requires recovery: " + exception.GetType().Name); }
        }

        /// <summary>
        /// Throttled to once per 0.2 seconds of real time unless forced; Hold, Reply and Answer
        /// force it.
        /// </summary>
        internal static void Tick(bool force = false)
        {
            // Returns while Open is running, since Open's cleanup and journal loading must finish
            // first.
            if (opening) return;
            Bind();
            // Pending requests are dropped whenever ownership is lost; the whole state is reset
            // only if the actor or world itself changed.
            if (!OwnerCurrent) { pending.Clear(); if (!NativeActorCurrent) Reset(); return; }
            if (!force && Time.realtimeSinceStartupAsDouble < nextTick) return;
            nextTick = Time.realtimeSinceStartupAsDouble + 0.2;
            if (!Open() || ledger == null || player.IsDead() || player.IsTeleporting()) return;
            try
            {
                // Intents are handled in ledger order, and most failures return, so a later intent
                // waits until every earlier one is settled.
                foreach (TheftIntent intent in ledger.All)
                {
                    if (verified.Contains(intent.Root)) continue;
                    if (intent.Record.State == InventoryDecision.Committed && ledger.FinalReceiptConfirmed(intent, Store))
                    { verified.Add(intent.Root); continue; }
                    // Another hold on the inventory stops the pass before any reconciliation
                    // changes it.
                    if (TheftInventoryGuards.ForeignHeld(player.GetInventory(), true)) return;
                    // Set before each ledger step, so an exception or early return keeps the
                    // inventory held.
                    held = waiting = true;
                    InventoryDecision decision = ledger.Reconcile(intent, Store);
                    if (decision == InventoryDecision.RecoveryRequired) { Warn("Wildblood theft native debit requires recovery."); return; }
                    if (decision == InventoryDecision.Committed && ledger.FinalReceiptConfirmed(intent, Store))
                    { held = waiting = false; verified.Add(intent.Root); Release(intent); continue; }
                    // Any decision other than Prepared (debit applied, outcome awaited) without a
                    // confirmed receipt means the native state is uncertain; the loop stops with the hold kept.
                    if (decision != InventoryDecision.Prepared) { Warn("Wildblood theft debit has no confirmed receipt; recovery required."); return; }
                    // The debit is applied and only the outcome is missing, so the hold lifts
                    // while waiting.
                    held = waiting = false;
                    if (!ledger.HasOutcome(intent) && !AdoptProof(intent))
                    {
                        Pending awaiting;
                        // Probes the owner only when no request is pending or its reply deadline
                        // has passed; the pass returns either way.
                        if (!pending.TryGetValue(intent.Request.Counter, out awaiting) || Time.realtimeSinceStartupAsDouble >= awaiting.Deadline)
                        { Warn("Wildblood theft outcome unknown; debit retained for recovery."); ProbeOwner(intent); }
                        return;
                    }
                    // Builds the settlement image once; if it cannot be prepared yet, the pass
                    // stops and tries again on a later Tick.
                    if (ledger.Settlement(intent) == null && !PrepareSettlement(intent)) return;
                    held = waiting = true;
                    decision = ledger.CommitSettlement(intent, Store);
                    // The settlement must both commit and have a confirmed final receipt before
                    // the root counts as verified.
                    if (decision != InventoryDecision.Committed || !ledger.FinalReceiptConfirmed(intent, Store))
                    { Warn("Wildblood theft settlement requires recovery."); return; }
                    held = waiting = false; verified.Add(intent.Root); Release(intent);
                }
                // Reached only after every intent was verified in this pass.
                held = waiting = false;
            }
            catch (Exception exception) { fault = true; Warn("Wildblood theft reconciliation retained: " + exception.GetType().Name); }
            finally { TheftInventoryGuards.DrainDeaths(); }
        }

        /// <summary>
        /// Uses the replicated proof in place of a reply; returns true only once an outcome is
        /// recorded.
        /// </summary>
        private static bool AdoptProof(TheftIntent intent)
        {
            if (Proof == null || !TheftRecovery.Eligible(intent.Request, intent.WireVersion == 2)) return false;
            TheftStatusAnswer answer = Proof(intent.Request);
            if (answer == TheftStatusAnswer.Unknown) return false;
            if (!ledger.RecordOutcome(intent, TheftRecovery.Receipt(intent.Request, answer)))
            { Warn("Wildblood theft outcome conflict; recovery required."); return false; }
            // With the outcome known, the pending request, any probe record and the probe timer
            // for this root are no longer needed.
            pending.Remove(intent.Request.Counter); asked.Remove(intent.Root); nextProbe.Remove(intent.Root);
            return true;
        }

        private static void ProbeOwner(TheftIntent intent)
        {
            // Rate-limited per root: with a 5-second interval, a probe at 100 s blocks further
            // probes until 105 s.
            if (Probe == null || !TheftRecovery.Eligible(intent.Request, intent.WireVersion == 2)) return;
            double now = Time.realtimeSinceStartupAsDouble; double next;
            if (nextProbe.TryGetValue(intent.Root, out next) && now < next) return;
            nextProbe[intent.Root] = now + ProbeInterval;
            long probedOwner = Probe(intent.Request);
            // An owner of 0 means nobody was asked, so no answer from any sender is accepted for
            // this root.
            if (probedOwner != 0) asked[intent.Root] = probedOwner;
        }

        private static void Release(TheftIntent intent)
        {
            // Only version 2 intents are acknowledged; acknowledgement failures are logged but do
            // not undo the settlement.
            if (intent.WireVersion != 2) return;
            try { if (Settled != null) Settled(intent.Request); }
            catch (Exception exception) { Warn("Wildblood theft acknowledgement skipped: " + exception.GetType().Name); }
        }

        /// <summary>
        /// Builds the inventory image the settlement commits to; returns false to retry later, and
        /// throws when the original item cannot be trusted.
        /// </summary>
        private static bool PrepareSettlement(TheftIntent intent)
        {
            Inventory native = player.GetInventory();
            // Any disposition other than EquippedSelection settles with an unchanged inventory, so
            // chosen stays equal to before.
            byte[] before = NativeTheftInventory.Bytes(native), chosen = before;
            if (ledger.Outcome(intent).Disposition == TheftDisposition.EquippedSelection)
            {
                // The original item is rebuilt from the journal's before image at the requested
                // cell and must hash to the request's fingerprint.
                ItemDrop.ItemData original = NativeTheftInventory.Read(intent.Record.Before).GetItemAt(intent.Request.X, intent.Request.Y);
                if (original == null) throw new InvalidDataException("Original theft item missing.");
                ZPackage package = new ZPackage(); original.Save(package);
                if (TheftMetadata.Hash(package.GetArray()) != intent.Request.Fingerprint) throw new InvalidDataException("Original theft item changed.");
                int mainRows;
                HashSet<Vector2i> protectedCells;
                if (!WildbloodInventory.TryProtected(player, native, out protectedCells) || !PackPanelGrid.TryMainRows(player, out mainRows)) return false;
                Inventory copy = NativeTheftInventory.Read(before);
                // A free cell is inside the grid, in the main rows, not protected, and empty in
                // the copy.
                Func<Vector2i, bool> free = cell => cell.x >= 0 && cell.x < copy.GetWidth() && cell.y >= 0 && cell.y < copy.GetHeight() &&
                    cell.y < mainRows && !protectedCells.Contains(cell) && copy.GetItemAt(cell.x, cell.y) == null;
                Vector2i target = new Vector2i(intent.Request.X, intent.Request.Y);
                // The original cell is preferred; otherwise the first free cell in row-major order
                // is used, e.g. with (0,0) taken and (1,0) free, (1,0).
                if (!free(target))
                {
                    target = new Vector2i(-1, -1);
                    for (int y = 0; y < copy.GetHeight() && target.x < 0; y++) for (int x = 0; x < copy.GetWidth(); x++) { Vector2i cell = new Vector2i(x, y); if (free(cell)) { target = cell; break; } }
                }
                int stackBefore = original.m_stack;
                // The item must land exactly at the target with its stack unchanged, or no refund
                // image is made.
                if (target.x < 0 || !copy.AddItem(original, target) || copy.GetItemAt(target.x, target.y) != original || original.m_stack != stackBefore)
                { Warn("Wildblood theft refund awaits an unprotected native cell; no world copy created."); return false; }
                HashSet<Vector2i> after;
                int mainAfter;
                // Protected cells and main rows are read again, so the refund is refused if they
                // changed while the copy was built.
                if (!WildbloodInventory.TryProtected(player, native, out after) || after.Contains(target) || !PackPanelGrid.TryMainRows(player, out mainAfter) || target.y >= mainAfter) return false;
                chosen = NativeTheftInventory.Bytes(copy);
            }
            // The live inventory must still match the snapshot taken at the start, with ownership
            // current and no foreign hold.
            if (!OwnerCurrent || TheftInventoryGuards.ForeignHeld(native, true) || !StructuralComparisons.StructuralEqualityComparer.Equals(before, NativeTheftInventory.Bytes(native))) return false;
            ledger.PrepareSettlement(intent, before, chosen);
            return true;
        }

        /// <summary>
        /// Logs at most one warning per 10 seconds of real time; warnings inside that window are
        /// dropped, not queued.
        /// </summary>
        internal static void Warn(string message)
        {
            if (Time.realtimeSinceStartupAsDouble < nextWarning) return;
            nextWarning = Time.realtimeSinceStartupAsDouble + 10;
            Plugin.NativeLogger?.LogWarning(message);
        }

        internal static void ProfileLoading(Player target)
        {
            // Applies only to the cached player or the local player.
            if (target != player && target != Player.m_localPlayer) return;
            foreach (NativeTheftInventory store in stores.Values) store.InvalidateReceipts();
            // Drops caches but keeps the ledger open; waiting keeps the inventory held, and
            // nextTick 0 lets the next Tick run at once.
            stores.Clear(); verified.Clear(); pending.Clear(); asked.Clear(); nextProbe.Clear();
            waiting = true; nextTick = 0;
        }

        /// <summary>
        /// Returns false and keeps the ledger and hold while a hold is active for this actor;
        /// otherwise it resets everything.
        /// </summary>
        internal static bool Stop()
        {
            pending.Clear();
            if (HasLocalHold) { Plugin.NativeLogger?.LogWarning("Wildblood theft RecoveryRequired: native inventory guard retained until this actor leaves."); return false; }
            Reset(); return true;
        }

        /// <summary>
        /// Disposes the ledger and clears every cache, flag and identity, so the next Open starts
        /// fresh.
        /// </summary>
        internal static void Reset()
        {
            if (ledger != null) ledger.Dispose();
            ledger = null; stores.Clear(); pending.Clear(); verified.Clear(); asked.Clear(); nextProbe.Clear();
            player = null; world = actor = 0; held = opening = fault = waiting = false; nextTick = 0;
        }

        /// <summary>
        /// One in-flight request: its intent, the connection it was sent on, its reply deadline and
        /// the encoded ask bytes.
        /// </summary>
        private sealed class Pending
        {
            internal TheftIntent Intent;
            internal ZRoutedRpc Bus;
            internal ZNet Network;
            internal long Generation;
            /// <summary>
            /// Real-time seconds after which Tick stops waiting for a reply and probes the owner.
            /// </summary>
            internal double Deadline;
            internal string Session = "";
            internal byte[] Ask = Array.Empty<byte>();
        }
    }
}
