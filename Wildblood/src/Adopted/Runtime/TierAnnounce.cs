using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Runtime;
using ZalraRia.Wildblood.Stars;

namespace ZalraRia.Wildblood.Adopted.Runtime;

/// <summary>
/// Tells every player when the world tier rises. The rise is seen where the global key is set, on
/// the server, so the message travels to everyone over a routed call.
/// </summary>
internal static class TierAnnounce
{
    public const string Rpc = "wildblood_world_hardens";
    private static ZRoutedRpc registeredOn;

    /// <summary>Registers the message on the current bus once; a new session's bus registers again.</summary>
    public static void EnsureRegistered()
    {
        var bus = ZRoutedRpc.instance;
        if (bus == null || ReferenceEquals(registeredOn, bus)) return;
        bus.Register<int>(Rpc, (sender, tier) => WildbloodText.TopLeft(WildbloodText.Format("world_hardens", tier)));
        registeredOn = bus;
    }

    /// <summary>Announces the tier now in force when it is above the one read before, and the Announce setting is on.</summary>
    public static void IfRisen(int before)
    {
        int now = WorldTierReader.Current();
        if (!WorldTier.Hardened(before, now) || Plugin.Settings?.Get(WildbloodSettings.WorldTier.Announce) != true) return;
        EnsureRegistered();
        ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, now);
    }
}
