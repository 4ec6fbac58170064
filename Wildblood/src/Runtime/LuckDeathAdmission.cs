/*
 * Holds back the death of a creature killed by a credited player until that player's owner peer
 * grants a luck-counter decision, then carries the result back and settles it. The creature's
 * owner starts each step. ReadyForDeath builds a request tied to the epoch and revision the
 * recipient published on its player ZDO. It writes the request id into a fence on the creature's
 * ZDO and returns false until a Grant arrives through Receive. BeginDeath then opens a
 * thread-static DeathScope that records every counter delta, and Finish sends them as a Result. On
 * the recipient, Receive authenticates the request, replays the result against a write-ahead
 * ledger, commits the counters and answers Applied. An Acknowledge then closes the flight and
 * clears the fence. Tick resends unsettled messages every half second and drives crash recovery
 * for the local player. All of this shares the static flight, owner and diagnostic tables.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.AdoptedCm;
using ZalraRia.Wildblood.AdoptedLuck;
using ZalraRia.Wildblood.Adopted.Rules;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Luck;
using ZalraRia.Wildblood.Integration;
using ZalraRia.Wildblood.Runtime;
using ZalraRia.Wildblood.Transfers;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Threading;
using UnityEngine;

namespace ZalraRia.Wildblood.Runtime;

internal static class LuckDeathAdmission
{
    /// <summary>
    /// Player ZDO keys carry the recipient's published protocol, epoch, revision and pending held
    /// request id. The creature's ZDO carries the fence. Capacity bounds in-flight requests,
    /// authenticated facts per owner, recorded deltas per death, and is passed to each ledger.
    /// </summary>
    internal const string Rpc = "wildblood.luck.decision"; internal const string ProtocolKey = "wildblood.luck.decision.protocol"; internal const string EpochKey = "wildblood.luck.decision.epoch"; internal const string RevisionKey = "wildblood.luck.decision.revision"; internal const string PendingKey = "wildblood.luck.decision.pending"; internal const string SourceFenceKey = "wildblood.luck.decision.source"; private const int Capacity = 128;
    /// <summary>
    /// Innermost open DeathScope on this thread. The DeathScope constructor pushes onto it and
    /// Restore pops it, so nested deaths unwind in order.
    /// </summary>
    [ThreadStatic] private static DeathScope? current;
    /// <summary>
    /// processEpoch is a fresh GUID per process, so epochs from an earlier run never equal new
    /// ones. stopped and faulted switch Active off, and faulted is only ever set. sources keys
    /// flights by the dying creature's ZDOID, requests by request id, and owners holds one ledger
    /// per (world, player). completed keeps recent acknowledgements for Snapshot. The recovery*
    /// fields are diagnostics sampled by Recover and ReconcileTerminal and read back by
    /// RecoveryStatus.
    /// </summary>
    internal const string CapabilityId = "cyribex.wildblood.luck.decisions"; private static readonly string processEpoch = System.Guid.NewGuid().ToString("N"); private static bool stopped, faulted; private static readonly Dictionary<global::ZDOID, Flight> sources = new(); private static readonly Dictionary<string, Flight> requests = new(StringComparer.Ordinal); private static readonly Dictionary<(long, long), Owner> owners = new(); private static readonly Queue<string> completed = new(); private static long recoveryWorld, recoveryPlayer, recoveryGeneration, recoveryRevision; private static int recoveredCount, terminalCount, chainApplyCount; private static string recoveryEpoch = "", recoveryId = "", recoveryGrantEpoch = "", recoveryState = "None", recoveryReason = "NotObserved", recoveryGrantDigest = "", recoveryResultDigest = "", recoveryGrantState = "", recoveryResultState = "", recoveryReceiptDigest = "", recoveryChainDigest = "", recoveryHeadImage = ""; private static float recoverySampledAt;
    /// <summary>
    /// Empty while no authoritative session exists, otherwise the epoch this process uses as owner
    /// for the current session generation.
    /// </summary>
    internal static string CurrentOwnerEpoch => Session(out _, out long generation) ? Epoch(generation) : "";
    /// <summary>
    /// Builds a one-shot diagnostic object from the last recovery sample. Held, Admitted and
    /// Pending are read live. Matches is true only when the session world, generation, local
    /// player, profile and epoch all still equal what was sampled.
    /// </summary>
    internal static object RecoveryStatus() => new
    {
        World = recoveryWorld.ToString(CultureInfo.InvariantCulture), Player = recoveryPlayer.ToString(CultureInfo.InvariantCulture),
        OwnerEpoch = recoveryEpoch, Id = recoveryId, GrantEpoch = recoveryGrantEpoch,
        State = recoveryState, Reason = recoveryReason, Revision = recoveryRevision, Recovered = recoveredCount, SampledAt = recoverySampledAt,
        GrantDigest = recoveryGrantDigest, ResultDigest = recoveryResultDigest, GrantState = recoveryGrantState,
        ResultState = recoveryResultState, RecoveryReceiptDigest = recoveryReceiptDigest, ChainDigest = recoveryChainDigest,
        ChainHeadImage = recoveryHeadImage, Terminal = terminalCount, ChainApplied = chainApplyCount,
        Held = owners.TryGetValue((recoveryWorld, recoveryPlayer), out var o) && o.Held,
        Admitted = owners.TryGetValue((recoveryWorld, recoveryPlayer), out var a) && a.AdmissionReady,
        Pending = Player.m_localPlayer?.m_nview?.GetZDO()?.GetString(PendingKey, "") ?? "",
        Matches = Session(out long world, out long generation) && world == recoveryWorld && generation == recoveryGeneration &&
            Player.m_localPlayer is { } player && player.GetPlayerID() == recoveryPlayer && player.m_nview is { } view &&
            view.IsValid() && view.IsOwner() && Game.instance is { } game && game.GetPlayerProfile()?.GetPlayerID() == recoveryPlayer && recoveryEpoch == Epoch(generation)
    };
    /// <summary>
    /// Each registration hands out a new lease. The capability delegate reports true only while
    /// that lease is undisposed and the plugin runs, so disposing the returned value turns
    /// CapabilityReady, and with it Active, off.
    /// </summary>
    internal static IDisposable RegisterCapability(ZalraRia.Cyribex.Crucible.ProductRegistration registration)
    {
        // Each plugin start registers anew, so it lifts the stop of an earlier instance.
        stopped = false;
        var lease = new CapabilityLease();
        // Resolution in CapabilityReady asks for exactly this id and version 1.0; changing either
        // here without changing it there makes Active false everywhere.
        registration.AddCapability<Func<bool>>(CapabilityId, new Version(1, 0), () => lease.Open && Plugin.Running);
        return lease;
    }
    /// <summary>
    /// False if the registry cannot resolve the capability or returns null, so a missing
    /// registration halts new decisions.
    /// </summary>
    private static bool CapabilityReady => ZalraRia.Cyribex.Crucible.Plugin.Services.Capabilities.TryResolve<Func<bool>>(CapabilityId, new Version(1, 0), out Func<bool>? value) && value != null && value();
    private sealed class CapabilityLease : IDisposable
    {
        internal bool Open = true;
        public void Dispose() => Open = false;
    }
    /// <summary>
    /// Requester-side state for one request. Phase moves through "Waiting", "Granted", "Running" or
    /// "Uncertain", "Result", "Ack" and "Acknowledged". Next is the realtime of the next resend,
    /// and Entered marks that the death already ran once.
    /// </summary>
    internal sealed class Flight
    {
        internal readonly Character Source; internal readonly LuckAttributionRuntime.Credit Credit; internal readonly LuckDecisionRequest Request; internal LuckDecisionGrant? Grant; internal LuckDecisionResult? Result; internal string Phase = "Waiting"; internal float Next; internal bool Entered;
        internal Flight(Character source, LuckAttributionRuntime.Credit credit, LuckDecisionRequest request) { Source = source; Credit = credit; Request = request; }
    }
    /// <summary>
    /// Counters for diagnostics: grants stored, deaths entered, results applied by this peer as
    /// recipient, and flights completed.
    /// </summary>
    internal static int GrantedCount { get; private set; }
    internal static int ExecutedCount { get; private set; }
    internal static int AppliedCount { get; private set; }
    internal static int AcknowledgedCount { get; private set; }
    /// <summary>
    /// True while any flight has not completed or any owner ledger still holds a decision; Stop
    /// reports false in that case.
    /// </summary>
    internal static bool HasUnsettled => requests.Values.Any(f => f.Phase != "Acknowledged") || owners.Values.Any(o => o.Held);
    /// <summary>
    /// Recently completed entries first, then live flights, each as id, source id and phase joined
    /// by colons.
    /// </summary>
    internal static string[] Snapshot() => completed.Concat(requests.Values.Select(f => f.Request.Id + ":" + f.Request.Source + ":" + f.Phase)).ToArray();

    /// <summary>
    /// Final requester-side step: releases the fence, records the entry and forgets the flight
    /// under both its request id and its source ZDOID.
    /// </summary>
    private static void Complete(Flight flight)
    {
        // Runs before the maps are cleared because OwnedSource still needs the flight's recorded
        // ids to prove the fence belongs to it.
        ClearTerminalFence(flight);
        flight.Phase = "Acknowledged";
        AcknowledgedCount++;
        completed.Enqueue(flight.Request.Id + ":" + flight.Request.Source + ":Acknowledged");
        // Keeps only the 64 newest completion lines, so Snapshot stays bounded.
        while (completed.Count > 64)
            completed.Dequeue();
        requests.Remove(flight.Request.Id);
        sources.Remove(flight.Credit.Dead);
        // Kills made together asked against the revision this one moved on: they ask again at
        // once instead of at their next resend.
        foreach (var waiting in requests.Values)
            if (waiting.Phase == "Waiting")
                waiting.Next = 0;
    }
    /// <summary>
    /// Returns the creature's ZDO only while this peer still owns it and its ZDOID, string id, ZDO
    /// owner, world and requester epoch all equal what the request recorded. Otherwise it returns
    /// null, which makes every fence operation a no-op.
    /// </summary>
    private static ZDO? OwnedSource(Flight flight)
    {
        var source = flight.Source;
        var view = source != null ? source.m_nview : null;
        if (view == null || !view.IsValid() || !view.IsOwner() ||
            source!.GetZDOID() != flight.Credit.Dead || Id(view.GetZDO().m_uid) != flight.Request.Source ||
            view.GetZDO().GetOwner() != flight.Request.SourceOwner || !Session(out long world, out long generation) ||
            world != flight.Request.World || Epoch(generation) != flight.Request.RequesterEpoch)
            return null;
        return view.GetZDO();
    }
    /// <summary>
    /// Compare-and-set on the fence: writes the request id only when the current value equals
    /// expected ("" for a new request, the old id for a rebase). It reports success only if the
    /// readback shows the new id.
    /// </summary>
    private static bool WriteFence(Flight flight, string expected)
    {
        var zdo = OwnedSource(flight);
        if (zdo?.GetString(SourceFenceKey, "") != expected)
            return false;
        zdo.Set(SourceFenceKey, flight.Request.Id);
        return zdo.GetString(SourceFenceKey, "") == flight.Request.Id;
    }
    /// <summary>
    /// Clears the fence only if it still names this request, so a newer request's fence is never
    /// erased.
    /// </summary>
    private static void ClearTerminalFence(Flight flight)
    {
        var zdo = OwnedSource(flight);
        if (zdo?.GetString(SourceFenceKey, "") == flight.Request.Id)
            zdo.Set(SourceFenceKey, "");
    }
    /// <summary>
    /// generation is filled even when the result is false. world stays 0 unless the game world
    /// exists, the session has authority and its world id equals the live world UID.
    /// </summary>
    internal static bool Session(out long world, out long generation)
    {
        world = 0; generation = ZalraRia.Cyribex.Crucible.Plugin.Session.Generation;
        if (ZNet.instance == null || ZNet.m_world == null || !ZalraRia.Cyribex.Crucible.Plugin.Session.AuthorityReady)
            return false;
        world = ZNet.instance.GetWorldUID();
        return world != 0 && world == ZalraRia.Cyribex.Crucible.Plugin.Session.WorldId;
    }
    private static EpochValue? epochValue;
    /// <summary>
    /// Caches the epoch text per generation. A process GUID with generation 7 yields that GUID
    /// followed by ".7". Volatile read and write publish the whole pair at once, so a reader never
    /// sees one generation's number with another's text.
    /// </summary>
    private static string Epoch(long generation)
    {
        var current = Volatile.Read(ref epochValue);
        if (current != null && current.Generation == generation)
            return current.Text;
        var replacement = new EpochValue(generation,
            processEpoch + "." + generation.ToString(CultureInfo.InvariantCulture));
        Volatile.Write(ref epochValue, replacement);
        return replacement.Text;
    }
    private sealed class EpochValue
    {
        internal readonly long Generation;
        internal readonly string Text;
        internal EpochValue(long generation, string text) { Generation = generation; Text = text; }
    }
    /// <summary>
    /// New decisions start only when nothing has stopped or faulted, both plugins are ready, the
    /// capability resolves, luck runs in Attributed mode, the lucky-kills cheat is off and the
    /// weighted drop patch applied.
    /// </summary>
    private static bool Active => !stopped && !faulted && Plugin.Ready && ZalraRia.Cyribex.Crucible.Plugin.IsReady && CapabilityReady &&
        StorageManager.CurrentMode == LuckMode.Attributed && Plugin.Settings?.Get(WildbloodSettings.Cheats.LuckyKills) != true &&
        CharacterDropPatch.WeightedDecisionApplied;
    /// <summary>
    /// Gate for a dying creature: true lets the death run now, false holds it. Players, dead or
    /// non-zero-health creatures and creatures not owned here always pass. A kill with a live
    /// flight passes only once that flight is Granted and every recorded fact still holds.
    /// </summary>
    internal static bool ReadyForDeath(Character source)
    {
        if (source == null || source.IsPlayer() || source.IsDead() || source.GetHealth() > 0 ||
            source.m_nview is not { } view || !view.IsValid() || !view.IsOwner())
            return true;
        var sourceId = source.GetZDOID();
        string fence = view.GetZDO().GetString(SourceFenceKey, "");
        if (sources.TryGetValue(sourceId, out var known))
        {
            // Any drift in fence, session world, epoch or creature ownership holds the death
            // rather than running it against a grant made for other conditions.
            if (fence != known.Request.Id || !Session(out var world, out var generation) ||
                known.Request.World != world || known.Request.RequesterEpoch != Epoch(generation) ||
                view.GetZDO().GetOwner() != known.Request.SourceOwner)
                return false;
            // A Waiting flight keeps the death held. A Running, Uncertain or later one has already
            // entered its death once and is not let through again.
            if (!Active || known.Phase != "Granted")
                return false;
            var drop = source.GetComponent<global::CharacterDrop>();
            var catalog = NativeWeightedPity.Catalog();
            var attacker = source.m_lastHit?.GetAttacker();
            // Rechecks at the moment of death that the same attacker still resolves to the same
            // credited player, that the level and drop fingerprint are unchanged, and that the
            // recipient still publishes the epoch the grant was issued under.
            return drop != null && catalog != null && attacker != null &&
                   attacker.GetZDOID() == known.Credit.Attacker &&
                   LuckAttributionRuntime.Resolve(attacker) == known.Credit.Player &&
                   view.GetZDO().GetInt(ZDOVars.s_level, 1) == known.Request.Level &&
                   known.Credit.View is { } credited && credited.IsValid() &&
                   credited.GetZDO().GetOwner() == known.Request.RecipientOwner &&
                   credited.GetZDO().GetString(EpochKey, "") == known.Grant!.OwnerEpoch &&
                   Fingerprint(drop!, known.Request.Level, catalog!) == known.Request.Fingerprint;
        }
        // A non-empty fence without a local flight means some other request still claims this
        // creature, so its death waits.
        if (fence.Length != 0)
            return false;
        // After a fault, credited kills stay held instead of dropping loot outside the protocol,
        // while uncredited kills fall through below.
        if (faulted && LuckAttributionRuntime.Resolve(source.m_lastHit?.GetAttacker()) != null)
            return false;
        if (!Active)
            return true;
        var sourceDrop = source.GetComponent<global::CharacterDrop>();
        if (sourceDrop == null || LuckAttributionRuntime.Resolve(source.m_lastHit?.GetAttacker()) == null)
            return true;
        // Holds the death without a request when there is no session or 128 flights are already in
        // flight; a later call retries.
        if (!Session(out var liveWorld, out var liveGeneration) || requests.Count >= Capacity)
            return false;
        try
        {
            // A kill that cannot be credited (unreadable counters refuse writes) is not decided here.
            if (!LuckAttributionRuntime.TryCredit(sourceDrop!, out var credit) || credit == null)
                return true;
            // The recipient must publish protocol 1 (written by Publish) and a real player id
            // before it can be asked.
            if (credit.View.GetZDO().GetInt(ProtocolKey, 0) != 1 || credit.Player.GetPlayerID() == 0)
                return false;
            var catalog = NativeWeightedPity.Catalog();
            if (catalog == null)
                return false;
            // A creature with no drop row the weighted catalog accepts has nothing to decide and
            // dies normally.
            if (!sourceDrop!.m_drops.Any(row => row != null && row.m_prefab != null &&
                NativeWeightedPity.SafeSource(sourceDrop, row, catalog)))
                return true;
            int level = Math.Max(1, view.GetZDO().GetInt(ZDOVars.s_level, 1));
            // Levels above 9 are not decided and die normally.
            if (level > 9)
                return true;
            // The request id is derived from the recipient's published epoch and revision, so it
            // names one ledger position. If either has not been published yet the death waits.
            string previousEpoch = credit.View.GetZDO().GetString(EpochKey, "");
            long previousRevision = credit.View.GetZDO().GetLong(RevisionKey, -1L);
            if (previousEpoch.Length == 0 || previousRevision < 0)
                return false;

            var request = new LuckDecisionRequest(
                LuckDecisionRequest.CreateId(previousEpoch, previousRevision), liveWorld, Epoch(liveGeneration),
                Id(sourceId), view.GetZDO().GetOwner(), Id(credit.Attacker), credit.Player.GetPlayerID(), Id(credit.View.GetZDO().m_uid),
                credit.View.GetZDO().GetOwner(), level, Fingerprint(sourceDrop!, level, catalog),
                previousEpoch, previousRevision);
            var flight = new Flight(source, credit, request);
            // The fence must still be empty; a failed compare-and-set means another request won,
            // and nothing is recorded.
            if (!WriteFence(flight, ""))
                return false;
            sources.Add(sourceId, flight);
            requests.Add(request.Id, flight);
            Send(flight, LuckDecisionCodec.EncodeRequest(request, LuckDecisionMessageKind.Request));
            // Returns false even after sending: the death waits for Receive to move the flight to
            // Granted.
            return false;
        }
        catch (Exception error)
        {
            // Any exception turns on the fault flag for the rest of the process and holds this
            // death.
            faulted = true;
            Report(error);
            return false;
        }
    }
    /// <summary>
    /// Opens the scope for a Granted flight exactly once (Entered). It returns null for unknown,
    /// ungranted, already entered or otherwise phased flights, so the death then runs without a
    /// scope.
    /// </summary>
    internal static DeathScope? BeginDeath(Character source)
    {
        if (source == null || !sources.TryGetValue(source.GetZDOID(), out var flight) || flight.Grant == null ||
            flight.Entered || flight.Phase != "Granted")
            return null;
        // Recomputed here rather than trusted from ReadyForDeath, since ownership, session or
        // fence may change between the two calls.
        bool authenticated = Plugin.Ready && Session(out long world, out long generation) && world == flight.Request.World &&
            Epoch(generation) == flight.Request.RequesterEpoch && source.m_nview is { } view &&
            view.IsValid() && view.IsOwner() && view.GetZDO().GetOwner() == flight.Request.SourceOwner &&
            view.GetZDO().GetString(SourceFenceKey, "") == flight.Request.Id;
        flight.Entered = true;
        flight.Phase = authenticated ? "Running" : "Uncertain";
        ExecutedCount++;
        // The scope is returned even when invalid, so counters change only in its private table.
        // Finish then marks the flight Uncertain instead of sending a result.
        var scope = DeathScope.Create(flight);
        scope.Invalid = !authenticated;
        var catalog = NativeWeightedPity.Catalog();
        var drop = source.GetComponent<global::CharacterDrop>();
        // A missing catalog or drop component, or a changed fingerprint, also invalidates the
        // scope.
        if (catalog == null || drop == null ||
            Fingerprint(drop, flight.Request.Level, catalog) != flight.Request.Fingerprint)
            scope.Invalid = true;
        return scope;
    }
    /// <summary>
    /// Accepts null so callers can end a death whether or not BeginDeath opened a scope.
    /// </summary>
    internal static void EndDeath(DeathScope? scope, Exception? error)
    {
        scope?.Finish(error);
    }
    /// <summary>
    /// Gives the scope's credit only to the drop whose character is the innermost scope's source;
    /// any other drop gets false and a null credit.
    /// </summary>
    internal static bool TryCurrent(global::CharacterDrop? drop, out LuckAttributionRuntime.Credit? credit)
    {
        credit = null;
        if (current == null || drop == null || drop.m_character != current.Source)
            return false;
        credit = current.Credit;
        return true;
    }
    internal static bool MayStart => Active;
    internal static bool Faulted => faulted;
    /// <summary>
    /// Blocks new decisions; the return value tells whether everything already in flight has
    /// settled.
    /// </summary>
    internal static bool Stop()
    {
        stopped = true;
        return !HasUnsettled;
    }
    internal static bool Holds(Player player, long world) => owners.TryGetValue((world, player.GetPlayerID()), out var value) && value.Held;
    /// <summary>
    /// Runs only inside a session. It registers every player with the attribution runtime and runs
    /// throttled recovery for the locally owned player. It then resends one message per unsettled
    /// flight at most every half second.
    /// </summary>
    internal static void Tick()
    {
        if (!Session(out long world, out long generation))
            return;
        foreach (var cataloged in Player.GetAllPlayers())
            LuckAttributionRuntime.Register(cataloged);
        if (Player.m_localPlayer is { } player && player.m_nview is { } view && view.IsValid() && view.IsOwner())
        {
            try
            {
                // The return inside try also skips the resend loop below for this call.
                if (player.GetPlayerID() == 0)
                    return;
                var owner = GetOwner(world, player.GetPlayerID(), Epoch(generation));
                Recover(player, owner, generation);
            }
            catch (Exception error)
            {
                faulted = true;
                Report(error);
            }
        }
        foreach (var flight in requests.Values.ToArray())
        {
            // A source removed before its death ran (a Cloning decoy taken away with the creature
            // it stood for) rolls nothing: its grant settles with no change, and a request never
            // granted holds nothing at the owner and is dropped.
            if (flight.Source == null && !flight.Entered)
            {
                if (flight.Grant == null) { requests.Remove(flight.Request.Id); sources.Remove(flight.Credit.Dead); continue; }
                flight.Entered = true;
                // The result has no decisions, and its final image is the base image parsed and
                // written back, so replay on the recipient yields that same image.
                flight.Result = new LuckDecisionResult(flight.Grant, new List<string>(), LuckCodec.Write(LuckCodec.Parse(flight.Grant.BaseImage)));
                flight.Phase = "Result"; flight.Next = 0;
            }
            // Flights from another world or epoch are left alone; this process no longer has
            // standing to resend them.
            if (flight.Phase == "Acknowledged" || flight.Request.World != world ||
                flight.Request.RequesterEpoch != Epoch(generation) || Time.realtimeSinceStartup < flight.Next)
                continue;
            // Phase picks the message: Result resends the result, Ack resends the acknowledgement,
            // and Waiting or Uncertain asks for status. Granted and Running send nothing.
            flight.Next = Time.realtimeSinceStartup + .5f;
            if (flight.Phase == "Result" && flight.Result != null)
                Send(flight, LuckDecisionCodec.EncodeResult(flight.Result));
            else if (flight.Phase == "Ack" && flight.Grant != null)
                Send(flight, LuckDecisionCodec.EncodeGrant(flight.Grant, LuckDecisionMessageKind.Acknowledge));
            else if (flight.Phase is "Waiting" or "Uncertain")
                Send(flight, LuckDecisionCodec.EncodeRequest(flight.Request, LuckDecisionMessageKind.Status));
        }
    }

    /// <summary>
    /// True only while the player is the local one, matches the profile and owns its view, and
    /// session world, generation and epoch are unchanged. The ledger must also still match its
    /// stored counters; every recovery step rechecks this before and after writing.
    /// </summary>
    private static bool RecoveryScope(Player player, Owner owner, long generation) =>
        player != null && player == Player.m_localPlayer && player.GetPlayerID() == owner.Player &&
        Game.instance != null && Game.instance.GetPlayerProfile() != null &&
        Game.instance.GetPlayerProfile().GetPlayerID() == owner.Player &&
        player.m_nview is { } view && view.IsValid() && view.IsOwner() && view.GetZDO() != null &&
        Session(out long world, out long liveGeneration) && world == owner.World && liveGeneration == generation &&
        owner.Epoch == Epoch(generation) && owner.Ledger.MatchesStore(owner.World, owner.Player);

    /// <summary>
    /// Restores the counters of at most one retained operation from an earlier epoch to its result.
    /// It completes a pending apply in the ledger, writes a terminal receipt, and then reconciles
    /// the receipt chain. Each early return records its reason and leaves the hold in place for a
    /// later tick.
    /// </summary>
    private static void Recover(Player player, Owner owner, long generation)
    {
        // Throttled to one attempt per owner every 0.5 seconds.
        if (Time.realtimeSinceStartup < owner.NextRecovery)
            return;
        owner.NextRecovery = Time.realtimeSinceStartup + .5f;
        recoveryWorld = owner.World; recoveryPlayer = owner.Player; recoveryGeneration = generation;
        recoveryEpoch = owner.Epoch; recoverySampledAt = Time.realtimeSinceStartup;
        recoveryRevision = owner.Ledger.Revision(owner.World, owner.Player);
        recoveryReceiptDigest = recoveryChainDigest = recoveryHeadImage = "";
        // After a recovery fault the last sampled state is kept and nothing more is tried for this
        // owner.
        if (owner.RecoveryFailed) { recoveryReason = "LedgerFaultRetained"; return; }
        recoveryResultState = recoveryGrantState = recoveryResultDigest = recoveryGrantDigest = recoveryGrantEpoch = recoveryId = "";
        recoveryState = "None";
        if (!RecoveryScope(player, owner, generation)) { recoveryReason = "OwnerUnavailable"; return; }
        try
        {
            // Only operations not yet Acknowledged or RecoveredTerminal still need recovery.
            var operations = owner.Ledger.RetainedOperations()
                .Where(o => o.State is not LuckRecoveryState.Acknowledged and not LuckRecoveryState.RecoveredTerminal)
                .ToArray();
            var zdo = player.m_nview!.GetZDO();
            string pending = zdo.GetString(PendingKey, "");
            if (operations.Length == 0)
            {
                // With nothing open, existing receipts still need the counter chain reconciled
                // before admission opens.
                if (owner.Ledger.HasRecoveryReceipts)
                {
                    ReconcileTerminal(player, owner, generation);
                    return;
                }
                // Nothing is published over a foreign pending id; with no pending id and no
                // receipts the current epoch and revision are published.
                recoveryReason = pending.Length == 0 ? "NoRetainedHold" : "PublicationConflict";
                if (pending.Length == 0) Publish(player, owner, null);
                return;
            }
            // More than one open operation is not resolved automatically; all stay held.
            if (operations.Length != 1) { recoveryReason = "MultipleRetainedHolds"; return; }
            var operation = operations[0];
            var grant = operation.Grant;
            var result = operation.Result;
            recoveryId = grant.Request.Id; recoveryGrantEpoch = grant.OwnerEpoch; recoveryState = operation.State.ToString();
            recoveryGrantDigest = operation.GrantDigest; recoveryResultDigest = operation.ResultDigest ?? "";
            recoveryGrantState = operation.GrantState.ToString();
            recoveryResultState = operation.ResultState?.ToString() ?? "";
            if (pending.Length != 0 && pending != recoveryId) { recoveryReason = "PublicationConflict"; return; }
            // An operation granted under the current epoch belongs to the live protocol; only ones
            // from an earlier epoch are completed here.
            bool epochMismatch = grant.OwnerEpoch != owner.Epoch;
            if (!RecoveryScope(player, owner, generation) ||
                (zdo.GetString(PendingKey, "").Length != 0 && zdo.GetString(PendingKey, "") != recoveryId))
            { recoveryReason = "PublicationConflict"; return; }
            // Republishes so requesters see this owner's epoch and the operation as pending before
            // any counters change; the readback below requires both.
            Publish(player, owner, grant);
            if (zdo.GetString(PendingKey, "") != recoveryId ||
                zdo.GetString(EpochKey, "") != owner.Epoch)
            { recoveryReason = "PublicationReadbackFailed"; return; }
            if (!epochMismatch) { recoveryReason = "CurrentEpochProtocol"; return; }
            if (operation.State == LuckRecoveryState.UnresolvedNoResult) { recoveryReason = "UnresolvedNoResult"; return; }
            if (result == null || (operation.State != LuckRecoveryState.DurableResultPendingApply &&
                operation.State != LuckRecoveryState.AppliedAwaitingReceipt)) { recoveryReason = "UnsupportedRetainedState"; return; }
            // An AppliedAwaitingReceipt operation has already advanced the ledger one step past the result's
            // revision, so it expects result.Revision + 1. A DurableResultPendingApply one still sits at
            // result.Revision. checked makes a revision at long.MaxValue throw instead of
            // wrapping.
            long expectedRevision = operation.State == LuckRecoveryState.AppliedAwaitingReceipt ? checked(result.Revision + 1) : result.Revision;
            if (owner.Ledger.Revision(owner.World, owner.Player) != expectedRevision)
            { recoveryReason = "RevisionConflict"; return; }
            // The saved counters must equal either the grant's base image (not yet written) or the
            // result's final image (already written); anything else is a conflict.
            string stored = player.m_customData!.TryGetValue(StorageManager.GetStorageKey(owner.World), out string current) ? current : "";
            if (stored != grant.BaseImage && stored != result.FinalImage)
            { recoveryReason = "CounterImageConflict"; return; }
            if (!StorageManager.TryRecoveryImage(player, owner.World, owner.Ledger, operation,
                out string image))
            { recoveryReason = "ImageUnavailable"; return; }
            if (image != grant.BaseImage && image != result.FinalImage)
            { recoveryReason = "CounterImageConflict"; return; }
            // Skips the write when both the ledger's recovery image and the saved counters already
            // equal the final image.
            bool commitWrite = image != result.FinalImage || stored != result.FinalImage;
            if (commitWrite && !StorageManager.CommitDecision(player, owner.World, grant.BaseImage, result.FinalImage))
            { recoveryReason = "CommitReadbackFailed"; return; }
            // Verified after the write: scope, pending id, decision image and saved custom data
            // must all show the final image.
            if (!RecoveryScope(player, owner, generation) || zdo.GetString(PendingKey, "") != recoveryId ||
                !StorageManager.TryDecisionImage(player, owner.World, out string finalImage) ||
                finalImage != result.FinalImage ||
                (player.m_customData!.TryGetValue(StorageManager.GetStorageKey(owner.World), out string observed)
                    ? observed : "") != result.FinalImage)
            { recoveryReason = "CommitReadbackFailed"; return; }
            bool applyTransition = operation.State == LuckRecoveryState.DurableResultPendingApply;
            // Only a DurableResultPendingApply operation moves to applied; an
            // AppliedAwaitingReceipt one already has.
            if (applyTransition && !owner.Ledger.RecoverApplied(owner.World, owner.Player, operation, finalImage))
            { recoveryReason = "LedgerTransitionRefused"; return; }
            if (commitWrite || applyTransition) recoveredCount++;
            // Single throws unless exactly one retained operation has this id. The catch then
            // marks the owner failed.
            operation = owner.Ledger.RetainedOperations().Single(o => o.Grant.Request.Id == recoveryId);
            recoveryState = operation.State.ToString(); recoveryReason = "AppliedAwaitingReceipt";
            recoveryGrantState = operation.GrantState.ToString();
            recoveryResultState = operation.ResultState?.ToString() ?? "";
            recoveryRevision = owner.Ledger.Revision(owner.World, owner.Player);
            if (!owner.Ledger.RecoverTerminal(owner.World, owner.Player, operation, finalImage))
            { recoveryReason = "TerminalReceiptRefused"; return; }
            terminalCount++;
            // With the terminal receipt written, the chain reconciliation releases the hold and
            // clears the pending id.
            ReconcileTerminal(player, owner, generation);
        }
        catch
        {
            // Keeps the owner out of recovery for good and rethrows so Tick sets the fault flag.
            owner.RecoveryFailed = true;
            recoveryReason = "RecoveryFaultRetained";
            throw;
        }
    }

    /// <summary>
    /// Decides whether stored luck counters may be loaded for this player. Outside Attributed mode
    /// it always allows. With no recovery receipts it allows once the player is the owned local one
    /// in the live world. With receipts, loading needs admission, no pending id and saved counters
    /// equal to a valid plan's final image.
    /// </summary>
    internal static bool MayLoadCounter(Player player, long world)
    {
        if (StorageManager.CurrentMode != LuckMode.Attributed)
            return true;
        if (!Session(out long liveWorld, out long generation) || liveWorld != world ||
            player != Player.m_localPlayer || player.GetPlayerID() == 0 || player.m_nview == null ||
            !player.m_nview.IsValid() || !player.m_nview.IsOwner() ||
            Game.instance == null || Game.instance.GetPlayerProfile()?.GetPlayerID() != player.GetPlayerID())
            return false;
        try
        {
            var owner = GetOwner(world, player.GetPlayerID(), Epoch(generation));
            if (!owner.Ledger.HasRecoveryReceipts)
                return true;
            if (!RecoveryScope(player, owner, generation) || !owner.AdmissionReady ||
                player.m_customData == null || player.m_nview.GetZDO().GetString(PendingKey, "").Length != 0)
                return false;
            string stored = player.m_customData.TryGetValue(StorageManager.GetStorageKey(world), out string? value) ? value : "";
            return owner.Ledger.TryCounterPlan(world, owner.Player, stored, out LuckCounterPlan? plan) && plan != null &&
                stored == plan.FinalImage && owner.Ledger.ValidateCounterPlan(plan, stored);
        }
        catch (Exception error)
        {
            faulted = true;
            // A fault here refuses the load and turns on the fault flag.
            Report(error);
            return false;
        }
    }

    /// <summary>
    /// Brings saved counters to the end of the ledger's receipt chain, clears the pending id, and
    /// republishes epoch and revision. AdmissionReady turns true only after every readback matches.
    /// Clearing it first keeps Held true through any failure.
    /// </summary>
    private static bool ReconcileTerminal(Player player, Owner owner, long generation)
    {
        try
        {
        owner.AdmissionReady = false;
        if (owner.RecoveryFailed || !RecoveryScope(player, owner, generation) || player.m_customData == null)
        { recoveryReason = "OwnerUnavailable"; return false; }
        string storage = StorageManager.GetStorageKey(owner.World);
        string observed = player.m_customData.TryGetValue(storage, out string? value) ? value : "";
        // The ledger builds a plan from the observed counters; no plan means the saved counters
        // are not on its chain.
        if (!owner.Ledger.TryCounterPlan(owner.World, owner.Player, observed, out LuckCounterPlan? plan) || plan == null)
        { recoveryReason = "CounterChainConflict"; return false; }
        var zdo = player.m_nview!.GetZDO();
        string pending = zdo.GetString(PendingKey, "");
        // A pending id other than the plan's recovery operation belongs to someone else and is
        // left untouched.
        if (pending.Length != 0 && pending != plan.RecoveryOperationId)
        { recoveryReason = "PublicationConflict"; return false; }
        if (!StorageManager.TryRecoveryChainImage(player, owner.World, owner.Ledger, plan, out string image))
        { recoveryReason = "ImageUnavailable"; return false; }
        // Both the rebuilt chain image and the saved counters must validate against the plan
        // before anything is written.
        if (!owner.Ledger.ValidateCounterPlan(plan, image) ||
            !owner.Ledger.ValidateCounterPlan(plan, observed))
        { recoveryReason = "CounterChainConflict"; return false; }
        bool commitWrite = image != plan.FinalImage || observed != plan.FinalImage;
        if (commitWrite && !StorageManager.CommitDecision(player, owner.World, image, plan.FinalImage))
        { recoveryReason = "CommitReadbackFailed"; return false; }
        // The pending id is compared with the value read before the write, so a change by another
        // writer during the commit fails the step.
        if (!RecoveryScope(player, owner, generation) || zdo.GetString(PendingKey, "") != pending ||
            !StorageManager.TryDecisionImage(player, owner.World, out string finalImage) ||
            finalImage != plan.FinalImage ||
            (player.m_customData.TryGetValue(StorageManager.GetStorageKey(owner.World), out string? check)
                ? check : "") != plan.FinalImage ||
            !owner.Ledger.ValidateCounterPlan(plan, finalImage))
        { recoveryReason = "CommitReadbackFailed"; return false; }
        if (commitWrite) chainApplyCount++;
        // Cleared only after the counters are verified, so a failure earlier leaves the operation
        // visibly pending.
        if (pending.Length != 0) zdo.Set(PendingKey, "");
        if (zdo.GetString(PendingKey, "").Length != 0)
        { recoveryReason = "PublicationReadbackFailed"; return false; }
        Publish(player, owner, null);
        // Revision must match the plan both in the ledger and as published, or admission stays
        // closed.
        if (!RecoveryScope(player, owner, generation) || player.m_nview.GetZDO() != zdo ||
            zdo.GetString(PendingKey, "").Length != 0 || zdo.GetString(EpochKey, "") != owner.Epoch ||
            owner.Ledger.Revision(owner.World, owner.Player) != plan.Revision || zdo.GetLong(RevisionKey, -1L) != plan.Revision)
        { recoveryReason = "PublicationReadbackFailed"; return false; }
        // Releases the owner's hold: Held now depends only on the ledger.
        owner.AdmissionReady = true;
        recoveryWorld = owner.World; recoveryPlayer = owner.Player; recoveryGeneration = generation; recoveryEpoch = owner.Epoch;
        recoveryId = plan.RecoveryOperationId; recoveryReceiptDigest = plan.RecoveryReceiptDigest;
        recoveryChainDigest = plan.ProofDigest; recoveryHeadImage = plan.FinalImage;
        recoveryRevision = plan.Revision; recoveryState = recoveryReason = "RecoveredTerminal";
        recoverySampledAt = Time.realtimeSinceStartup;
        return true;
        }
        catch
        {
            owner.AdmissionReady = false;
            owner.RecoveryFailed = true;
            recoveryReason = "RecoveryFaultRetained";
            throw;
        }
    }
    /// <summary>
    /// Drops the message when the credited player's view is gone or now owned by a different peer
    /// than the one the request targets; Tick's resend tries again later.
    /// </summary>
    private static void Send(Flight flight, byte[] bytes)
    {
        if (flight.Credit.View == null || !flight.Credit.View.IsValid() ||
            flight.Credit.View.GetZDO().GetOwner() != flight.Request.RecipientOwner)
            return;
        LuckAttributionRuntime.SendDecision(flight.Credit.Player, flight.Request.RecipientOwner, bytes);
    }
    /// <summary>
    /// Serves both roles over the credited player's view. Stale, Grant, Applied and Acknowledged go
    /// to the requester and are checked against its flights. Result, Acknowledge, Request and
    /// Status go to the view's owner and are checked against its ledger. Exceptions are logged and
    /// the message is dropped.
    /// </summary>
    internal static void Receive(Player player, ZNetView view, long sender, byte[] bytes)
    {
        if (!Session(out var world, out var generation) || player == null || view == null || !view.IsValid() ||
            player.m_nview != view || !NativeRpcOwnership.OwnsView(view, NativeRpcOwner.LuckPlayer))
            return;
        try
        {
            var kind = LuckDecisionCodec.PeekKind(bytes);
            if (kind == LuckDecisionMessageKind.Stale)
            {
                var probe = LuckDecisionCodec.DecodeRequest(bytes);
                // A Stale notice counts only if it comes from the recipient owner, which still
                // owns the view. It must be for this epoch and encode byte-for-byte to the known
                // request.
                if (!requests.TryGetValue(probe.Id, out var known) || sender != known.Request.RecipientOwner ||
                    view.GetZDO().GetOwner() != sender || known.Request.RequesterEpoch != Epoch(generation) ||
                    !LuckDecisionCodec.EncodeRequest(known.Request, LuckDecisionMessageKind.Request)
                        .SequenceEqual(LuckDecisionCodec.EncodeRequest(probe, LuckDecisionMessageKind.Request)))
                    return;
                string currentEpoch = view.GetZDO().GetString(EpochKey, "");
                long currentRevision = view.GetZDO().GetLong(RevisionKey, -1L);
                // A result already applied and awaiting acknowledgement counts as settled once the
                // recipient's published revision has moved past the grant's in the same epoch.
                if (known.Phase == "Ack" && known.Result != null && known.Grant != null && known.Entered &&
                        currentEpoch == known.Grant.OwnerEpoch && currentRevision > known.Grant.Revision)
                { Complete(known); return; }
                // Only a Waiting flight that was never granted or entered is rebased.
                if (known.Grant != null || known.Entered || known.Phase != "Waiting")
                    return;
                // Nothing is rebased until the recipient publishes, or while the published pair
                // equals the one the request used; the same id would come back.
                if (currentEpoch.Length == 0 || currentRevision < 0 ||
                    (currentEpoch == probe.ExpectedOwnerEpoch && currentRevision == probe.ExpectedRevision))
                    return;
                // Same facts, new id derived from the published pair. Revision 4 becoming 5 yields
                // the id for (epoch, 5).
                var replacement = new LuckDecisionRequest(LuckDecisionRequest.CreateId(currentEpoch, currentRevision),
                    probe.World, probe.RequesterEpoch, probe.Source, probe.SourceOwner,
                    probe.Attacker, probe.Player, probe.Recipient, probe.RecipientOwner,
                    probe.Level, probe.Fingerprint, currentEpoch, currentRevision);
                var retry = new Flight(known.Source, known.Credit, replacement);
                // The fence moves from the old id to the new one; if it no longer holds the old id
                // the rebase is abandoned and the old flight stays.
                if (!WriteFence(retry, known.Request.Id))
                    return;
                requests.Remove(probe.Id);
                requests.Add(replacement.Id, retry);
                sources[known.Source.GetZDOID()] = retry;
                Send(retry, LuckDecisionCodec.EncodeRequest(replacement, LuckDecisionMessageKind.Request));
                return;
            }
            if (kind is LuckDecisionMessageKind.Grant or LuckDecisionMessageKind.Applied or LuckDecisionMessageKind.Acknowledged)
            {
                var grant = LuckDecisionCodec.DecodeGrant(bytes);
                // Grant, Applied and Acknowledged must come from the recipient owner for a known
                // request. The request inside must encode identically to ours.
                if (!requests.TryGetValue(grant.Request.Id, out var flight) || sender != flight.Request.RecipientOwner ||
                    grant.Request.World != world || grant.Request.RequesterEpoch != Epoch(generation) ||
                    !LuckDecisionCodec.EncodeRequest(grant.Request, LuckDecisionMessageKind.Request)
                        .SequenceEqual(LuckDecisionCodec.EncodeRequest(flight.Request, LuckDecisionMessageKind.Request)) ||
                    view.GetZDO().GetOwner() != sender)
                    return;
                // The first grant stored is final; a later one with different bytes is ignored.
                if (flight.Grant != null && !LuckDecisionCodec.EncodeGrant(flight.Grant, LuckDecisionMessageKind.Grant)
                        .SequenceEqual(LuckDecisionCodec.EncodeGrant(grant, LuckDecisionMessageKind.Grant)))
                    return;
                if (flight.Grant == null)
                {
                    flight.Grant = grant;
                    GrantedCount++;
                }
                if (kind == LuckDecisionMessageKind.Acknowledged)
                {
                    // Completes only once this side has sent its acknowledgement; earlier
                    // Acknowledged messages are ignored.
                    if (flight.Phase == "Ack")
                        Complete(flight);
                    return;
                }
                if (kind == LuckDecisionMessageKind.Applied)
                {
                    // Applied before a result exists here is ignored.
                    if (flight.Result == null)
                        return;
                    flight.Phase = "Ack"; flight.Next = 0;
                    Send(flight, LuckDecisionCodec.EncodeGrant(grant, LuckDecisionMessageKind.Acknowledge));
                    return;
                }
                // A Grant only advances a Waiting flight, so repeated grants do not rewind later
                // phases.
                if (flight.Phase == "Waiting")
                    flight.Phase = "Granted";
                return;
            }
            // The remaining kinds are handled only by the peer that owns the local player's view.
            if (player != Player.m_localPlayer || !view.IsOwner())
                return;
            LuckDecisionResult? incoming = null;
            LuckDecisionGrant? ack = null;
            LuckDecisionRequest request;
            if (kind == LuckDecisionMessageKind.Result)
            {
                incoming = LuckDecisionCodec.DecodeResult(bytes); request = incoming.Request;
            }
            else if (kind == LuckDecisionMessageKind.Acknowledge)
            {
                ack = LuckDecisionCodec.DecodeGrant(bytes); request = ack.Request;
            }
            else if (kind == LuckDecisionMessageKind.Request || kind == LuckDecisionMessageKind.Status)
            {
                request = LuckDecisionCodec.DecodeRequest(bytes);
            }
            else return;
            // The request must name this world, this player, this ZDO and its current owner. It
            // must come from the creature's recorded owner, and that owner may not be 0.
            if (request.World != world || request.Player != player.GetPlayerID() ||
                request.Recipient != Id(view.GetZDO().m_uid) || request.RecipientOwner != view.GetZDO().GetOwner() ||
                sender != request.SourceOwner || sender == 0)
                return;
            // On a server, a remote sender must be a ready peer.
            if (ZNet.instance.IsServer() && sender != ZNet.GetUID() && ZNet.instance.GetPeer(sender)?.IsReady() != true)
                return;
            var owner = GetOwner(world, player.GetPlayerID(), Epoch(generation));
            // A new request must not be granted on top of an unreconciled receipt chain, so
            // reconciliation runs first and a failure drops it.
            if (incoming == null && ack == null && !owner.Facts.ContainsKey(request.Id) &&
                owner.Ledger.HasRecoveryReceipts && !ReconcileTerminal(player, owner, generation))
                return;
            // A published pending id while the ledger holds nothing means the published state is
            // out of step; nothing is answered.
            if (view.GetZDO().GetString(PendingKey, "").Length != 0 && !owner.Held)
                return;
            // A request built against a stale epoch or revision is not granted. The ledger decides
            // whether the requester should rebase (Stale) or whether the decision is already
            // settled (Acknowledged).
            if (!owner.Facts.ContainsKey(request.Id) &&
                (request.ExpectedOwnerEpoch != owner.Ledger.OwnerEpoch ||
                 request.ExpectedRevision != owner.Ledger.Revision(world, player.GetPlayerID())))
            {
                // Empty image: a stale request is only classified, never granted.
                var stale = owner.Ledger.Ask(request, "");
                if (stale.State == LuckDecisionState.Stale)
                    LuckAttributionRuntime.SendDecision(player, sender, LuckDecisionCodec.EncodeRequest(request, LuckDecisionMessageKind.Stale));
                else if (stale.State == LuckDecisionState.Acknowledged && stale.Grant != null)
                    LuckAttributionRuntime.SendDecision(player, sender, LuckDecisionCodec.EncodeGrant(stale.Grant, LuckDecisionMessageKind.Acknowledged));
                return;
            }
            if (!owner.Facts.TryGetValue(request.Id, out var facts))
            {
                // First contact for an id: needs Active, room under the 128-fact cap and a
                // successful check of the creature as seen locally.
                if (!Active || owner.Facts.Count >= Capacity || !Authenticate(player, request, out facts))
                    return;
                owner.Facts.Add(request.Id, facts);
            }
            // Later messages for the id must carry the exact request first authenticated.
            if (!LuckDecisionCodec.EncodeRequest(facts.Request, LuckDecisionMessageKind.Request)
                    .SequenceEqual(LuckDecisionCodec.EncodeRequest(request, LuckDecisionMessageKind.Request)))
                return;
            // Only a result needs the current counter image; a request or acknowledgement proceeds
            // even if it cannot be read.
            if (!StorageManager.TryDecisionImage(player, world, out string image) && incoming != null)
                return;
            LuckDecisionReply reply;
            if (incoming != null)
            {
                var offered = owner.Ledger.Ask(request, image);
                // The deltas are replayed from the grant's base image and must reproduce the
                // result's final image exactly.
                if (offered.Grant == null || !Replay(facts, offered.Grant, incoming, out string final))
                    return;
                reply = owner.Ledger.Submit(incoming, final);
                if (reply.State == LuckDecisionState.Granted)
                {
                    // The counters are written before the ledger marks Applied. A crash between
                    // the two leaves a DurableResultPendingApply entry that Recover completes.
                    if (!StorageManager.CommitDecision(player, world, offered.Grant.BaseImage, final))
                        return;
                    reply = owner.Ledger.MarkApplied(incoming);
                    if (reply.State == LuckDecisionState.Applied)
                        AppliedCount++;
                }
            }
            else if (ack != null)
            {
                reply = owner.Ledger.Acknowledge(ack);
            }
            else
            {
                // A request not yet granted is re-authenticated, so the creature must still be
                // dying and fenced to this id.
                if (!facts.Granted && !Authenticate(player, request, out _))
                    return;
                reply = owner.Ledger.Ask(request, image);
            }
            // Marks facts granted, which keeps them when a later reply is Stale.
            if (reply.Grant != null)
                facts.Granted = true;
            if (reply.State == LuckDecisionState.Acknowledged && !owner.Terminals.Contains(request.Id))
            {
                // Up to 64 acknowledged ids are kept; once that is exceeded, the oldest id's facts
                // are forgotten.
                owner.Terminals.Enqueue(request.Id);
                while (owner.Terminals.Count > 64)
                    owner.Facts.Remove(owner.Terminals.Dequeue());
            }
            // Published after every reply so requesters see the new epoch, revision and pending
            // id.
            Publish(player, owner, reply.Grant);
            if (reply.State == LuckDecisionState.Stale)
            {
                // Unauthorized facts are dropped only if they are still the same instance this
                // message used.
                if (!facts.Granted && owner.Facts.TryGetValue(request.Id, out var current) && ReferenceEquals(facts, current))
                    owner.Facts.Remove(request.Id);
                LuckAttributionRuntime.SendDecision(player, sender,
                    LuckDecisionCodec.EncodeRequest(request, LuckDecisionMessageKind.Stale));
                return;
            }
            // Only Prepared, Applied and Acknowledged replies with a grant are answered. Prepared
            // is sent as Grant.
            if (reply.Grant == null || reply.State is not (LuckDecisionState.Prepared or LuckDecisionState.Applied or LuckDecisionState.Acknowledged))
                return;
            var response = reply.State == LuckDecisionState.Acknowledged ? LuckDecisionMessageKind.Acknowledged :
                reply.State == LuckDecisionState.Applied ? LuckDecisionMessageKind.Applied : LuckDecisionMessageKind.Grant;
            LuckAttributionRuntime.SendDecision(player, sender, LuckDecisionCodec.EncodeGrant(reply.Grant, response));
        }
        catch (Exception error)
        { Report(error); }
    }
    /// <summary>
    /// Returns the owner for (world, player), creating its ledger on first use. An owner from
    /// another epoch has its ledger disposed and is replaced. A constructor failure sets the fault
    /// flag and rethrows.
    /// </summary>
    private static Owner GetOwner(long world, long player, string epoch)
    {
        var key = (world, player);
        if (owners.TryGetValue(key, out var existing) && existing.Epoch != epoch)
        {
            existing.Ledger.Dispose();
            owners.Remove(key);
        }
        if (!owners.TryGetValue(key, out var owner))
        {
            try
            {
                owner = new Owner(world, player, epoch);
                owners.Add(key, owner);
            }
            catch { faulted = true; throw; }
        }
        return owner;
    }
    /// <summary>
    /// Writes this owner's epoch and revision to the player ZDO. With a held grant, it claims the
    /// pending key if it is free or already names that grant. When not held, it clears the key only
    /// once the ledger retains that grant as Acknowledged or RecoveredTerminal. Protocol 1 is
    /// written last.
    /// </summary>
    private static void Publish(Player player, Owner owner, LuckDecisionGrant? grant)
    {
        var zdo = player.m_nview?.GetZDO();
        if (zdo == null || !player.m_nview.IsOwner())
            return;
        zdo.Set(EpochKey, owner.Ledger.OwnerEpoch);
        zdo.Set(RevisionKey, owner.Ledger.Revision(owner.World, owner.Player));
        string pending = zdo.GetString(PendingKey, "");
        if (!owner.Held)
        {
            if (grant != null && pending == grant.Request.Id && owner.Ledger.RetainedOperations()
                .Any(o => o.Grant.Request.Id == pending && o.State is LuckRecoveryState.Acknowledged or LuckRecoveryState.RecoveredTerminal))
                zdo.Set(PendingKey, "");
        }
        else if (grant != null && (pending.Length == 0 || pending == grant.Request.Id))
            zdo.Set(PendingKey, grant.Request.Id);
        zdo.Set(ProtocolKey, 1);
    }
    /// <summary>
    /// Recipient-side proof of the kill from its own view of the world. The creature's ZDO and
    /// instance must exist, and it must be a non-player, not yet dead, at zero health or below. Its
    /// owner, fence, level and fingerprint must match the request, its position must be finite, and
    /// the attacker must resolve to this player.
    /// </summary>
    private static bool Authenticate(Player player, LuckDecisionRequest request, out Facts? facts)
    {
        facts = null;
        if (!TryId(request.Source, out var sourceId) || !TryId(request.Attacker, out var attackerId))
            return false;
        var sourceZdo = ZDOMan.instance?.GetZDO(sourceId);
        var sourceObject = ZNetScene.instance?.FindInstance(sourceId);
        var source = sourceObject?.GetComponent<global::Character>();
        var attacker = ZNetScene.instance?.FindInstance(attackerId)?.GetComponent<global::Character>();
        var drop = source?.GetComponent<global::CharacterDrop>();
        var catalog = NativeWeightedPity.Catalog();
        if (sourceZdo == null || source == null || drop == null || catalog == null ||
            source.IsPlayer() || source.IsDead() || sourceZdo.GetOwner() != request.SourceOwner ||
            sourceZdo.GetString(SourceFenceKey, "") != request.Id ||
            sourceZdo.GetInt(ZDOVars.s_level, 1) != request.Level || source.GetHealth() > 0 ||
            !Finite(source.transform.position) || LuckAttributionRuntime.Resolve(attacker) != player ||
            Fingerprint(drop, request.Level, catalog) != request.Fingerprint)
            return false;
        facts = new Facts(request, drop, sourceZdo, catalog);
        return true;
    }
    /// <summary>
    /// Drop rows captured at authentication. Every delta in a result is judged against these rows
    /// rather than against whatever the creature holds later.
    /// </summary>
    private sealed class Facts
    {
        internal readonly LuckDecisionRequest Request;
        internal readonly Row[] Rows;
        internal readonly IReadOnlyList<PitySource> Catalog;
        internal bool Granted;
        internal Facts(LuckDecisionRequest request, global::CharacterDrop drop, ZDO source, IReadOnlyList<PitySource> catalog)
        {
            Request = request; Catalog = catalog;
            Rows = drop.m_drops.Where(row => row != null && row.m_prefab != null).Select(row => new Row(drop, row, catalog)).ToArray();
        }
        internal bool Valid(LuckDelta delta)
        {
            // Written as negated comparisons so a NaN chance is refused; valid chances lie in (0,
            // 0.30].
            if (!(delta.Chance > 0) || !(delta.Chance <= .30f) || delta.NewCounter < -1 || delta.Consumed < 0)
                return false;
            if (delta.Weighted)
            {
                // Weighted: the first safe row with the same prefab and chance that yields a
                // weight decides. A reset (NewCounter -1) must consume exactly that weight;
                // otherwise nothing is consumed and the counter stays within MaximumReset.
                foreach (var row in Rows)
                {
                    if (row.Prefab != delta.Prefab || row.Chance != delta.Chance || !row.Safe ||
                        !WeightedPity.TryWeight(Request.Level, row.Scaled, out int maximum))
                        continue;
                    return delta.NewCounter == -1 ? delta.Consumed == maximum :
                        delta.Consumed == 0 && delta.NewCounter <= NativeLuckCounters.MaximumReset(delta.Chance);
                }
                return false;
            }
            int same = 0;
            List<float> totals = new();
            foreach (var row in Rows)
            {
                if (row.Prefab != delta.Prefab) continue;
                // A level-scaled row multiplies its chance by 2^(level-1), at least 1. Chance 0.05
                // at level 3 gives 0.2. Both the raw and scaled chance count toward totals.
                float scaled = row.Scaled ? row.Chance * Mathf.Max(1, (int)Mathf.Pow(2, Request.Level - 1)) : row.Chance;
                totals.Add(row.Chance); totals.Add(scaled);
                if (NativeLuckCounters.Bucket(0, row.Chance) == NativeLuckCounters.Bucket(0, delta.Chance) ||
                    NativeLuckCounters.Bucket(0, scaled) == NativeLuckCounters.Bucket(0, delta.Chance))
                    same++;
            }
            double maximumReset = 0;
            if (same == 0 || !NativeLuckCounters.TryMaximumReset(delta.Chance, totals, out maximumReset))
                return false;
            // A reset may consume between 1 and the number of matching rows; otherwise nothing is
            // consumed and the counter stays within the computed maximum.
            return delta.NewCounter == -1 ? delta.Consumed > 0 && delta.Consumed <= same :
                delta.Consumed == 0 && delta.NewCounter <= maximumReset;
        }
    }
    /// <summary>
    /// Snapshot of one drop row; Safe records whether the weighted catalog accepts it.
    /// </summary>
    private readonly struct Row
    {
        internal readonly string Prefab; internal readonly float Chance; internal readonly bool Scaled, Safe;
        internal Row(global::CharacterDrop source, global::CharacterDrop.Drop row, IReadOnlyList<PitySource> catalog)
        { Prefab = row.m_prefab!.name; Chance = row.m_chance; Scaled = row.m_levelMultiplier; Safe = NativeWeightedPity.SafeSource(source, row, catalog); }
    }
    /// <summary>
    /// Context of one running death. Its table is a private copy parsed from the grant's base
    /// image, and the credit is pointed at it so drops read and change that copy. Record keeps a
    /// transcript of the changes for the result.
    /// </summary>
    internal sealed class DeathScope
    {
        private readonly Flight flight; private readonly DeathScope? previous;
        internal readonly LuckTable Table; internal readonly LuckAttributionRuntime.Credit Credit;
        internal readonly List<string> Decisions = new();
        internal LuckDecisionGrant Grant => flight.Grant!;
        internal Character Source => flight.Source;
        internal bool Invalid;
        private DeathScope(Flight value)
        {
            // Pushes onto the thread-static stack; previous is restored by Restore.
            flight = value; previous = current; current = this;
            Table = LuckCodec.Parse(value.Grant!.BaseImage);
            Credit = value.Credit; Credit.Table = Table; Credit.Decision = this;
        }
        internal void Record(LuckDelta delta)
        {
            // Past 128 deltas the scope is invalidated and the death throws, so the result is
            // never sent.
            if (Decisions.Count >= Capacity)
            { Invalid = true; throw new InvalidOperationException("Luck decision transcript capacity reached; operation retained."); }
            Decisions.Add(delta.ToWire());
        }
        internal static DeathScope Create(Flight flight) => new(flight);
        /// <summary>
        /// Pops only if this scope is on top, so out-of-order restores leave the stack as it is.
        /// </summary>
        internal void Restore()
        {
            Credit.Decision = null;
            if (current == this)
                current = previous;
        }
        internal void Finish(Exception? error)
        {
            Restore();
            // An invalid scope or a plugin no longer ready leaves the flight Uncertain; Tick then
            // asks for status instead of sending a result.
            if (Invalid || !Plugin.Ready)
            { flight.Phase = "Uncertain"; return; }
            try
            {
                flight.Result = new LuckDecisionResult(Grant, Decisions, LuckCodec.Write(Table));
                // Encoded once before the phase changes, so a result that cannot be encoded leaves
                // the flight Uncertain rather than Result.
                LuckDecisionCodec.EncodeResult(flight.Result);
                flight.Phase = "Result"; flight.Next = 0;
                Send(flight, LuckDecisionCodec.EncodeResult(flight.Result));
            }
            catch (Exception transferError)
            { flight.Phase = "Uncertain"; Report(transferError); }
        }
    }
    /// <summary>
    /// Recipient-side state for one player in one world under one epoch. Its ledger lives at
    /// Wildblood.luck-owner/&lt;world&gt;/&lt;player&gt;.wal under the BepInEx root. Held also
    /// stays true while receipts exist and admission is closed.
    /// </summary>
    private sealed class Owner
    {
        internal readonly long World, Player;
        internal readonly string Epoch;
        internal readonly LuckDecisionLedger Ledger;
        internal readonly Dictionary<string, Facts> Facts = new(StringComparer.Ordinal);
        internal readonly Queue<string> Terminals = new();
        internal float NextRecovery;
        internal bool RecoveryFailed;
        internal bool AdmissionReady;
        internal bool Held => Ledger.Held(World, Player) || (Ledger.HasRecoveryReceipts && !AdmissionReady);
        internal Owner(long world, long player, string epoch)
        {
            World = world; Player = player; Epoch = epoch;
            string root = Path.Combine(BepInEx.Paths.BepInExRootPath, "Wildblood.luck-owner", world.ToString(CultureInfo.InvariantCulture));
            Ledger = new LuckDecisionLedger(Path.Combine(root, player.ToString(CultureInfo.InvariantCulture) + ".wal"), epoch, world, player, Capacity);
        }
    }
    /// <summary>
    /// SHA-256 of everything that shapes this creature's drops. That covers level, patch and module
    /// flags, elite controller state, rule state, tame credit range and the player-events key, plus
    /// every drop row and the sorted catalog. Both peers compute it, and any difference refuses the
    /// decision. The output is 64 uppercase hex characters.
    /// </summary>
    private static string Fingerprint(global::CharacterDrop drop, int level, IReadOnlyList<PitySource> catalog)
    {
        var rows = drop.m_drops.Where(row => row != null && row.m_prefab != null).Select(row =>
            string.Join("|", row.m_prefab.name, row.m_chance.ToString("R", CultureInfo.InvariantCulture), row.m_amountMin, row.m_amountMax,
                row.m_levelMultiplier, row.m_onePerPlayer, row.m_dontScale, row.m_levelMultiplierNotAmount));
        var source = catalog.Select(row => string.Join("|", row.Prefab, row.Chance.ToString("R", CultureInfo.InvariantCulture), row.Minimum, row.Maximum, row.LevelMultiplier))
            .OrderBy(row => row, StringComparer.Ordinal);
        var character = drop.m_character != null ? drop.m_character : drop.GetComponent<global::Character>();
        var controller = character != null ? character.GetComponent<EliteController>() : null;
        var zdo = character?.m_nview?.GetZDO();
        // Without a ZDO the star count falls back to level minus one, never below 0.
        int candidateStars = zdo != null ? TraitStore.Load(zdo).Stars : Math.Max(0, level - 1);
        string text = $"{level}:{NativePseudoChancePatch.Applied}:{CharacterDropPatch.WeightedDecisionApplied}:{WildbloodModules.Active(WildbloodModule.Loot)}:" +
            $"{controller != null}:{controller?.Ready}:{controller?.KeepsNativeLevel}:{controller?.LootOnly}:{controller?.HordeOnly}:" +
            $"{RuleState.Active.KeepsLevel(candidateStars, character != null && character.IsBoss())}:{RuleState.Active.Loot.Mode}:" +
            $"{Plugin.Settings?.Get(WildbloodSettings.Luck.TameCreditRange).ToString("R", CultureInfo.InvariantCulture)}:" +
            $"{ZoneSystem.instance.GetGlobalKey(GlobalKeys.PlayerEvents)}:{string.Join(";", rows)}:{string.Join(";", source)}";
        using var digest = SHA256.Create();
        return BitConverter.ToString(digest.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
    }
    /// <summary>
    /// Recomputes the result on the recipient: every delta must parse, pass Facts.Valid and apply
    /// cleanly to the grant's base table. Epoch, revision and base hash must match the grant.
    /// </summary>
    private static bool Replay(Facts facts, LuckDecisionGrant grant, LuckDecisionResult result, out string final)
    {
        final = "";
        if (result.OwnerEpoch != grant.OwnerEpoch || result.Revision != grant.Revision || result.BaseHash != grant.BaseHash)
            return false;
        var table = LuckCodec.Parse(grant.BaseImage);
        LuckDelta delta = default;
        (float, int) entry = default;
        foreach (var text in result.Decisions)
        {
            if (!LuckDelta.TryParse(text, out delta) || !facts.Valid(delta))
                return false;
            if (delta.Weighted)
            {
                // A weighted reset needs a stored maximum greater than the consumed amount.
                if (delta.NewCounter == -1 &&
                    (!WeightedPity.TryMerge(table, facts.Catalog, delta.Prefab, delta.Chance, out int? storedMaximum) ||
                        storedMaximum == null || storedMaximum.Value <= delta.Consumed))
                    return false;
                if (!NativeWeightedPity.Apply(table, facts.Catalog, delta))
                    return false;
            }
            else
            {
                // A plain reset needs an existing entry whose counter exceeds the consumed amount.
                if (delta.NewCounter == -1 && (!table.TryGet(delta.Prefab, delta.Chance, out entry) || entry.Item2 <= delta.Consumed))
                    return false;
                table.Apply(delta);
            }
        }
        final = LuckCodec.Write(table);
        return final == result.FinalImage;
    }
    /// <summary>
    /// Formats a ZDOID as "user:id"; UserID 5 with ID 12 gives "5:12".
    /// </summary>
    private static string Id(ZDOID id) => id.UserID.ToString(CultureInfo.InvariantCulture) + ":" + id.ID.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Accepts only the exact text Id would produce: "05:12" parses but formats back as "5:12" and
    /// is refused. The none id is refused too.
    /// </summary>
    private static bool TryId(string text, out ZDOID id)
    {
        id = ZDOID.None;
        var parts = text.Split(':');
        if (parts.Length != 2 || !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long user) ||
            !uint.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out uint value))
            return false;
        id = new ZDOID(user, value);
        return !id.IsNone() && Id(id) == text;
    }
    /// <summary>
    /// True only if no coordinate is NaN or infinite.
    /// </summary>
    private static bool Finite(Vector3 position)
        => !float.IsNaN(position.x) && !float.IsInfinity(position.x) &&
           !float.IsNaN(position.y) && !float.IsInfinity(position.y) &&
           !float.IsNaN(position.z) && !float.IsInfinity(position.z);
    /// <summary>
    /// Logs only the exception type name.
    /// </summary>
    private static void Report(Exception error) => Plugin.NativeLogger?.LogWarning("Luck decision retained/refused: " + error.GetType().Name);
}
