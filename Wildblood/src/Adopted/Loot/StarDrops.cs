using ZalraRia.Wildblood.Adopted.Rules;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Traits;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Loot;

/// What a creature's stars do to its drops: the drop multiplier and the extra
/// rolls they earn.
internal static class StarDrops
{
    public static float Multiplier(CreatureLootRule rule, EliteController controller, bool isBoss, int stars)
    {
        // Kept levels leave drops at 1, unless the controller is loot-only.
        if (!controller.LootOnly && (controller.KeepsNativeLevel || RuleState.Active.KeepsLevel(stars, isBoss)))
            return 1f;

        // A rule's own line takes precedence over the biome line, for bosses as well.
        if (rule?.Drops != null)
            return LineAt(rule.Drops, stars);
        return isBoss ? 1f : LiveDropsLine(controller, stars);
    }

    /// No extra rolls for bosses or for creatures that keep their native level.
    public static int ExtraRolls(LootRules loot, bool isBoss, int stars, bool keepsNativeLevel, bool independentLoot = false)
    {
        if (isBoss || keepsNativeLevel) return 0;
        // Independent loot earns rolls even at a level the rules keep.
        if (!independentLoot && RuleState.Active.KeepsLevel(stars, isBoss)) return 0;

        return DropRoller.ExtraRolls(loot, stars);
    }

    /// The drops line of the creature's biome: the loot biome when loot-only, the
    /// stored biome when its ZDO is live, else its own rules.
    private static float LiveDropsLine(EliteController controller, int stars)
    {
        if (controller.LootOnly) return RuleState.Active.For(controller.LootBiome).Star.DropsAt(stars);

        var zdo = controller.View != null && controller.View.IsValid() ? controller.View.GetZDO() : null;
        if (zdo == null) return controller.Rules.Star.DropsAt(stars);

        return RuleState.Active.For(TraitStore.GetBiome(zdo)).Star.DropsAt(stars);
    }

    private static float LineAt(float[] line, int stars)
    {
        // An empty line leaves drops unchanged.
        if (line.Length == 0) return 1f;
        // Star counts past the end reuse the last entry: with 3 entries, 5 stars reads entry 2.
        // Negative counts read entry 0.
        return line[Mathf.Clamp(stars, 0, line.Length - 1)];
    }
}
