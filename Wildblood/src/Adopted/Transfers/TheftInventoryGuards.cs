/*
 * Holds back inventory changes while an inventory is held. A hold can come from a theft transfer,
 * a raid chest, a summon payment or delivery, or another mod through a capability. Harmony
 * prefixes on Inventory write methods, player actions and Player.OnDeath consult Held or OwnHeld,
 * then skip the call, let it run, or queue it for later. Static sets and counters track profile
 * loads, nested Inventory.Load calls and snapshot loads, and Applying or a snapshot switches hold
 * checks off. DrainDeaths and DrainRemovals replay what was kept once holds end. InventoryHold and
 * ForeignHeld expect Initialize to have run on the same thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Wildblood.Runtime;
using ZalraRia.Wildblood.Transfers;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Transfers;

internal static class TheftInventoryGuards
{
    /// <summary>
    /// Players whose profile is being loaded, kept from the LoadPlayerData prefix until its
    /// finalizer.
    /// </summary>
    private readonly static HashSet<Player> loading = new HashSet<Player>();
    /// <summary>
    /// Local players whose OnDeath was skipped because their inventory was held; DrainDeaths
    /// retries them.
    /// </summary>
    private readonly static HashSet<Player> deaths = new HashSet<Player>();
    /// <summary>
    /// Inventories inside LoadSnapshot, for which Held and OwnHeld report false so the load's own
    /// writes pass.
    /// </summary>
    private readonly static HashSet<Inventory> snapshots = new HashSet<Inventory>();
    internal static bool Applying;
    private static bool foreignWarned;
    private static int mainThread;
    /// <summary>
    /// Queued Inventory writes with the target method and a copy of its argument array, bounded by
    /// TheftHoldRules.MaxDeferred.
    /// </summary>
    private readonly static DeferredWrites<Inventory, (MethodBase target, object[] arguments)> deferredRemovals = new(TheftHoldRules.MaxDeferred);
    private static bool replaying;
    private static bool warnedDeferLimit;
    /// <summary>
    /// Nesting depth of Inventory.Load per inventory, so nested loads keep the entry until the
    /// outermost one ends.
    /// </summary>
    private readonly static Dictionary<Inventory, int> inventoryLoads = new Dictionary<Inventory, int>();
    internal static void LoadSnapshot(Inventory inventory, Action load)
    {
        snapshots.Add(inventory);
        // The finally removes the mark even when load throws, so a failed load cannot leave the
        // inventory permanently exempt.
        try { load(); } finally { snapshots.Remove(inventory); }
    }
    internal static void Initialize() => mainThread = System.Threading.Thread.CurrentThread.ManagedThreadId;
    private static void MainThread()
    {
        // If Initialize never ran, mainThread stays 0 and this comparison fails on every thread.
        if (mainThread != System.Threading.Thread.CurrentThread.ManagedThreadId)
        {
            throw new InvalidOperationException("Wildblood inventory hold requires the Unity thread.");
        }
    }
    [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.LoadPlayerData))]
    internal static class TheftProfileLoadGuard
    {
        /// <summary>
        /// The player is marked before the load and unmarked in the finalizer, which also runs when
        /// the load throws.
        /// </summary>
        private static void Prefix(Player __0) { loading.Add(__0);
            TheftTransfers.ProfileLoading(__0); }
        /// <summary>
        /// Returning __exception unchanged lets any load exception propagate after cleanup.
        /// </summary>
        private static Exception Finalizer(Player __0, Exception __exception) { loading.Remove(__0); return __exception; }
    }
    [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    internal static class TheftDeathGuard
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Player __instance)
        {
            // Only the local player's death is deferred; any other player dies normally.
            if (__instance != Player.m_localPlayer) { return true; }
            if (!Held(__instance.GetInventory())) { return true; }
            deaths.Add(__instance);
            // Returning false skips OnDeath; DrainDeaths calls it again once the hold ends.
            return false;
        }
    }
    [HarmonyPatch]
    internal static class TheftInventoryLoadsGuard
    {
        private static IEnumerable<MethodBase> TargetMethods() => typeof(Inventory)
            .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(m => m.Name == "Load");
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Inventory __instance)
        {
            // A missing key gives count 0, so the first Load stores 1 and a nested one stores 2.
            inventoryLoads.TryGetValue(__instance, out var count); inventoryLoads[__instance] = count + 1;
        }
        private static Exception Finalizer(Inventory __instance, Exception __exception)
        {
            if (inventoryLoads.TryGetValue(__instance, out var count))
            {
                // Depth 2 drops to 1 and 1 removes the key, so InventoryLoading stays true until
                // the outermost Load finishes.
                if (count <= 1) { inventoryLoads.Remove(__instance); } else { inventoryLoads[__instance] = count - 1; }
            }
            return __exception;
        }
    }
    [HarmonyPatch]
    internal static class TheftInventoryWritesGuard
    {
        private static IEnumerable<MethodBase> TargetMethods() => typeof(Inventory)
            .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(m => TheftHoldRules.Guarded.Contains(m.Name));
        /// <summary>
        /// Runs after other prefixes, so a skip already chosen by another patch shows up in
        /// __runOriginal and is kept.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static bool Prefix(Inventory __instance, object[] __args, MethodBase __originalMethod, bool __runOriginal = true)
        {
            if (!__runOriginal) { return false; }
            // Calls issued by Replay pass straight through so a queued write is not queued again.
            if (replaying) { return true; }
            // Counts a write as held if the target or any Inventory argument is held by this mod's
            // own sources; capability holds are not consulted here.
            bool held = OwnHeld(__instance) || __args.OfType<Inventory>().Any(OwnHeld);
            var returnsVoid = __originalMethod is MethodInfo info && info.ReturnType == typeof(void);
            switch (TheftHoldRules.Decide(__originalMethod.Name, returnsVoid, held, __runOriginal, InventoryLoading(__instance)))
            {
                case HeldWrite.Run: return true;
                case HeldWrite.Defer:
                    // The argument array is cloned so the queued call keeps its own array.
                    if (deferredRemovals.TryAdd(__instance, (__originalMethod, (object[])__args.Clone()))) { return false; }
                    if (!warnedDeferLimit)
                    {
                        warnedDeferLimit = true;
                        Wildblood.Runtime.Plugin.NativeLogger?.LogWarning("Wildblood: too many removals waiting for an inventory hold; further ones run at once.");
                    }
                    // When the queue is full the write runs immediately, and the warning is logged
                    // only once.
                    return true;
                default: return false;
            }
        }
    }
    [HarmonyPatch]
    internal static class TheftPlayerActionsGuard
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (Type type in new[] { typeof(Player), typeof(Humanoid), typeof(InventoryGui), typeof(StoreGui), typeof(Fireplace), typeof(Smelter), typeof(CookingStation), typeof(Fermenter), typeof(ItemStand), typeof(ArmorStand), typeof(OfferingBowl) })
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    // Player.Interact is excluded; Interact on the other listed types is still
                    // guarded.
                    if (new[] { "DropItem", "ConsumeItem", "UseItem", "DoCrafting", "TryPlacePiece", "BuySelectedItem", "SellSelectedItem", "Interact", "OnAddFuel", "OnAddOre", "OnAddItem" }.Contains(method.Name)
                        && !(type == typeof(Player) && method.Name == "Interact")) { yield return method; }
                }
            }
        }
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(object __instance, object[] __args)
        {
            // While Applying is set, every guarded action runs.
            if (Applying) { return true; }
            if (__instance is Humanoid humanoid && Held(humanoid.GetInventory())) { return false; }
            // An action is blocked when the acting Humanoid, a Humanoid argument or an Inventory
            // argument is held.
            if (__args.OfType<Humanoid>().Any(h => Held(h.GetInventory())) ||
                __args.OfType<Inventory>().Any(Held)) { return false; }
            if ((__instance is InventoryGui || __instance is StoreGui) && Player.m_localPlayer)
            {
                // Inventory and store screens have no Humanoid of their own, so they are checked
                // against the local player's inventory.
                return !Held(Player.m_localPlayer.GetInventory());
            }
            return true;
        }
    }
    internal static bool Loading(Player player) => loading.Contains(player);
    internal static bool InventoryHold(object value) { MainThread(); return value is Inventory inventory && (TheftTransfers.RawHeld(inventory) || NativeRaidChest.Held(inventory) || NativeSummonPayment.Held(inventory) || NativeSummonDelivery.Held(inventory)); }
    internal static bool ForeignHeld(Inventory inventory, bool admission = false)
    {
        // Before Crucible is ready, the answer is admission, which defaults to false.
        MainThread(); if (!Cyribex.Crucible.Plugin.IsReady) { return admission; }
        CapabilityRegistry registry = Cyribex.Crucible.Plugin.Services.Capabilities;
        foreach (string mod in new[] { "burrow" })
        {
            string capability = "meadworks." + mod + ".inventory_hold";
            string owner = "com.meadworks." + mod;
            IReadOnlyList<CapabilityMetadata> providers = registry.Providers(capability);
            if (providers.Count == 0) { continue; }
            // Zero providers is skipped, but several providers, a wrong owner or a failed version
            // 1.0 resolve count as held.
            if (providers.Count != 1 || providers[0].Owner != owner || !registry.TryResolve(capability, new Version(1, 0), out Func<object, bool> hold)) { Warn("Inventory hold capability is ambiguous or incompatible."); return true; }
            // A throwing hold delegate also counts as held rather than free.
            try { if (hold(inventory)) { return true; } } catch { Warn("Inventory hold capability failed."); return true; }
        }
        return false;
    }
    /// <summary>
    /// Only the first capability problem is logged; later ones are silent but still return true.
    /// </summary>
    private static void Warn(string text) { if (foreignWarned) { return; } foreignWarned = true; TheftTransfers.Warn("Wildblood theft refused: " + text); }
    private static bool OwnHeld(Inventory inventory) => !Applying && !snapshots.Contains(inventory) && (TheftTransfers.RawHeld(inventory) || NativeRaidChest.Held(inventory) || NativeSummonPayment.Held(inventory) || NativeSummonDelivery.Held(inventory));
    /// <summary>
    /// Held adds the capability check to OwnHeld's sources, and ForeignHeld is reached only when
    /// every own source reports not held.
    /// </summary>
    internal static bool Held(Inventory inventory) => !Applying && !snapshots.Contains(inventory) && (TheftTransfers.RawHeld(inventory) || NativeRaidChest.Held(inventory) || NativeSummonPayment.Held(inventory) || NativeSummonDelivery.Held(inventory) || ForeignHeld(inventory));

    internal static int DeferredRemovals => deferredRemovals.Count;

    internal static void DrainDeaths()
    {
        // Iterates a copy because entries are removed during the loop.
        foreach (Player player in deaths.ToArray())
        {
            // Destroyed players and players no longer local are dropped without a death.
            if (!player || player != Player.m_localPlayer) { deaths.Remove(player); continue; }
            if (!Held(player.GetInventory()))
            {
                deaths.Remove(player);
                // The death is replayed only if the player is not already dead and health is still
                // 0 or less; a player healed meanwhile is just dropped.
                if (!player.IsDead() && player.GetHealth() <= 0f)
                {
                    // This call goes through TheftDeathGuard again, which now lets it run because
                    // the inventory is no longer held.
                    player.OnDeath();
                }
            }
        }
    }
    /// <summary>
    /// Held is the test DeferredWrites applies to each queued inventory.
    /// </summary>
    internal static void DrainRemovals() => deferredRemovals.Drain(Held, Replay);
    /// <summary>
    /// Passes a test that is false for every inventory in place of Held, so no entry is kept back
    /// as held.
    /// </summary>
    internal static void FlushRemovals() => deferredRemovals.Drain(_ => false, Replay);
    private static void Replay(Inventory inventory, (MethodBase target, object[] arguments) call)
    {
        // The flag makes TheftInventoryWritesGuard pass this call and any write made inside it.
        replaying = true;
        try { call.target.Invoke(inventory, call.arguments); }
        catch (Exception exception) { TheftTransfers.Warn("Wildblood: a removal kept during an inventory hold failed when applied: " + (exception.InnerException ?? exception).GetType().Name); }
        finally { replaying = false; }
    }
    internal static bool InventoryLoading(Inventory inventory)
    {
        // A null inventory is never loading.
        return inventory != null && inventoryLoads.ContainsKey(inventory);
    }
}
