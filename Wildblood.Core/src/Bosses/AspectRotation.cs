/*
 * Holds the per-world aspect settings: selection weights, loot multipliers, the shift interval, a
 * bonus-loot count and per-boss rules. Default() fills these from the static tables below. Each
 * boss in the summon table gets its summon list, and each boss in the left-out table gets a
 * rotation without the listed aspects. InRotation filters the candidate aspects for one boss
 * prefab.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Wildblood.Bosses;

/// <summary>
/// A null Rotation lets every aspect through InRotation, and an empty Summons list keeps Summoner
/// away from that boss.
/// </summary>
public sealed class BossAspectRule
{
    public List<Aspect> Rotation { get; set; }
    public List<string> Summons { get; } = new();
}

public sealed class AspectRules
{
    public bool Enabled { get; set; } = true;
    public float ShiftSeconds { get; set; } = 15f;
    public Dictionary<Aspect, float> Chances { get; } = new();
    public Dictionary<Aspect, float> Loot { get; } = new();
    public Dictionary<string, BossAspectRule> Bosses { get; } = new(StringComparer.Ordinal);
    public int BountifulExtras { get; set; } = 2;
    private static readonly HashSet<string> PortalAttackBosses = new(StringComparer.Ordinal)
        { "gd_king", "Bonemass" };

    /// <summary>
    /// Aspects with no weight entry get 0.
    /// </summary>
    public float ChanceOf(Aspect aspect) => Chances.TryGetValue(aspect, out float value) ? value : 0f;
    /// <summary>
    /// A missing or non-positive multiplier falls back to 1, so loot is never scaled to zero or
    /// below.
    /// </summary>
    public float LootOf(Aspect aspect) => Loot.TryGetValue(aspect, out float value) && value > 0f ? value : 1f;
    public bool InRotation(string bossPrefab, Aspect aspect)
    {
        // A null prefab is looked up as the empty key, and rule stays null when no entry exists.
        Bosses.TryGetValue(bossPrefab ?? "", out BossAspectRule rule);
        // These two checks run before the rotation check. Summoner needs a non-empty summon list,
        // and Portalbound needs a boss named in PortalAttackBosses.
        if (aspect == Aspect.Summoner && (rule == null || rule.Summons.Count == 0)) return false;
        if (aspect == Aspect.Portalbound && !PortalAttackBosses.Contains(bossPrefab ?? "")) return false;
        // None always passes, and a missing rule or rotation allows the aspect. For example,
        // ECP_Kraken with Twin is false under Default() because its rotation leaves Twin out.
        return aspect == Aspect.None || rule?.Rotation == null || rule.Rotation.Contains(aspect);
    }

    private static readonly Dictionary<Aspect, float> LootTable = new()
    {
        [Aspect.None] = 1f, [Aspect.Twin] = 1f, [Aspect.Shielded] = 1.1f,
        [Aspect.Enraged] = 1.2f, [Aspect.Elementalist] = 1.2f, [Aspect.Mending] = 1.3f,
        [Aspect.Phantom] = 1.3f, [Aspect.Reflective] = 1.4f, [Aspect.Summoner] = 1.5f,
        [Aspect.Stormbound] = 1.2f, [Aspect.Colossal] = 1.2f, [Aspect.Adaptive] = 1.3f,
        [Aspect.Fixated] = 1.3f, [Aspect.Gravitic] = 1.3f, [Aspect.Tethered] = 1f,
        [Aspect.Bountiful] = 2f, [Aspect.Portalbound] = 1.2f, [Aspect.Nightfall] = 1.3f,
        [Aspect.Brutal] = 1.2f, [Aspect.Echoing] = 1.3f
    };
    private static readonly Dictionary<string, string[]> SummonTable = new(StringComparer.Ordinal)
    {
        ["Eikthyr"] = ["Boar", "Neck"],
        ["gd_king"] = ["Greydwarf_Elite", "Greydwarf_Shaman"],
        ["Bonemass"] = ["Draugr_Elite", "BlobElite"],
        ["Dragon"] = ["Hatchling"],
        ["GoblinKing"] = ["GoblinBrute", "GoblinShaman"],
        ["SeekerQueen"] = ["SeekerBrute", "Seeker"],
        ["Fader"] = ["Charred_Melee", "Charred_Archer"],
        ["FrozenKing"] = ["JotunWarrior", "JotunWitch"],
        ["FrozenKing_p3"] = ["JotunWarrior", "JotunWitch"]
    };
    private static readonly Dictionary<string, Aspect[]> LeftOutTable = new(StringComparer.Ordinal)
    {
        ["ECP_Kraken"] = [Aspect.Twin, Aspect.Phantom, Aspect.Tethered, Aspect.Brutal, Aspect.Echoing]
    };

    public static AspectRules Default()
    {
        var result = new AspectRules();
        result.Chances[Aspect.None] = 42f;
        // InOrder excludes None, so None weighs 42 against 10 for each other aspect.
        foreach (Aspect aspect in Aspects.InOrder) result.Chances[aspect] = 10f;
        foreach (var pair in LootTable) result.Loot[pair.Key] = pair.Value;
        foreach (var pair in SummonTable)
        {
            var rule = new BossAspectRule();
            rule.Summons.AddRange(pair.Value);
            result.Bosses[pair.Key] = rule;
        }
        foreach (var pair in LeftOutTable)
            result.Bosses[pair.Key] = new BossAspectRule
            {
                Rotation = Aspects.InOrder.Where(aspect => Array.IndexOf(pair.Value, aspect) < 0).ToList()
            };
        return result;
    }
}
