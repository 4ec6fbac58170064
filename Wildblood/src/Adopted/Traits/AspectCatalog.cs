using System.Linq;
using ZalraRia.Wildblood.Bosses;

namespace ZalraRia.Wildblood.Adopted.Traits;

/// <summary>
/// Aspect names and the order Aspects are considered in.
/// </summary>
public static class AspectCatalog
{
    /// <summary>
    /// The word an Aspect takes in a boss's name; empty for no Aspect.
    /// </summary>
    public static string Word(Aspect aspect) =>
        aspect != Aspect.None ? aspect.ToString() : "";

    /// <summary>
    /// The name an Aspect is looked up by, for rule files and for reading a word back.
    /// No Aspect is "none".
    /// </summary>
    public static string Key(Aspect aspect) =>
        aspect != Aspect.None ? aspect.ToString() : "none";

    /// <summary>
    /// Reads a Key back, ignoring case. "none" gives Aspect.None, while null or an unknown name
    /// gives null, so callers can tell no Aspect apart from a name that matches nothing.
    /// </summary>
    public static Aspect? FromName(string? name)
    {
        // Outcomes starts with Aspect.None, so "none" is matched before any real Aspect.
        foreach (var aspect in Outcomes)
        {
            if (string.Equals(Key(aspect), name, System.StringComparison.OrdinalIgnoreCase))
                return aspect;
        }
        return null;
    }

    /// <summary>
    /// Every Aspect a creature can wear, in catalog order.
    /// </summary>
    public static readonly Aspect[] InOrder =
    {
        Aspect.Reflective, Aspect.Shielded, Aspect.Mending, Aspect.Summoner, Aspect.Elementalist,
        Aspect.Enraged, Aspect.Twin, Aspect.Phantom, Aspect.Adaptive, Aspect.Fixated,
        Aspect.Stormbound, Aspect.Gravitic, Aspect.Colossal, Aspect.Tethered, Aspect.Bountiful,
        Aspect.Portalbound, Aspect.Nightfall, Aspect.Brutal, Aspect.Echoing,
    };

    /// <summary>
    /// What a name can be read back as: no Aspect, then every Aspect in catalog order.
    /// </summary>
    public static readonly Aspect[] Outcomes = new[] { Aspect.None }.Concat(InOrder).ToArray();

}
