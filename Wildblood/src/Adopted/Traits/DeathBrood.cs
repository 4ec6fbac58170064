using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Traits;

/// <summary>
/// A creature whose death spawns more creatures. The answer is read once per prefab and cached.
/// </summary>
public static class DeathBrood
{
    /// <summary>
    /// Verdicts are keyed by exact prefab name and kept for the life of the process.
    /// </summary>
    private static readonly Dictionary<string, bool> Verdicts = new(StringComparer.Ordinal);

    /// <summary>The bars a creature that releases others when it dies costs.</summary>
    public const int Bars = 8;

    /// <summary>The bars a prefab costs from what it releases when it dies, and 0 for one that releases nothing.</summary>
    public static int BarsOf(string prefab) => Releases(prefab) ? Bars : 0;

    public static bool Releases(string prefab)
    {
        if (Verdicts.TryGetValue(prefab, out var cached))
            return cached;

        var body = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        // A missing prefab, or a scene that is not up yet, returns false without caching. The
        // prefab is read again on a later call.
        if (body == null)
            return false;

        var verdict = Read(body);
        Verdicts[prefab] = verdict;
        return verdict;
    }

    /// <summary>
    /// Two places in a creature's death chain: its death effects, including what a ragdoll
    /// spawns when it is removed, and its drop table.
    /// </summary>
    private static bool Read(GameObject body)
    {
        var character = body.GetComponent<Character>();
        var drop = body.GetComponent<CharacterDrop>();
        // && binds tighter than ||, so either source alone makes the creature count.
        return character != null && InEffects(character.m_deathEffects, ragdolls: true)
               || drop != null && InDrops(drop.m_drops);
    }

    /// <summary>
    /// Whether an enabled effect prefab is a creature, or, when ragdolls are followed, a ragdoll
    /// whose remove effect holds one.
    /// </summary>
    private static bool InEffects(EffectList? effects, bool ragdolls)
    {
        foreach (var effect in effects?.m_effectPrefabs ?? Array.Empty<EffectList.EffectData>())
        {
            var prefab = effect != null && effect.m_enabled ? effect.m_prefab : null;
            if (prefab == null)
                continue;

            // Ragdolls are followed only one level deep. Inside a remove effect they are not
            // followed again, so the search cannot loop through ragdolls that spawn ragdolls.
            var ragdoll = ragdolls ? prefab.GetComponent<Ragdoll>() : null;
            if (prefab.GetComponent<Character>() != null
                || ragdoll != null && InEffects(ragdoll.m_removeEffect, ragdolls: false))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Whether a drop prefab in the drop table is a creature.
    /// </summary>
    private static bool InDrops(List<CharacterDrop.Drop>? drops)
    {
        foreach (var drop in drops ?? new List<CharacterDrop.Drop>())
        {
            if (drop?.m_prefab != null && drop.m_prefab.GetComponent<Character>() != null)
                return true;
        }
        return false;
    }
}
