using System.Globalization;
using System.Linq;
using ZalraRia.Wildblood.AdoptedCm;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Commands;

/// <summary>
/// <c>wildblood karma [value]</c>: the karma of the sector the player stands in, or, on the server
/// that keeps it, sets it to the value.
/// </summary>
public static class KarmaCommand
{
    public static void Run(Terminal.ConsoleEventArgs args)
    {
        Player player = Player.m_localPlayer;
        if (player == null || ZNet.instance == null) { CommandReply.Send(args, "wildblood karma: no world."); return; }
        Vector3 at = player.transform.position;
        if (args.Length > 2)
        {
            if (!float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float karma) || karma < 0f || float.IsInfinity(karma))
            {
                CommandReply.Send(args, "wildblood karma: '" + args[2] + "' is not a karma value.");
                return;
            }
            if (!ZNet.instance.IsServer()) { CommandReply.Send(args, "wildblood karma: only the server keeps karma."); return; }
            Set(at, karma);
        }
        string status = CreatureKarmaManager.GetMinimapStatus(at);
        CommandReply.Send(args, status.Length != 0 ? status : "wildblood karma: Karma Mode is off.");
    }

    /// <summary>
    /// Rewrites the sector's line of the pressure the server keeps, leaving its cooldown and the
    /// other sectors as they are.
    /// </summary>
    private static void Set(Vector3 at, float karma)
    {
        long world = ZalraRia.Cyribex.Crucible.Plugin.Session.WorldId;
        Vector2i zone = ZoneSystem.GetZone(at);
        string key = zone.x.ToString(CultureInfo.InvariantCulture) + " " + zone.y.ToString(CultureInfo.InvariantCulture) + " ";
        var lines = CreatureKarmaManager.ExportPressure(world).Split('\n').Where(line => line.Length != 0).ToList();
        int index = lines.FindIndex(2, line => line.StartsWith(key, System.StringComparison.Ordinal));
        string cooldown = index >= 0 ? lines[index].Split(' ')[3] : "0";
        string line = key + karma.ToString("R", CultureInfo.InvariantCulture) + " " + cooldown + " " +
            ((int)Heightmap.FindBiome(at)).ToString(CultureInfo.InvariantCulture);
        if (index >= 0) lines[index] = line; else lines.Add(line);
        CreatureKarmaManager.ImportPressure(string.Join("\n", lines), world);
    }
}
