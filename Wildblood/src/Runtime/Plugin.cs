/*
 * BepInEx entry point that brings the mod up in two stages and tears it down in a guarded order.
 * Awake registers the product with Crucible, binds settings and sets Ready. Start decides modules,
 * builds the rule authorities, registers capabilities and applies Harmony patches through three
 * separate Harmony instances, then sets started. Update and LateUpdate drive the per-frame ticks,
 * most of them wrapped in PatchGuard. A failure in either stage calls Shutdown. Shutdown keeps the
 * inventory and luck patch sets, and the Crucible registration, in place unless their owners
 * report they can stop.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Adapters;
using ZalraRia.Wildblood.Adopted.Transfers;
using ZalraRia.Wildblood.Adopted.Patches;
using ZalraRia.Wildblood.Adopted.Rules;
using ZalraRia.Wildblood.Adopted.Tally;
using ZalraRia.Wildblood.AdoptedCm;
using PatchGuard = ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Adopted.Config;
using ZalraRia.Wildblood.Adopted.Util;
using ZalraRia.Wildblood.Stars;
using ZalraRia.Cyribex.Contracts;
using static ZalraRia.Wildblood.Integration.HookActivation;
using CompatibilityLevel = Jotunn.Utils.CompatibilityLevel;
using CyribexLog = ZalraRia.Cyribex.Crucible.CyribexLog;
using VersionStrictness = Jotunn.Utils.VersionStrictness;

namespace ZalraRia.Wildblood.Runtime
{
    /// <summary>
    /// Dependency versions are minimums. NetworkCompatibility requires every peer to have the mod,
    /// with versions matching up to the minor part.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.cyribex.crucible", "0.3.32")]
    [BepInDependency("com.cyribex.crucible.ui", "0.3.21")]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.cyribex.wildblood";
        public const string Name = "Wildblood";
        public const string Version = "0.5.7";
        public const string Family = "Fang";

        private Cyribex.Crucible.ProductRegistration? registration;
        private CyribexLog? log;
        private Harmony? harmony;
        /// <summary>
        /// Inventory and luck patches get their own Harmony ids, so each set can be unpatched on
        /// its own. UnpatchSelf only removes patches made under its id.
        /// </summary>
        private Harmony? theftHarmony;
        private Harmony? luckHarmony;
        private IDisposable? luckCapability;
        private NativeRuleAuthority? nativeRules;
        private NativeCreatureRules? creatureRules;
        private NativeConfiguration? nativeConfiguration;
        private IDisposable? modifierRules;
        private IDisposable? karmaRules;
        /// <summary>
        /// Set only after every patch in Start has been applied.
        /// </summary>
        private bool started;
        /// <summary>
        /// Cached through ??= so Update does not build a new closure each frame.
        /// </summary>
        private Action? recapTick;
        private Action? scalingTick;

        private static Plugin? instance;
        internal static Cyribex.Crucible.ProductRegistration? Source => instance?.registration;
        /// <summary>
        /// True only after both Awake (Ready) and Start (started) completed on the live instance.
        /// </summary>
        internal static bool Running => Ready && instance != null && instance.started;
        internal static bool NativeRulesReady => instance?.nativeRules?.IsReady == true;
        public static bool Ready { get; private set; }
        public static bool AllowsUi { get; private set; }
        public static WildbloodConfig? Settings { get; private set; }
        internal static BepInEx.Logging.ManualLogSource? NativeLogger { get; private set; }

        private void Awake()
        {
            log = CyribexLog.For(base.Logger, Name);
            NativeLogger = base.Logger;
            instance = this;
            try
            {
                // Throwing routes into the catch below, which shuts down and leaves Ready false.
                if (!Cyribex.Crucible.Plugin.IsReady) throw new System.InvalidOperationException("Required Crucible is not ready");
                registration = Cyribex.Crucible.Plugin.Services.Register(new Cyribex.Crucible.ProductMetadata(Guid, Name, new System.Version(Version), new System.Version(0, 1), new System.Version(0, 1), Cyribex.Crucible.MultiplayerPolicy.AllPeers, Family));
                luckCapability = LuckDeathAdmission.RegisterCapability(registration);
                // The capability reads Running at call time, so callers see the state as of Start
                // completing and after Shutdown.
                registration.AddCapability<Func<bool>>(FeatureOwnerContract.Id("elite_creatures"), FeatureOwnerContract.ContractVersion, () => Running);
                AllowsUi = Cyribex.Crucible.CyribexHeadless.AllowsUi;
                Settings = WildbloodConfig.Bind(Config, log);
                // The invalidate callback uses ?. because nativeRules is created only in Start.
                // Until then the callback does nothing.
                creatureRules = new NativeCreatureRules(Config, registration, () => nativeRules?.Invalidate());
                WildbloodSeasons.Initialize(Config);
                WildbloodText.Initialize(Info.Metadata, Logger);
                NativeRaidChestPrefab.Initialize();
                // Set last, so any exception above leaves Ready false and Start returns early.
                Ready = true;
                log.Info(AllowsUi ? "Wildblood registered; modules start after plugin discovery." : "Wildblood registered on a headless process; no UI is created.");
            }
            catch (Exception exception)
            {
                log.Error($"Wildblood initialization rejected: {exception.GetType().Name}: {exception.Message}");
                Shutdown();
            }
        }

        private void Start()
        {
            // Skips everything when Awake failed or shut down.
            if (!Ready || registration == null || log == null) return;
            try
            {
                WildbloodModules.Decide(log);
                Log.Bind(Logger);
                // Settings is non-null here because Ready is set only after Settings was bound in
                // Awake.
                nativeConfiguration = new NativeConfiguration(Settings!);
                Configuration.BindAll(nativeConfiguration);
                // Built before the modifier and karma authorities, which register against it.
                nativeRules = new NativeRuleAuthority(Config, log);
                modifierRules = NativeModifierRuleAuthority.Register(nativeRules);
                karmaRules = NativeKarmaRuleAuthority.Register(nativeRules);
                NativeTraitsCapability.Register(registration);
                OffspringStarsCapability.Register(registration);
                NativeLootCapability.Register(registration);
                TheftInventoryGuards.Initialize();
                registration.AddCapability<Func<object, bool>>(
                    "cyribex.wildblood.inventory_hold", new System.Version(1, 0),
                    TheftInventoryGuards.InventoryHold);
                WildbloodStatus.Register(registration);
                BossProgress.Initialize(registration);
                harmony = new Harmony(Guid);
                theftHarmony = new Harmony("com.cyribex.wildblood.inventory");
                luckHarmony = new Harmony("com.cyribex.wildblood.luck-decision");
                NativeRpcOwnership.Resume();
                // Only types that HookActivation.MayActivate allows are patched. It is given their
                // namespace, their name and whether they carry a HarmonyPatch attribute.
                foreach (var type in typeof(Plugin).Assembly.GetTypes().Where(type =>
                    ZalraRia.Wildblood.Integration.HookActivation.MayActivate(type.Namespace, type.Name,
                        type.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0)))
                {
                    // Raid patches are skipped entirely when the raid chest's source mod is present.
                    if (type.Namespace == "ZalraRia.Wildblood.Adopted.Raids" && NativeRaidAdmission.SourcePresent)
                        continue;
                    // Theft types are those named in NativeTheft, those nested in NativeRaidChest,
                    // and the two ownership types nested in NativeRaidAdmission.
                    var theft = NativeTheft.Contains(type.Namespace + "." + type.Name) ||
                                type.DeclaringType == typeof(NativeRaidChest) ||
                                (type.DeclaringType == typeof(NativeRaidAdmission) &&
                                 (type.Name == nameof(NativeRaidAdmission.RunningOwnership) ||
                                  type.Name == nameof(NativeRaidAdmission.RaidSceneOwnership)));
                    (type == typeof(LuckDeathGate) || type == typeof(LuckDeathScope)
                        ? luckHarmony : theft ? theftHarmony : harmony)!.CreateClassProcessor(type).Patch();
                }
                // Reached only if every class processor patched without throwing. Otherwise the
                // catch shuts down and Running stays false.
                started = true;
            }
            catch (Exception exception)
            {
                log.Error($"Wildblood modules rejected: {exception.GetType().Name}: {exception.Message}");
                Shutdown();
            }
        }

        private void Update()
        {
            // Runs before the Ready check, so deferred inventory removals keep draining after
            // Shutdown cleared Ready.
            if (TheftInventoryGuards.DeferredRemovals != 0)
                PatchGuard.Guard.Run("Wildblood kept inventory removals", TheftInventoryGuards.DrainRemovals);
            if (!Ready) return;

            PatchGuard.Guard.Run("Wildblood season facts", WildbloodSeasons.Tick);
            WildbloodText.Tick();
            creatureRules?.Tick();
            nativeRules?.Tick();
            // Module ticks run only once Start completed. Before that, and after Shutdown, the
            // else branch below runs instead.
            if (started && log != null)
            {
                WildbloodModules.Tick(log);
                NativeEngineLifecycle.Tick();
                PatchGuard.Guard.Run("Wildblood luck decision settlement", LuckDeathAdmission.Tick);
                PatchGuard.Guard.Run("Wildblood raid chest availability", NativeRaidChestPrefab.Tick);
                PatchGuard.Guard.Run("Wildblood raid owner", NativeRaidAdmission.Tick);
                PatchGuard.Guard.Run("Wildblood theft recovery owner", () => TheftTransfers.Tick(false));
                PatchGuard.Guard.Run("Wildblood display owner", EnemyHudPatch.Tick);
                PatchGuard.Guard.Run("Wildblood boss board owner", BossBoardView.Tick);
                PatchGuard.Guard.Run("Wildblood status owner", WildbloodStatus.Tick);
                PatchGuard.Guard.Run("Wildblood recap owner", recapTick ??= () => WildbloodRecap.Tick(base.gameObject));
                PatchGuard.Guard.Run("Wildblood lore owner", WildbloodLore.Tick);
                PatchGuard.Guard.Run("Wildblood CyriBex menu", WildbloodMenu.Tick);
                PatchGuard.Guard.Run("Wildblood player scaling", scalingTick ??= () =>
                    PlayerScalingRuntime.Tick(log));
            }
            else
                PlayerScalingRuntime.Restore();
        }

        private void LateUpdate()
        {
            if (!Ready) return;
            // Runs after all Update ticks of the frame, so star restores queued during the frame
            // are ended together.
            PatchGuard.Guard.Run("Wildblood star restore", StarRestoreBatch.EndFrame);
        }

        private void OnDestroy()
        {
            Shutdown();
        }

        private void Shutdown()
        {
            // Star restores are flushed and pressure state saved first, while the systems they
            // read have not yet been reset.
            try { StarRestoreBatch.FlushNow(); }
            catch (Exception exception) { log?.Warning($"Wildblood star restore: {exception.GetType().Name}"); }
            NativeRaidChestPrefab.Shutdown();
            try { NativePressurePersistence.Save(); }
            catch (Exception exception) { log?.Warning($"Wildblood pressure settlement: {exception.GetType().Name}"); }
            NativeEngineLifecycle.SavePersonal();
            bool raids;
            // A throwing raid shutdown counts as unsettled, which later keeps the inventory
            // patches in place.
            try { raids = NativeRaidAdmission.Shutdown(); }
            catch (Exception exception) { raids = false; log?.Warning($"Wildblood raid settlement: {exception.GetType().Name}"); }
            // TheftTransfers.Stop is evaluated before the &&, so it is called even when the raid
            // shutdown failed.
            bool theft = TheftTransfers.Stop() && raids;
            luckCapability?.Dispose();
            // False keeps the luck patches, the LuckPlayer RPC owner and the registration alive
            // below.
            bool releaseLuckGuards = LuckDeathAdmission.Stop();
            PouchDropOwner.Reset();
            // Cleared before the module shutdowns, so Update stops the module ticks from the next
            // frame on.
            Ready = false; started = false;
            WildbloodSeasons.Shutdown();
            WildbloodMenu.Shutdown();
            WildbloodRecap.Reset();
            EnemyHudPatch.Reset();
            BossBoardView.Shutdown();
            // Each teardown action gets its own try, so one failure does not skip the other.
            foreach (var action in new Action[] {
                WildbloodLore.Shutdown,
                CreatureCompendium.Release,
            })
            {
                try { action(); }
                catch (Exception exception) { log?.Warning($"Wildblood lore teardown: {exception.GetType().Name}"); }
            }
            WildbloodStatus.Reset();
            PlayerScalingRuntime.Reset();
            BossProgress.Shutdown();
            NativeEngineLifecycle.Shutdown();
            // The main patch set is always removed, unlike the inventory and luck sets.
            try { harmony?.UnpatchSelf(); } catch (Exception e) { log?.Warning($"Wildblood unpatch: {e.GetType().Name}"); }
            harmony = null;
            if (theft)
            {
                // Pending removals are flushed while the inventory patches are still applied, then
                // those patches are removed.
                try { TheftInventoryGuards.FlushRemovals(); }
                catch (Exception exception) { log?.Warning($"Wildblood kept removals: {exception.GetType().Name}"); }
                try { theftHarmony?.UnpatchSelf(); }
                catch (Exception exception) { log?.Warning($"Wildblood inventory unpatch: {exception.GetType().Name}"); }
                theftHarmony = null;
            }
            if (releaseLuckGuards)
            {
                try { luckHarmony?.UnpatchSelf(); }
                catch (Exception exception) { log?.Warning($"Wildblood luck unpatch: {exception.GetType().Name}"); }
                luckHarmony = null;
            }
            // Karma and modifier registrations are disposed before nativeRules, which they were
            // registered with.
            karmaRules?.Dispose(); karmaRules = null;
            modifierRules?.Dispose(); modifierRules = null;
            CreatureKarmaManager.ResetRuntimeState();
            CreatureManagerSpawnLifecycle.ResetRuntimeState();
            creatureRules?.Dispose(); creatureRules = null;
            nativeRules?.Dispose(); nativeRules = null;
            nativeConfiguration?.Dispose(); nativeConfiguration = null;
            foreach (var action in new Action[] {
                () => { if (releaseLuckGuards) NativeRpcOwnership.Shutdown();
                        else foreach (var owner in Enum.GetValues(typeof(NativeRpcOwner)).Cast<NativeRpcOwner>())
                            if (owner != NativeRpcOwner.LuckPlayer) NativeRpcOwnership.Release(owner); },
                WildbloodModules.Reset, WildbloodText.Shutdown,
            })
                try { action(); } catch (Exception e) { log?.Warning($"Wildblood teardown: {e.GetType().Name}"); }
            Settings?.Shutdown();
            Settings = null;
            // The registration is disposed only when both the inventory and luck patch sets were
            // released.
            if (theft && releaseLuckGuards)
            {
                registration?.Dispose();
                registration = null;
            }
            NativeLogger = null;
            // Cleared only when this object is the registered instance, so another instance's
            // entry is left as is.
            if (instance == this) instance = null;
        }
    }
}
