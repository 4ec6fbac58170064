/*
 * Remembers which reload weapon a player had loaded when it was unequipped, and reloads it when
 * that same item is equipped again. Unequipping writes a mark and Equipped consumes it. Whenever
 * LoadedWeaponAvailability is inactive, Tick and both hooks clear all marks through Reset.
 */
using System.Runtime.CompilerServices;

namespace ZalraRia.Wildblood.Adopted.Runtime;

/// <summary>Keeps a controller's retargeted crossbow loaded across brief controller swaps.</summary>
internal static class LoadedWeapons
{
    /// <summary>
    /// The weak tables drop entries along with their player or item; the inner table serves as a
    /// set, with the shared Mark as every value.
    /// </summary>
    static ConditionalWeakTable<Player, ConditionalWeakTable<ItemDrop.ItemData, object>> kept = new();
    static readonly object Mark = new();
    static bool hasMarks;

    internal static void Reset()
    {
        // hasMarks skips replacing the table when nothing has been marked since the last reset.
        if (!hasMarks) return;
        kept = new();
        hasMarks = false;
    }

    internal static void Tick()
    {
        if (!LoadedWeaponAvailability.Active) Reset();
    }

    static bool Owns(Player player, ItemDrop.ItemData item)
    {
        return player.m_nview != null && player.m_nview.IsValid() && player.m_nview.IsOwner()
               && item.m_shared.m_attack.m_requiresReload && player.GetInventory().ContainsItem(item);
    }

    internal static void Unequipping(Humanoid humanoid, ItemDrop.ItemData item)
    {
        if (!LoadedWeaponAvailability.Active) { Reset(); return; }
        if (humanoid is not Player player || item == null) return;
        // Any older mark for this item is dropped first, so a mark survives only if the item is
        // loaded at this unequip.
        if (kept.TryGetValue(player, out var own)) own.Remove(item);
        if (!Owns(player, item) || player.m_weaponLoaded != item) return;
        kept.GetOrCreateValue(player).Add(item, Mark);
        hasMarks = true;
    }

    internal static void Equipped(Humanoid humanoid, ItemDrop.ItemData item)
    {
        if (!LoadedWeaponAvailability.Active) { Reset(); return; }
        // The item is reloaded only if it is still a reload weapon owned here, sits in the
        // inventory and is equipped.
        if (humanoid is not Player player || item == null || !kept.TryGetValue(player, out var own) || !own.TryGetValue(item, out _)) return;
        own.Remove(item);
        if (Owns(player, item) && player.IsItemEquiped(item)) player.SetWeaponLoaded(item);
    }
}
