/*
 * Keeps a per-world, per-boss kill progression in reserved global keys and advances it only after
 * the server holds a matching terminal proof from the boss's owner. Owning peers call Prepare and
 * Complete, and Send either passes each fact straight to Admit on a server or starts a request
 * that PollRequests later settles; OnRequest is the server's entry for those requests.
 * ReadyForDeath holds a client-owned boss's native death until its terminal proof is acknowledged,
 * and FinishDeath then replays CheckDeath. Tick must run regularly to poll requests, resend proofs
 * and completions once a second and expire stale state. The Harmony guards block every other write
 * or removal of the reserved keys.
 */
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Wildblood.Adopted.Aspects;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Bosses;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Integration;
using ZalraRia.Wildblood.Runtime;
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Utils;
using Crucible = ZalraRia.Cyribex.Crucible;
using Plugin = ZalraRia.Wildblood.Runtime.Plugin;

namespace ZalraRia.Wildblood.Adopted.Runtime
{
    internal static class BossProgress
    {
        /// <summary>
        /// Both the registration and InvokeAsync use this name, so client and server must agree on
        /// it.
        /// </summary>
        private const string Operation = "meadworks.wildblood.boss_progress";
        /// <summary>
        /// ZDO string field holding the per-spawn token that ties proofs and completions to one
        /// boss instance.
        /// </summary>
        private const string TokenKey = "wildblood.boss_encounter";
        /// <summary>
        /// The lowercased boss prefab name is appended, e.g. Eikthyr gives
        /// wildblood_boss_progress_eikthyr; MayWrite treats any key starting with this, ignoring
        /// case, as reserved.
        /// </summary>
        private const string Prefix = "wildblood_boss_progress_";
        private static IDisposable operation;
        /// <summary>
        /// Limits the capacity error to one log until PollRequests sees free capacity again.
        /// </summary>
        private static bool capacityReported;
        /// <summary>
        /// Unscaled time before which Tick skips its once-a-second work.
        /// </summary>
        private static float next;
        /// <summary>
        /// Nonzero only while Admit writes progression, which lets the guards pass a reserved key.
        /// </summary>
        private static int writing;
        /// <summary>
        /// Maps boss prefab name to its native defeat key; a creature counts only when its
        /// m_defeatSetGlobalKey equals the mapped value, and only mapped names are accepted from
        /// requests.
        /// </summary>
        private static readonly Dictionary<string, string> keys = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Eikthyr"] = "defeated_eikthyr",
            ["gd_king"] = "defeated_gdking",
            ["Bonemass"] = "defeated_bonemass",
            ["Dragon"] = "defeated_dragon",
            ["GoblinKing"] = "defeated_goblinking",
            ["SeekerQueen"] = "defeated_queen",
            ["Fader"] = "defeated_fader",
            ["FrozenKing_p3"] = "defeated_frozenking_p3",
        };
        /// <summary>
        /// Server-side proofs by source ZDO, capped at 512 and pruned by Tick once Until passes; a
        /// completion is accepted only against a retained terminal proof here.
        /// </summary>
        private static readonly Dictionary<ZDOID, Death> proofs = new Dictionary<ZDOID, Death>();
        /// <summary>
        /// Client-side deaths held by ReadyForDeath while their terminal proof awaits
        /// acknowledgement, capped at 128.
        /// </summary>
        private static readonly Dictionary<ZDOID, (Death Death, Character Creature)> retiring = new Dictionary<ZDOID, (Death Death, Character Creature)>();
        /// <summary>
        /// Ids whose death FinishDeath is replaying, so ReadyForDeath lets that CheckDeath through.
        /// </summary>
        private static readonly HashSet<ZDOID> admittedDeaths = new HashSet<ZDOID>();
        /// <summary>
        /// Completions keyed by token, capped at 128, resent until the progression shows the token
        /// or the fact's Until passes.
        /// </summary>
        private static readonly Dictionary<string, Death> pending = new Dictionary<string, Death>(StringComparer.Ordinal);
        private static readonly BossProgressFlightGate flightGate = new BossProgressFlightGate();
        /// <summary>
        /// Requests in transit; each holds a lease from flightGate that is returned through Finish.
        /// </summary>
        private static readonly List<Flight> flights = new List<Flight>();
        /// <summary>
        /// Bosses already logged as having undecodable progression, so the error appears once per
        /// boss until Reset.
        /// </summary>
        private static readonly HashSet<string> invalid = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// True only when native rules and the authority session are ready and the loaded world's
        /// UID equals the session world; most entry points do nothing or return defaults otherwise.
        /// </summary>
        private static bool Current => Plugin.NativeRulesReady && Crucible.Plugin.Session.AuthorityReady && Crucible.Plugin.Session.WorldId != 0 && ZNet.instance != null && ZNet.m_world != null && ZNet.instance.GetWorldUID() == Crucible.Plugin.Session.WorldId;
        /// <summary>
        /// Requires a mapped prefab, a boss whose defeat key matches the map, and no phantom copy,
        /// echo or decoy trait; with terminal set, a tethered boss is also refused while
        /// TetherPair.Standing reports its pair standing.
        /// </summary>
        internal static bool Eligible(Character creature, CreatureTraits traits, bool terminal = false) => keys.TryGetValue(Utils.GetPrefabName(creature.gameObject), out string key) && creature.IsBoss() && creature.m_defeatSetGlobalKey == key && !traits.PhantomCopy && !traits.Echo && !traits.Decoy && (!terminal || !traits.HasAspect(Aspect.Tethered) || !TetherPair.Standing(AspectStore.GetTether(creature.m_nview.GetZDO())));
        internal static string Token(ZDO zdo)
        {
            // A parseable stored token is returned unchanged.
            string value = zdo.GetString(TokenKey, "");
            if (InstanceToken.TryParse(value, out _)) return value;
            // A non-empty but unparseable value is never overwritten and yields empty, as does a
            // missing token on a non-owner; only the owner mints and stores a new one.
            if (value.Length != 0 || !zdo.IsOwner()) return "";
            InstanceToken token = InstanceToken.New();
            value = token.Value;
            zdo.Set(TokenKey, value);
            return value;
        }
        internal static void Inherit(ZDO parent, ZDO copy)
        {
            // Reading the parent may mint its token if this peer owns it; the copy receives only a
            // non-empty token, and only when this peer owns the copy.
            string token = Token(parent);
            if (token.Length > 0 && copy.IsOwner()) copy.Set(TokenKey, token);
        }
        private static BossProgression Read(string boss)
        {
            // A missing key decodes from an empty string.
            ZoneSystem.instance.GetGlobalKey(Prefix + boss.ToLowerInvariant(), out string value);
            // A FormatException yields null, which callers treat as unknown: Count gives 0,
            // StarBoost 1 and Admit refuses to write, so the stored value is left in place.
            try { return BossProgression.Decode(value ?? ""); }
            catch (FormatException) { if (invalid.Add(boss)) Plugin.NativeLogger?.LogError("Invalid retained boss progression; preserved without resetting: " + boss); return null; }
        }
        /// <summary>
        /// Count and StarBoost fall back to 0 kills and a boost of 1 when the world is not current,
        /// the boss is unmapped or ZoneSystem is absent.
        /// </summary>
        internal static int Count(string boss) => !Current || !keys.ContainsKey(boss) || !ZoneSystem.instance ? 0 : Read(boss)?.Count ?? 0;
        internal static float StarBoost(string boss) => !Current || !keys.ContainsKey(boss) || !ZoneSystem.instance ? 1 : Read(boss)?.StarBoost(Adopted.Rules.RuleState.Active.Boss.HarderEachKill) ?? 1;
        internal static Death Prepare(Character creature, EliteController controller, ZDO zdo, bool terminal = false)
        {
            // Only the owner of an eligible boss with a usable token produces a fact.
            if (!Current || !WildbloodModules.Active(WildbloodModule.Bosses) || !zdo.IsOwner() || !Eligible(creature, controller.Traits, terminal)) return null;
            string token = Token(zdo);
            if (token.Length == 0) return null;
            // The fact lives 30 unscaled seconds; Terminal needs both the request and health at or
            // below zero, e.g. terminal=true at health 5 gives a non-terminal proof.
            Death fact = new Death
            {
                Source = zdo.m_uid,
                Owner = zdo.GetOwner(),
                World = Crucible.Plugin.Session.WorldId,
                Boss = Utils.GetPrefabName(creature.gameObject),
                Token = token,
                Until = Time.unscaledTime + 30,
                Terminal = terminal && creature.GetHealth() <= 0,
            };
            Send(fact, false);
            return fact;
        }
        internal static void Complete(Death fact)
        {
            if (fact == null || !Current || fact.World != Crucible.Plugin.Session.WorldId) return;
            // A new token is refused once 128 are pending; a token already queued is replaced and
            // resent.
            if (!pending.ContainsKey(fact.Token) && pending.Count >= 128) { Plugin.NativeLogger?.LogError("Boss progression settlement queue full; defeat not guessed."); return; }
            pending[fact.Token] = fact; Send(fact, true);
            // Schedules Tick's retry one second later.
            fact.Next = Time.unscaledTime + 1;
            BossProgression progress = Read(fact.Boss);
            // On a server Send has already run Admit synchronously, so the token is often recorded
            // and the entry dropped at once; a full progression also ends retries.
            if (progress != null && (progress.Count == BossProgression.Maximum || progress.Contains(fact.Token))) pending.Remove(fact.Token);
        }
        internal static void Initialize(ProductRegistration registration)
        {
            // Registration is one-shot; Shutdown clears operation so it can be registered again.
            if (operation != null) throw new InvalidOperationException("Boss progression operation already registered.");
            operation = Crucible.Plugin.Services.Operations.Register(registration, new OperationDescriptor(Operation, new Version(1, 0)),
                new Codec(),
                (ctx, message) => OnRequest(ctx, message),
                null);
        }
        private static OperationExecution<bool> OnRequest(AuthorityContext context, BossProgressMessage message)
        {
            // Refused unless this is the server, the caller is remote, and its generation, world
            // and session id all match the live session.
            if (!Current || operation == null || !ZNet.instance.IsServer() || context.IsLocal
                || context.Session.Generation != Crucible.Plugin.Session.Generation
                || context.Session.WorldId != Crucible.Plugin.Session.WorldId
                || context.Session.SessionId != Crucible.Plugin.Session.SessionId)
                return OperationExecution<bool>.Rejected("BossAuthorityUnavailable");
            if (!BossProgressMessage.TryAuthenticatedOwner(context.SenderId, out long sender))
                return OperationExecution<bool>.Rejected("BossOwnerUnavailable");
            // The owner comes from the authenticated sender, not the message, and Until restarts
            // on the server's clock.
            Death fact = new Death { Source = new ZDOID(message.SourceUser, message.SourceId), Owner = sender, World = message.World, Boss = message.Boss, Token = message.Token, Terminal = message.Terminal, Until = Time.unscaledTime + 30f };
            // MarkDecisionMade is handed to Admit, which invokes it only just before writing
            // progression.
            return Admit(sender, fact, message.Complete, context.MarkDecisionMade) ? OperationExecution<bool>.Success(true) : OperationExecution<bool>.Rejected("BossFactRefused");
        }
        private static void Send(Death fact, bool complete)
        {
            if (!Current || operation == null) return;
            // On the server the fact is admitted in place; the result is ignored and nothing is
            // tracked.
            if (ZNet.instance.IsServer()) { Receive(fact.Owner, fact, complete); return; }
            BossProgressMessage message = new BossProgressMessage(complete, fact.Terminal, fact.World, fact.Source.UserID, fact.Source.ID, fact.Boss, fact.Token);
            // Only the Full result is logged, and only once until capacity frees.
            BossProgressFlightStart start = flightGate.Start(message, out long lease);
            if (start != BossProgressFlightStart.Started) { if (start == BossProgressFlightStart.Full && !capacityReported) { capacityReported = true; Plugin.NativeLogger?.LogError("Boss progression request capacity reached; defeat not guessed."); } return; }
            CancellationTokenSource cancellation = new CancellationTokenSource();
            try
            {
                flights.Add(new Flight
                {
                    Message = message,
                    Lease = lease,
                    Generation = Crucible.Plugin.Session.Generation,
                    Cancellation = cancellation,
                    Task = Crucible.Plugin.RequestClient.InvokeAsync<BossProgressMessage, bool>(Operation, message, cancellation.Token)
                });
            }
            catch
            {
                // If starting the call throws, the lease and token source are released before
                // rethrowing so the gate keeps no stale slot.
                flightGate.Finish(message, lease);
                cancellation.Dispose();
                throw;
            }
        }
        private static void PollRequests()
        {
            // Iterates a copy because finished flights are removed inside the loop.
            foreach (Flight flight in flights.ToArray())
            {
                if (!flight.Task.IsCompleted) continue;
                flights.Remove(flight);
                // The lease is returned for every completed task before its outcome is inspected.
                flightGate.Finish(flight.Message, flight.Lease);
                flight.Cancellation.Dispose();
                if (flight.Task.IsFaulted)
                {
                    // Reading Exception marks the task's fault as observed.
                    GC.KeepAlive(flight.Task.Exception);
                    Plugin.NativeLogger?.LogError("Boss progression transport task failed; defeat not guessed.");
                    continue;
                }
                // Results from an earlier session generation are dropped without logging.
                if (flight.Generation != Crucible.Plugin.Session.Generation) continue;
                if (flight.Task.IsCanceled) { Plugin.NativeLogger?.LogError("Boss progression transport canceled; defeat not guessed."); continue; }
                OperationResult<bool> result = flight.Task.Result;
                // A successful true reply to a terminal proof releases the held death for that
                // source.
                if (result.State == OperationState.Succeeded && result.Reply && flight.Message.Terminal)
                    FinishDeath(new ZDOID(flight.Message.SourceUser, flight.Message.SourceId));
                // Failed completions are logged except the server's BossFactRefused; failed proofs
                // are not logged.
                if ((result.State != OperationState.Succeeded || !result.Reply) && flight.Message.Complete && result.Code != "BossFactRefused")
                    Plugin.NativeLogger?.LogError("Boss progression request not admitted: " + result.Code + "; defeat not guessed.");
            }
            if (flightGate.Count < BossProgressFlightGate.Capacity) capacityReported = false;
        }
        internal static bool ReadyForDeath(Character creature)
        {
            // Returning true lets the native death proceed; servers, players and anything but an
            // owned, ready, eligible boss pass at once, so only an owning client delays a boss
            // death.
            if (!Current || ZNet.instance.IsServer() || !creature || creature.IsPlayer()) return true;
            ZNetView view = creature.m_nview; EliteController controller = creature.GetComponent<EliteController>();
            if (!view || !view.IsValid() || !view.IsOwner() || controller == null || !controller.Ready || !Eligible(creature, controller.Traits, true) || !WildbloodModules.Active(WildbloodModule.Bosses)) return true;
            ZDOID id = view.GetZDO().m_uid;
            // A death replayed by FinishDeath passes; one already waiting stays held.
            if (admittedDeaths.Contains(id)) return true;
            if (retiring.ContainsKey(id)) return false;
            // With 128 deaths held, this death proceeds and records no progression.
            if (retiring.Count >= 128) { Plugin.NativeLogger?.LogError("Boss death proof capacity reached; native death continued without guessed progression."); return true; }
            Death fact = Prepare(creature, controller, view.GetZDO(), true);
            // No fact or a non-terminal one (health still above zero) means the death is not held.
            if (fact == null || !fact.Terminal) return true;
            // Held until PollRequests sees the proof acknowledged or Tick sees it expire; both end
            // in FinishDeath.
            retiring[id] = (fact, creature);
            return false;
        }
        private static void FinishDeath(ZDOID id)
        {
            if (!retiring.TryGetValue(id, out (Death Death, Character Creature) item)) return;
            // Removing first makes a repeated call a no-op.
            retiring.Remove(id);
            if (item.Creature && item.Creature.m_nview && item.Creature.m_nview.IsValid() && item.Creature.m_nview.IsOwner())
            {
                admittedDeaths.Add(id);
                // CheckDeath is invoked by reflection while the id is in admittedDeaths so
                // ReadyForDeath passes it; finally removes the id even if the call throws.
                try { AccessTools.Method(typeof(Character), "CheckDeath").Invoke(item.Creature, null); } finally { admittedDeaths.Remove(id); }
            }
        }
        /// <summary>
        /// Server-local path; Admit's result is discarded.
        /// </summary>
        private static void Receive(long sender, Death fact, bool complete) => Admit(sender, fact, complete);
        private static bool Admit(long sender, Death fact, bool complete, Action decision = null)
        {
            // Facts for unmapped bosses, malformed tokens or another world are refused outright.
            if (!keys.ContainsKey(fact.Boss) || !InstanceToken.IsValid(fact.Token) || fact.World != Crucible.Plugin.Session.WorldId) return false;
            if (!WildbloodModules.Active(WildbloodModule.Bosses))
            {
                // With the bosses module inactive, only a completion backed by a retained terminal
                // proof goes further.
                if (!complete || !proofs.TryGetValue(fact.Source, out Death inactive) || !inactive.Terminal) return false;
            }
            // While the source ZDO exists, its owner, token, prefab name, defeat key and traits
            // are checked; once it is gone only the retained proof is checked.
            if (ZDOMan.instance?.GetZDO(fact.Source) != null)
            {
                if (!NativeBossMessages.Source(fact.Source, sender, out ZDO zdo) || zdo.GetString(TokenKey, "") != fact.Token || ZNetScene.instance.GetPrefab(zdo.GetPrefab()).name != fact.Boss || ZNetScene.instance.GetPrefab(zdo.GetPrefab()).GetComponent<Character>().m_defeatSetGlobalKey != keys[fact.Boss]) return false;
                CreatureTraits traits = TraitStore.Load(zdo);
                // The tether check applies only to completions and terminal proofs.
                if (traits.PhantomCopy || traits.Echo || traits.Decoy || ((complete || fact.Terminal) && traits.HasAspect(Aspect.Tethered) && TetherPair.Standing(AspectStore.GetTether(zdo)))) return false;
                if (!complete)
                {
                    // New sources are refused once 512 proofs are held; refreshing an existing
                    // source is allowed.
                    if (proofs.Count >= 512 && !proofs.ContainsKey(fact.Source)) return false;
                    // A refresh matching owner, token, boss and world keeps an earlier terminal
                    // flag, so a later non-terminal proof for the same spawn cannot clear it.
                    if (proofs.TryGetValue(fact.Source, out Death existing) && existing.Owner == sender && existing.Token == fact.Token && existing.Boss == fact.Boss && existing.World == fact.World && existing.Terminal) fact.Terminal = true;
                    proofs[fact.Source] = fact;
                    return true;
                }
                // A terminal completion records itself as the proof, so one message can carry
                // both.
                if (fact.Terminal)
                {
                    if (proofs.Count >= 512 && !proofs.ContainsKey(fact.Source)) return false;
                    proofs[fact.Source] = fact;
                }
            }
            // A proof-only message reaching here had no live source ZDO and is refused.
            if (!complete) return false;
            // The completion needs an unexpired retained terminal proof from the same owner with
            // the same token and boss.
            if (!proofs.TryGetValue(fact.Source, out Death retained) || !retained.Terminal || retained.Owner != sender || retained.Token != fact.Token || retained.Boss != fact.Boss || retained.Until < Time.unscaledTime) return false;
            BossProgression progress = Read(fact.Boss);
            if (progress == null) return false;
            // An already recorded token or a full progression counts as success without writing.
            if (progress.Count == BossProgression.Maximum || progress.Contains(fact.Token)) return true;
            if (!progress.Complete(fact.Token)) return false;
            decision?.Invoke();
            writing++;
            // The guard passes this reserved write because writing is raised; the argument is the
            // key, a space, then the encoded progression.
            try { ZoneSystem.instance.RPC_SetGlobalKey(0, Prefix + fact.Boss.ToLowerInvariant() + " " + progress.Encode()); }
            finally { writing--; }
            return true;
        }
        internal static void Tick()
        {
            // Polling runs on every call, even outside a current world; the rest runs at most once
            // a second.
            PollRequests();
            if (!Current || Time.unscaledTime < next) return;
            next = Time.unscaledTime + 1;
            foreach (KeyValuePair<ZDOID, (Death Death, Character Creature)> item in retiring.ToArray())
            {
                // An expired hold releases the death without progression; otherwise the terminal
                // proof is resent each second.
                if (item.Value.Death.Until < Time.unscaledTime) { Plugin.NativeLogger?.LogError("Boss terminal proof acknowledgement expired; source cleanup continued without guessed progression."); FinishDeath(item.Key); }
                else Send(item.Value.Death, false);
            }
            foreach (ZDOID id in proofs.Where(p => p.Value.Until < Time.unscaledTime).Select(p => p.Key).ToArray()) proofs.Remove(id);
            // Each owned, ready, eligible living boss gets a fresh non-terminal proof every
            // second, keeping its server proof from expiring.
            if (WildbloodModules.Active(WildbloodModule.Bosses))
                foreach (Character creature in Character.GetAllCharacters())
                {
                    if (!creature || creature.IsPlayer() || creature.IsDead()) continue;
                    EliteController controller = creature.GetComponent<EliteController>();
                    ZNetView view = creature.m_nview;
                    if (controller != null && controller.Ready && view != null && view.IsValid() && view.IsOwner() && Eligible(creature, controller.Traits)) Prepare(creature, controller, view.GetZDO());
                }
            foreach (KeyValuePair<string, Death> item in pending.ToArray())
            {
                Death fact = item.Value;
                BossProgression progress = Read(fact.Boss);
                // Recorded or saturated entries stop; expired ones are logged and dropped; the
                // rest are resent every second.
                if (progress != null && (progress.Count == BossProgression.Maximum || progress.Contains(fact.Token))) { pending.Remove(item.Key); continue; }
                if (fact.Until < Time.unscaledTime) { pending.Remove(item.Key); Plugin.NativeLogger?.LogError("Boss progression unresolved after retained owner proof expired; defeat not guessed: " + fact.Boss); continue; }
                if (fact.Next <= Time.unscaledTime) { Send(fact, true); fact.Next = Time.unscaledTime + 1f; }
            }
        }
        internal static void Reset()
        {
            // Calls in flight are canceled and disposed; leases are not returned one by one
            // because the gate itself is reset.
            foreach (Flight flight in flights)
            {
                flight.Cancellation.Cancel();
                flight.Cancellation.Dispose();
                if (flight.Task.IsFaulted)
                    GC.KeepAlive(flight.Task.Exception);
            }
            retiring.Clear(); admittedDeaths.Clear(); flights.Clear(); flightGate.Reset(); capacityReported = false;
            proofs.Clear(); pending.Clear(); invalid.Clear(); next = 0;
        }
        internal static void Shutdown()
        {
            // Reset runs even if disposing the registration throws.
            try { operation?.Dispose(); }
            finally { operation = null; Reset(); }
        }
        /// <summary>
        /// Keys without the prefix are always allowed; reserved keys only during Admit's write.
        /// </summary>
        internal static bool MayWrite(string text) => !Reserved(text) || writing > 0;
        /// <summary>
        /// Leading whitespace is trimmed and case ignored; null counts as empty.
        /// </summary>
        private static bool Reserved(string text) => (text ?? "").TrimStart().StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Shared by proofs, completions, held deaths and pending retries; Until is an
        /// unscaled-time deadline and Next the next retry for a pending completion.
        /// </summary>
        internal sealed class Death
        {
            internal ZDOID Source;
            internal long Owner;
            internal long World;
            internal string Boss = "";
            internal string Token = "";
            internal float Until;
            internal float Next;
            internal bool Terminal;
        }
        /// <summary>
        /// One request in transit with its lease, the session generation at start and its
        /// cancellation source.
        /// </summary>
        private sealed class Flight
        {
            internal BossProgressMessage Message;
            internal long Lease;
            internal long Generation;
            internal CancellationTokenSource Cancellation;
            internal Task<OperationResult<bool>> Task;
        }
        private sealed class Codec : IOperationCodec<BossProgressMessage, bool>
        {
            public byte[] EncodeRequest(BossProgressMessage request) => request.Encode();
            public BossProgressMessage DecodeRequest(byte[] bytes) => BossProgressMessage.Decode(bytes);
            public byte[] EncodeReply(bool value) => new[] { value ? (byte)1 : (byte)0 };
            /// <summary>
            /// A reply must be exactly one byte of 0 or 1; anything else throws FormatException.
            /// </summary>
            public bool DecodeReply(byte[] bytes) { if (bytes == null || bytes.Length != 1 || bytes[0] > 1) throw new FormatException("Invalid boss progress acknowledgement."); return bytes[0] == 1; }
        }
    }
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.RPC_SetGlobalKey))]
    internal static class BossProgressSetGuard
    {
        /// <summary>
        /// Harmony skips the original RPC when this returns false; __1 is its second argument, the
        /// key text.
        /// </summary>
        private static bool Prefix(string __1) => BossProgress.MayWrite(__1);
    }
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.RPC_RemoveGlobalKey))]
    internal static class BossProgressRemoveGuard
    {
        private static bool Prefix(string __1) => BossProgress.MayWrite(__1);
    }
    internal static class LoadedWeaponAvailability
    {
        /// <summary>
        /// True only when the plugin is ready and enabled, the product is active and
        /// LoadedWeaponOwnership, given the loaded plugin GUIDs, reports that Wildblood acts.
        /// </summary>
        internal static bool Active => Plugin.Ready && Plugin.Settings != null && Plugin.Settings.Get<bool>(WildbloodSettings.General.Enabled) && WildbloodModules.ProductActive(out _) && LoadedWeaponOwnership.WildbloodActs(Chainloader.PluginInfos.Keys);
    }
    internal static class NativeBossMessages
    {
        /// <summary>
        /// The same world check as BossProgress.Current, plus the bosses module being active.
        /// </summary>
        internal static bool Active => Plugin.NativeRulesReady && WildbloodModules.Active(WildbloodModule.Bosses) && Crucible.Plugin.Session.AuthorityReady && Crucible.Plugin.Session.WorldId != 0 && ZNet.instance != null && ZNet.m_world != null && ZNet.instance.GetWorldUID() == Crucible.Plugin.Session.WorldId;
        /// <summary>
        /// Also requires that the router is the live instance and owned by the given owner.
        /// </summary>
        internal static bool Current(ZRoutedRpc registered, NativeRpcOwner owner) => Active && registered != null && ReferenceEquals(registered, ZRoutedRpc.instance) && NativeRpcOwnership.OwnsRouted(registered, owner);
        /// <summary>
        /// Known means this peer's own session or a peer that is ready.
        /// </summary>
        internal static bool Known(long sender) => ZNet.instance == null ? false : sender == ZDOMan.GetSessionID() || ZNet.instance.GetPeer(sender)?.IsReady() == true;
        internal static bool Server(long sender) => ZRoutedRpc.instance != null && sender == ZRoutedRpc.instance.GetServerPeerID();
        /// <summary>
        /// All three components must be neither NaN nor infinite.
        /// </summary>
        internal static bool Finite(Vector3 value) => !float.IsNaN(value.x) && !float.IsInfinity(value.x) && !float.IsNaN(value.y) && !float.IsInfinity(value.y) && !float.IsNaN(value.z) && !float.IsInfinity(value.z);
        internal static bool Source(ZDOID id, long owner, out ZDO zdo)
        {
            zdo = ZDOMan.instance?.GetZDO(id);
            GameObject prefab = zdo != null ? ZNetScene.instance?.GetPrefab(zdo.GetPrefab()) : null;
            Character creature = prefab != null ? prefab.GetComponent<Character>() : null;
            // Succeeds only for an existing ZDO with a matching uid, owned by the given peer,
            // whose prefab has a non-player boss Character; zdo stays set even when the check
            // fails.
            return id != ZDOID.None && zdo != null && zdo.m_uid == id && zdo.GetOwner() == owner && creature != null && !creature.IsPlayer() && creature.IsBoss();
        }
    }
}
