using ZalraRia.Wildblood.Runtime;

namespace ZalraRia.Wildblood.Adopted.Commands;

/// <summary><c>wildblood tier</c>: the world tier the creatures roll at now.</summary>
public static class TierCommand
{
    public static void Run(Terminal.ConsoleEventArgs args)
    {
        CommandReply.Send(args, WildbloodText.Format("world_tier_label", WorldTierReader.Current()));
    }
}
