using ZalraRia.Wildblood.Adopted.Rules;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Bosses;
using ZalraRia.Wildblood.Runtime;

namespace ZalraRia.Wildblood.Adopted.Scaling;

/// <summary>
/// The numbers a boss's Aspects read from the rules, and what they make of its size and health.
/// </summary>
public static class AspectMath
{
    /// <summary>The Aspect's field in the rules in force; its first value for a list, 0 when unset.</summary>
    public static float Power(Aspect aspect, string field) =>
        RuleState.Active.Boss.AspectPower.TryGetValue(aspect, out var power) && power.TryGetValue(field, out var values) && values.Length > 0
            ? values[0]
            : 0f;

    /// <summary>Whether the boss fights a player within the Aspect's range.</summary>
    public static bool FightsPlayerNear(Character boss, Aspect aspect)
    {
        Character target = boss.GetBaseAI() != null ? boss.GetBaseAI().GetTargetCreature() : null;
        float range = Power(aspect, "range");
        return target is Player && (target.transform.position - boss.transform.position).sqrMagnitude <= range * range;
    }

    /// <summary>Where each living player within the Aspect's range stands, packed for the boss's ZDO.</summary>
    public static byte[] PlayerSpots(UnityEngine.Vector3 from, Aspect aspect)
    {
        float range = Power(aspect, "range");
        var spots = new System.Collections.Generic.List<UnityEngine.Vector3>();
        foreach (Player player in Player.GetAllPlayers())
            if (player != null && !player.IsDead() && (player.transform.position - from).sqrMagnitude <= range * range)
                spots.Add(player.transform.position);
        var package = new ZPackage();
        package.Write(spots.Count);
        foreach (var spot in spots) package.Write(spot);
        return package.GetArray();
    }

    /// <summary>A percent cut as a factor: 25 leaves 0.75, 100 or more leaves nothing.</summary>
    public static float Cut(float percent) => UnityEngine.Mathf.Clamp01(1f - percent / 100f);

    /// <summary>Each worn Aspect's "bigger" percent, as Colossal's 40 makes 1.4.</summary>
    public static float SizeFactor(CreatureTraits traits)
    {
        float factor = 1f;
        foreach (var aspect in traits.Aspects()) factor *= 1f + Power(aspect, "bigger") / 100f;
        return factor;
    }

    /// <summary>Each worn Aspect's "more health" and "less health" percents, as Twin's 25 less leaves 0.75.</summary>
    public static float HealthFactor(CreatureTraits traits)
    {
        float factor = 1f;
        foreach (var aspect in traits.Aspects())
            factor *= (1f + Power(aspect, "more health") / 100f) * Cut(Power(aspect, "less health"));
        return factor;
    }

    /// <summary>A phantom copy's health: Phantom's health per tier, counting tier 0 as the first.</summary>
    public static float PhantomHealth() => Power(Aspect.Phantom, "health per tier") * (WorldTierReader.Current() + 1);
}
