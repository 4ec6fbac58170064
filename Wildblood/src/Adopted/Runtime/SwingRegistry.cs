using System.Collections.Generic;

namespace ZalraRia.Wildblood.Adopted.Runtime;

/// <summary>
/// Charging and swinging controllers, keyed by creature. Track holds only those whose shaping or tether
/// actually bears on a swing.
/// </summary>
public static class SwingRegistry
{
    static readonly Dictionary<Character, EliteController> Swinging = new();

    public static EliteController? For(Character? character)
    {
        // Returns null for creatures not tracked here and for controllers not yet Ready.
        return character != null && Swinging.TryGetValue(character, out var controller) && controller.Ready
            ? controller
            : null;
    }

    public static void Track(EliteController controller)
    {
        // Only a swing speed factor other than 1, or the Tethered aspect, admits a controller. A
        // controller failing this neither adds nor replaces an entry.
        if (!UnityEngine.Mathf.Approximately(controller.SwingSpeedFactor, 1f)
            || controller.Traits.HasAspect(Bosses.Aspect.Tethered)) Swinging[controller.Creature] = controller;
    }

    public static void Forget(Character character)
    {
        if (character != null) Swinging.Remove(character);
    }
}
