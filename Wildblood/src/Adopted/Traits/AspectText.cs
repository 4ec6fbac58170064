using System.Globalization;
using System.Linq;
using ZalraRia.Wildblood.Bosses;

namespace ZalraRia.Wildblood.Adopted.Traits;

/// <summary>
/// One Aspect as the rules make it: its share of the boss rolls and what it does to the boss's loot.
/// </summary>
public static class AspectText
{
    /// <summary>
    /// For example "10% · loot ×1.4": the Aspect's weight against all weights in the roll, 0 while
    /// Aspects are off, and its loot multiplier.
    /// </summary>
    public static string Describe(Aspect aspect, AspectRules rules)
    {
        float total = rules.Chances.Values.Where(weight => weight > 0f).Sum();
        float share = rules.Enabled && total > 0f ? System.Math.Max(0f, rules.ChanceOf(aspect)) / total * 100f : 0f;
        return share.ToString("0.#", CultureInfo.CurrentCulture) + "% · loot ×" +
               rules.LootOf(aspect).ToString("0.##", CultureInfo.CurrentCulture);
    }
}
