using ZalraRia.Wildblood.Loot;

namespace ZalraRia.Wildblood.Config;

/// <summary>
/// Cheats as checks, not as values: every place that reacts to one asks the lock, so
/// off by default and locking on a foreign server are the same code — they cannot
/// drift apart.
/// </summary>
public static class WildbloodCheats
{
    /// <summary>What the game sees: the chosen value until the lock, the safe one after.</summary>
    public static T Effective<T>(WildbloodSetting<T> setting, bool locked, T value)
    {
        // Only cheats have a distinct safe value; passing any other setting would silently return
        // its default when locked.
        if (setting is null) throw new System.ArgumentNullException(nameof(setting));
        if (setting.Scope != SettingScope.Cheat)
            throw new System.ArgumentException(setting.Id + " is not a cheat.", nameof(setting));
        // A locked cheat ignores the chosen value entirely, so a stored out-of-range value never
        // reaches the game.
        return locked ? setting.Safe : setting.Normalize(value);
    }

    /// <summary>
    /// The drop multipliers the game sees; the multipliers carry the same locked=identity
    /// rule, so this is the cheat's single reader.
    /// </summary>
    public static DropMultipliers Multipliers(bool locked, bool enabled, float creature, float boss, float trophy) =>
        Effective(WildbloodSettings.Cheats.DropMultipliers, locked, enabled)
            ? new DropMultipliers(
                WildbloodSettings.Cheats.CreatureDropMultiplier.Normalize(creature),
                WildbloodSettings.Cheats.BossDropMultiplier.Normalize(boss),
                WildbloodSettings.Cheats.TrophyDropMultiplier.Normalize(trophy))
            : DropMultipliers.None;
}
