using ZalraRia.Wildblood.Adopted.Rules;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Bosses;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Runtime;

namespace ZalraRia.Wildblood.Adopted.Hints
{
    /// <summary>
    /// The transport of the server's boss hints: a hint is a boss-progress text key and its
    /// count, shown to a player whose own Boss Hints display is on while the server allows hints.
    /// </summary>
    internal static class BossHintRpc
    {
        const string Rpc = "wildblood.boss_hint";

        internal static void EnsureRegistered()
        {
            ZRoutedRpc bus = ZRoutedRpc.instance;
            if (bus == null) return;
            NativeRpcOwnership.Routed(bus, NativeRpcOwner.BossHints,
                () => bus.Register<string, int>(Rpc, (sender, key, count) => Guard.Run("BossHintRpc.Receive", () => Receive(bus, sender, key, count))),
                () => { }, Rpc);
        }

        /// <summary>Server: shows every player the boss-progress hint of a boss fallen count times; nothing while hints have nothing to say.</summary>
        internal static void Send(string boss)
        {
            ZRoutedRpc bus = ZRoutedRpc.instance;
            if (bus == null || ZNet.instance == null || !ZNet.instance.IsServer() || !NativeRpcOwnership.OwnsRouted(bus, NativeRpcOwner.BossHints)) return;
            int count = BossProgress.Count(boss);
            string key = BossProgression.HintKey(count, RuleState.Active.Boss.HarderEachKill);
            if (key.Length != 0) bus.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, key, count);
        }

        static void Receive(ZRoutedRpc bus, long sender, string key, int count)
        {
            if (bus != ZRoutedRpc.instance || sender != bus.GetServerPeerID() || Plugin.Settings == null) return;
            // Only the keys that boss progress hints are made of are shown.
            if (key != "boss_defeated_once" && key != "boss_defeated_times" && key != "boss_defeated_cap") return;
            if (Plugin.Settings.Get(WildbloodSettings.Display.BossHints) && Plugin.Settings.Get(WildbloodSettings.Bosses.BossHints))
                WildbloodText.TopLeft(WildbloodText.Format(key, count));
        }
    }
}
