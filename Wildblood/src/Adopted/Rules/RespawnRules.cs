using ZalraRia.Wildblood.Adopted.Util;

namespace ZalraRia.Wildblood.Adopted.Rules;

/// <summary>
/// Bringing back the creatures the game places only once, in camps out in the world and in
/// dungeons. Days are world days.
/// </summary>
public sealed class RespawnRules
{
    public bool Camps { get; set; }
    public float CampDays { get; set; } = 5f;
    public bool Dungeons { get; set; }
    public float DungeonDays { get; set; } = 7f;
    public bool DungeonLoot { get; set; }
    public float DungeonLootDays { get; set; } = 14f;

    /// <summary>
    /// The respawn time in minutes for a spawner in a dungeon or out in the world, 0 where that
    /// kind is off. A world day is read from the game's own day length.
    /// </summary>
    public float MinutesFor(bool dungeon)
    {
        if (dungeon ? !Dungeons : !Camps) return 0f;
        return (dungeon ? DungeonDays : CampDays) * (float)(NetTime.DaySeconds() / 60.0);
    }
}
