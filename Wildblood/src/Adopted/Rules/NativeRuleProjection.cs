using System.Globalization;
using System.Linq;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Runtime;
using ZalraRia.Wildblood.Stars;

namespace ZalraRia.Wildblood.Adopted.Rules;

/// <summary>
/// Folds the settings into freshly read rules. Where a setting and the file name the same value,
/// the setting wins; the settings a file has no word for (max stars, the level-up rate, distance
/// scaling) come only from here.
/// </summary>
internal static class NativeRuleProjection
{
    public static void Apply(RuleSet rules, WildbloodConfig settings)
    {
        if (rules == null || settings == null) return;
        rules.Difficulty = settings.Get(WildbloodSettings.Stars.Difficulty);
        // A file that turns creature stars off keeps the game's stars, as Keep Existing does.
        var mode = settings.Get(WildbloodSettings.Stars.StarMode);
        if (!rules.CreatureStars && mode == StarMode.Wildblood) mode = StarMode.KeepExisting;
        rules.StarMode = mode;
        rules.CreatureStars = mode != StarMode.KeepExisting;
        rules.MaxStars = settings.Get(WildbloodSettings.Stars.MaxStars);
        rules.RespectLevelUpRate = settings.Get(WildbloodSettings.Stars.RespectEnemyLevelUpRate);
        rules.DistanceScaling = settings.Get(WildbloodSettings.Stars.DistanceScaling);
        rules.MaxMutations = settings.Get(WildbloodSettings.Traits.MaxMutations);
        float largeStarPower = settings.Get(WildbloodSettings.Traits.LargeStarPower);
        foreach (var biome in rules.Biomes.Values.Append(rules.Defaults)) biome.LargeStarPower = largeStarPower;
        rules.Boss.Enabled = settings.Get(WildbloodSettings.Bosses.BossStars);
        rules.Boss.Aspects.Enabled = settings.Get(WildbloodSettings.Bosses.Aspects);
        rules.Boss.Aspects.ShiftSeconds = settings.Get(WildbloodSettings.Bosses.AltarShiftSeconds);
        rules.Loot.Mode = settings.Get(WildbloodSettings.Loot.Mode);
        rules.Loot.ExtraRollChance = PercentList.Parse(settings.Get(WildbloodSettings.Loot.ExtraRollChance)).ToArray();
        rules.Loot.MaxExtraRolls = settings.Get(WildbloodSettings.Loot.MaxExtraRolls);
        rules.Loot.MultiplyTrophies = settings.Get(WildbloodSettings.Loot.MultiplyTrophies);
    }

    /// <summary>
    /// Every value Apply reads, so the rules are folded again whenever one of them changes.
    /// </summary>
    public static string InputsStamp(WildbloodConfig settings)
    {
        if (settings == null) return "";
        return string.Join("|", new object[]
        {
            settings.Get(WildbloodSettings.Stars.Difficulty),
            settings.Get(WildbloodSettings.Stars.StarMode),
            settings.Get(WildbloodSettings.Stars.MaxStars),
            settings.Get(WildbloodSettings.Stars.RespectEnemyLevelUpRate),
            settings.Get(WildbloodSettings.Stars.DistanceScaling),
            settings.Get(WildbloodSettings.Traits.MaxMutations),
            settings.Get(WildbloodSettings.Traits.LargeStarPower).ToString("R", CultureInfo.InvariantCulture),
            settings.Get(WildbloodSettings.Bosses.BossStars),
            settings.Get(WildbloodSettings.Bosses.Aspects),
            settings.Get(WildbloodSettings.Bosses.AltarShiftSeconds),
            settings.Get(WildbloodSettings.Loot.Mode),
            settings.Get(WildbloodSettings.Loot.ExtraRollChance),
            settings.Get(WildbloodSettings.Loot.MaxExtraRolls),
            settings.Get(WildbloodSettings.Loot.MultiplyTrophies),
        });
    }
}
