using ZalraRia.Wildblood.Adopted.Rules;
using ZalraRia.Wildblood.Adopted.Runtime;

namespace ZalraRia.Wildblood.Adopted.Loot;

/// <summary>What a boss's Aspects do to everything it drops.</summary>
internal static class AspectLoot
{
    /// <summary>
    /// The loot multipliers of every Aspect it wears, multiplied together; a boss without one
    /// takes the "none" entry.
    /// </summary>
    public static float Factor(EliteController controller)
    {
        var rules = RuleState.Active.Boss.Aspects;
        float factor = 1f;
        bool any = false;
        foreach (var aspect in controller.Traits.Aspects())
        {
            factor *= rules.LootOf(aspect);
            any = true;
        }
        return any ? factor : rules.LootOf(Bosses.Aspect.None);
    }
}
