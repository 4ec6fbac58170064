using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Commands;

/// <summary>
/// <c>wildblood purge [range|prefab]</c>: removes the untamed creatures near the player, within
/// the range in meters, or only those of one prefab.
/// </summary>
public static class PurgeCommand
{
    private const float DefaultRange = 50f;

    public static void Run(Terminal.ConsoleEventArgs args)
    {
        Player player = Player.m_localPlayer;
        if (player == null || ZNetScene.instance == null) { CommandReply.Send(args, "wildblood purge: no world."); return; }
        float range = DefaultRange;
        string prefab = null;
        if (args.Length > 2 && !float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out range))
        {
            range = DefaultRange;
            prefab = args[2];
        }
        Vector3 at = player.transform.position;
        var doomed = Character.GetAllCharacters().Where(c => c != null && !c.IsPlayer() && !c.IsTamed() &&
                c.m_nview != null && c.m_nview.IsValid() && Vector3.Distance(c.transform.position, at) <= range &&
                (prefab == null || string.Equals(Utils.GetPrefabName(c.gameObject), prefab, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        foreach (Character creature in doomed)
        {
            // Only the owner may destroy an object, so the creature is taken over first.
            creature.m_nview.ClaimOwnership();
            ZNetScene.instance.Destroy(creature.gameObject);
        }
        CommandReply.Send(args, "wildblood purge: removed " + doomed.Count + " creatures.");
    }
}
