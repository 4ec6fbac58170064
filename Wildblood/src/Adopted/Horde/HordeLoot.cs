using System.Collections.Generic;
using ZalraRia.Wildblood.Adopted.Loot;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Runtime;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Horde;

/// <summary>
/// Shrinks a weakened creature's own drops by its horde's spawns, so its drops
/// sum to the creature a horde replaces.
/// </summary>
internal static class HordeLoot
{
    public static void Apply(CharacterDrop drop, List<KeyValuePair<GameObject, int>> result)
    {
        var creature = drop.m_character;
        // Only the owner of the network view scales drops, so they shrink once.
        if (result == null || creature == null || !HordeSettings.Enabled
            || creature.m_nview == null || !creature.m_nview.IsValid() || !creature.m_nview.IsOwner()) return;

        var zdo = creature.m_nview != null ? creature.m_nview.GetZDO() : null;
        // A factor of 1 means the creature isn't weakened, so the scaling pass is skipped.
        // Guard.Run wraps the scaling so that a failure there is routed through the guard.
        if (!Mathf.Approximately(HordeFactors.Drops(creature, zdo), 1f))
            Guard.Run("CharacterDrop.GenerateDropList horde loot",
                (CharacterDrop d, List<KeyValuePair<GameObject, int>> r) => OwnDrops.Scale(d, r, 1f / HordeSettings.Spawns),
                drop, result);
    }
}
