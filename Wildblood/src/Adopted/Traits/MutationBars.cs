using System.Collections.Generic;
using ZalraRia.Wildblood.Runtime;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Traits;

/// <summary>
/// The bars a creature costs, from what it is and not from what is on it: its body, its kind,
/// what it releases when it dies, and the native creature rules.
/// </summary>
public static class MutationBars
{
    /// <summary>
    /// Bars combine by OR, so a bit set by several sources counts once. For example, Deathsquito's
    /// 4 with DeathBrood's 8 gives 12.
    /// </summary>
    public static int Of(Character creature) =>
        BodySize.Barred(creature) | OfKind(Utils.GetPrefabName(creature.gameObject));

    /// <summary>The bars a prefab costs from what it is, without reading its body.</summary>
    public static int OfKind(string prefab) =>
        (KindBars.TryGetValue(prefab, out var bars) ? bars : 0)
        | DeathBrood.BarsOf(prefab)
        | NativeCreatureRules.Barred(prefab);

    /// <summary>
    /// Bars set by prefab name.
    /// </summary>
    private static readonly Dictionary<string, int> KindBars = new()
    {
        ["Deathsquito"] = 4,
    };
}
