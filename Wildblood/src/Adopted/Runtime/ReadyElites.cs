/*
 * Maps each creature to its latest tracked controller, since Track overwrites earlier entries. Of
 * returns null unless that controller reports Ready, and Forget ignores null.
 */
using System.Collections.Generic;

namespace ZalraRia.Wildblood.Adopted.Runtime;

/// <summary>
/// The controllers presently ready, keyed by creature.
/// </summary>
public static class ReadyElites
{
    static readonly Dictionary<Character, EliteController> ByCreature = new();

    public static EliteController Of(Character? character)
    {
        return character != null && ByCreature.TryGetValue(character, out var controller) && controller.Ready
            ? controller
            : null;
    }

    public static void Track(EliteController controller)
    {
        ByCreature[controller.Creature] = controller;
    }

    public static void Forget(Character character)
    {
        if (character != null) ByCreature.Remove(character);
    }
}
