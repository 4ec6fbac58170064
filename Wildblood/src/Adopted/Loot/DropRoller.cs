using ZalraRia.Wildblood.Adopted.Rules;
using ZalraRia.Wildblood.Loot;
using ZalraRia.Wildblood.Runtime;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Loot;

/// The game side of the core's drop arithmetic: rolls on the live dice and
/// prefab lookups by name.
internal static class DropRoller
{
    /// Extra rolls the stars earn under the loot rules' chance line and cap.
    public static int ExtraRolls(LootRules loot, int stars) =>
        LootMath.ExtraRolls(loot.ExtraRollChance, loot.MaxExtraRolls, stars, UnityDice.Instance);

    /// The prefab of that name, or null before ZNetScene exists or for an unknown name.
    public static GameObject FindPrefab(string name) =>
        ZNetScene.instance != null && !string.IsNullOrEmpty(name) ? ZNetScene.instance.GetPrefab(name) : null;

    /// True when the prefab is an item whose type is Trophy.
    public static bool IsTrophy(GameObject prefab)
    {
        var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return item != null && item.m_itemData?.m_shared != null &&
               item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy;
    }
}
