namespace ZalraRia.Wildblood.AdoptedLibs.PlayerGrid;

/// <summary>
/// The rows of a player's pack that the game's pack panel lays out as the main grid.
/// </summary>
public static class PackPanelGrid
{
    /// <summary>
    /// The main rows of the player's own inventory; false while the player or its inventory is
    /// missing.
    /// </summary>
    public static bool TryMainRows(Player player, out int rows)
    {
        rows = 0;
        Inventory inventory = player != null ? player.GetInventory() : null;
        if (inventory == null) return false;
        rows = inventory.GetHeight();
        return rows > 0;
    }
}
