/*
 * Holds back a Tethered creature's own drops while its partner stands, by reading the tether from
 * its ZDO and stripping every result entry whose prefab is in its drop table.
 */
using System.Collections.Generic;
using ZalraRia.Wildblood.Adopted.Aspects;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Bosses;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Loot;

/// A Tethered creature whose partner still stands holds back its own drops.
internal static class TetherLoot
{
    public static bool Withhold(CharacterDrop drop, EliteController controller, List<KeyValuePair<GameObject, int>> result)
    {
        if (!controller.Traits.HasAspect(Aspect.Tethered) || !PartnerStanding(controller)) return false;

        var own = new HashSet<GameObject>();
        foreach (var row in drop.m_drops)
            if (row.m_prefab != null)
                own.Add(row.m_prefab);

        // Only prefabs from the creature's drop table are removed, so other entries in the result
        // stay.
        result.RemoveAll(pair => own.Contains(pair.Key));
        return true;
    }

    private static bool PartnerStanding(EliteController controller)
    {
        // With no valid view or ZDO, the partner counts as fallen and drops are kept.
        var zdo = controller.View != null && controller.View.IsValid() ? controller.View.GetZDO() : null;
        return zdo != null && TetherPair.Standing(AspectStore.GetTether(zdo));
    }
}
