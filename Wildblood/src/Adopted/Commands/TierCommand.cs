using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Runtime;

namespace ZalraRia.Wildblood.Adopted.Commands;

/// <summary><c>wildblood tier</c>: the world tier the creatures roll at now, and every boss's key with whether it is set.</summary>
public static class TierCommand
{
    public static void Run(Terminal.ConsoleEventArgs args)
    {
        CommandReply.Send(args, WildbloodText.Format("world_tier_label", WorldTierReader.Current()));
        if (Plugin.Settings == null || ZoneSystem.instance == null) return;
        // Keys are looked up in lower case, as the tier counts them.
        foreach (string key in NameList.Parse(Plugin.Settings.Get(WildbloodSettings.WorldTier.BossKeys)))
            CommandReply.Send(args, "  " + key + (ZoneSystem.instance.GetGlobalKey(key.ToLowerInvariant()) ? ": set" : ": not set"));
    }
}
