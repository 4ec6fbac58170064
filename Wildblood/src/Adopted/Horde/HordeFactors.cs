using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Runtime;

namespace ZalraRia.Wildblood.Adopted.Horde;

/// <summary>
/// The numbers a horde's weakening writes through. Each one leaves a value
/// untouched when the creature is not weakened.
/// </summary>
internal static class HordeFactors
{
    /// A weakened creature's share of its maximum health.
    public static float Health(Character creature, ZDO zdo)
    {
        return Weakened(creature, zdo) ? HordeSettings.Health : 1f;
    }

    /// A weakened creature's share of its damage.
    public static float Attack(Character creature, ZDO zdo)
    {
        return Weakened(creature, zdo) ? HordeSettings.Attack : 1f;
    }

    /// A horde's spawns add up to the creature its rules replace, so its drops
    /// divide by the same number.
    public static float Drops(Character creature, ZDO zdo)
    {
        // With 4 spawns, each weakened creature drops a quarter of its own loot.
        return Weakened(creature, zdo) ? 1f / HordeSettings.Spawns : 1f;
    }

    /// A local wild creature, not tamed, not a boss, and not a protected one.
    internal static bool Weakened(Character creature, ZDO zdo)
    {
        // A null creature, or disabled hordes, leaves every factor at 1.
        return HordeSettings.Enabled && creature != null && WildTag.Is(zdo)
            && !creature.IsTamed() && !creature.IsBoss()
            && !ProtectedCreatures.IsProtected(creature.gameObject);
    }
}
