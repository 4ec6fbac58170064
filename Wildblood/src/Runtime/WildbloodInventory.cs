/*
 * Reads the set of protected inventory cells reported by the "meadworks.inventory.protected_slots"
 * capability for the local player's own inventory. A result counts only if the player, network
 * instance, session and grid size are unchanged from before the call to after it. TryProtected
 * takes a snapshot of these values, calls the resolved provider, checks every returned slot, and
 * then checks the snapshot again through StillCurrent. Current holds the preconditions used at
 * both ends of that check.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using ZalraRia.Cyribex.Contracts;
using ZalraRia.Cyribex.Crucible;
using UnityEngine;
using SuitePlugin = ZalraRia.Cyribex.Crucible.Plugin;
namespace ZalraRia.Wildblood.Runtime;
internal static class WildbloodInventory
{
    /// <summary>
    /// Upper bound on width times height, for example a 128 by 128 grid; larger inventories are
    /// rejected outright.
    /// </summary>
    private const int MaxCells = 16384;
    /// <summary>
    /// Used to ask whether any feature has claimed the "inventory" owner id when no slot provider
    /// resolves.
    /// </summary>
    private static readonly FeatureLink inventoryOwner = new(FeatureOwnerContract.Id("inventory"));
    private static readonly Version Version = new(1, 0);

    internal static bool TryProtected(Player player, Inventory inventory, out HashSet<Vector2i> cells)
    {
        // Assigned before every return; on a false result it may already hold some slots, so
        // callers should use it only on true.
        cells = [];
        if (!Current(player, inventory)) return false;
        int width = inventory.GetWidth();
        int height = inventory.GetHeight();
        // The long multiply avoids int overflow; a 200 by 100 grid gives 20000, which is over the
        // cap and returns false.
        if (width <= 0 || height <= 0 || (long)width * height > MaxCells) return false;
        // These values are captured before the provider runs so that StillCurrent can detect a new
        // session, a rejoin, a different player id or a resize that happens during the call.
        long generation = SuitePlugin.Session.Generation;
        long profile = player.GetPlayerID();
        string session = SuitePlugin.Session.SessionId;
        ZNet network = ZNet.instance;
        bool StillCurrent()
        {
            return Current(player, inventory) && ReferenceEquals(network, ZNet.instance)
                && generation == SuitePlugin.Session.Generation && session == SuitePlugin.Session.SessionId
                && profile == player.GetPlayerID() && inventory.GetWidth() == width && inventory.GetHeight() == height;
        }
        try
        {
            // With no provider, the result is true with an empty set only when no feature owns the
            // inventory and the state is still current; an owner without a provider yields false.
            if (!SuitePlugin.Services.Capabilities.TryResolve<Func<Tuple<bool, IReadOnlyList<Tuple<int, int>>>>>(
                "meadworks.inventory.protected_slots", Version, out Func<Tuple<bool, IReadOnlyList<Tuple<int, int>>>> source) || source is null)
                return !inventoryOwner.TryOwned(SuitePlugin.Services.Capabilities, out _) && StillCurrent();
            Tuple<bool, IReadOnlyList<Tuple<int, int>>> result = source();
            // Item1 acts as the provider's success flag and Item2 as the list of (x, y) slots.
            if (result is null || !result.Item1 || result.Item2 is null) return false;
            int count = result.Item2.Count;
            // More entries than cells cannot all be distinct; an 8 by 4 grid allows at most 32.
            if (count < 0 || count > (long)width * height) return false;
            for (int i = 0; i < count; ++i)
            {
                Tuple<int, int> slot = result.Item2[i];
                // Each slot must satisfy 0 <= x < width and 0 <= y < height, and a duplicate makes
                // Add return false, so any single bad entry rejects the whole result.
                if (slot is null || slot.Item1 < 0 || slot.Item1 >= width || slot.Item2 < 0 || slot.Item2 >= height
                    || !cells.Add(new Vector2i(slot.Item1, slot.Item2))) return false;
            }
            // The state is checked again after the provider returns, because the provider may have
            // run while the session or inventory changed.
            return StillCurrent();
        }
        catch
        {
            // Any exception from the provider or the checks is reported as no result.
            return false;
        }
    }

    /// <summary>
    /// Requires that the player is the local player and owns a valid network view, that the
    /// inventory is that player's own, that rules and authority are ready, and that the nonzero
    /// session world id matches the running network's world UID.
    /// </summary>
    internal static bool Current(Player player, Inventory inventory)
    {
        return player != null && ReferenceEquals(player, Player.m_localPlayer)
            && player.m_nview != null && player.m_nview.IsValid()
            && player.m_nview.IsOwner() && ReferenceEquals(player.GetInventory(), inventory)
            && Plugin.NativeRulesReady && SuitePlugin.Session.AuthorityReady
            && SuitePlugin.Session.WorldId != 0 && ZNet.instance != null
            && ZNet.instance.GetWorldUID() == SuitePlugin.Session.WorldId;
    }
}
