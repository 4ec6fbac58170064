using System.Collections.Generic;
using ZalraRia.Wildblood.Adopted.Rules;
using ZalraRia.Wildblood.Adopted.Util;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Loot;

/// Scales the count of a creature's own drops, capped at 100. Trophies are
/// left alone unless the rule multiplies them.
internal static class OwnDrops
{
    /// <summary>
    /// Scratch set shared by every call. It is filled by ClaimOwn and emptied at the end of Scale,
    /// so it holds nothing between calls.
    /// </summary>
    private static readonly HashSet<GameObject> Own = [];

    public static void Scale(CharacterDrop drop, List<KeyValuePair<GameObject, int>> result, float factor)
    {
        var rule = RuleFor(drop);
        var multiplyTrophies = rule?.MultiplyTrophies ?? RuleState.Active.Loot.MultiplyTrophies;
        ClaimOwn(drop, rule);
        // Walks backwards so that RemoveAt never shifts an entry that has not been visited yet.
        for (var i = result.Count - 1; i >= 0; i--)
        {
            var item = result[i].Key;
            // Only prefabs from the creature's own table or its rule's named rows are scaled. Any
            // other entry in the result is left as it is.
            if (item == null || !Own.Contains(item)) continue;
            if (!multiplyTrophies && DropRoller.IsTrophy(item)) continue;

            // A count of 60 at factor 2 caps at 100. A scaled count of 0 or less drops the entry
            // instead of keeping a zero-count drop.
            var scaled = Mathf.Min(Dice.Round(result[i].Value * factor), 100);
            if (scaled > 0) result[i] = new KeyValuePair<GameObject, int>(item, scaled);
            else result.RemoveAt(i);
        }

        Own.Clear();
    }

    /// Claims every prefab in the creature's drop table, and the rule's named
    /// rows that resolve to a prefab.
    private static void ClaimOwn(CharacterDrop drop, CreatureLootRule rule)
    {
        Own.Clear();
        foreach (var row in drop.m_drops)
            if (row.m_prefab != null)
                Own.Add(row.m_prefab);

        if (rule == null) return;
        ClaimNamed(rule.Overrides);
        ClaimNamed(rule.Extras);
    }

    private static void ClaimNamed(List<DropRule> rows)
    {
        foreach (var row in rows)
        {
            // Names that cannot be resolved, or lookups made before ZNetScene exists, claim
            // nothing.
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(row.Item) : null;
            if (prefab != null) Own.Add(prefab);
        }
    }

    /// The creature's own rule, looked up by its prefab name.
    private static CreatureLootRule RuleFor(CharacterDrop drop) =>
        RuleState.Active.CreatureLoot.TryGetValue(Utils.GetPrefabName(drop.gameObject), out var rule) ? rule : null;
}
