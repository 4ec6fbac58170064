using System.Collections.Generic;
using System.Linq;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.Adopted.Tally
{
    /// <summary>
    /// Carries a boss owner's counted damage to the server; a credit marked defeated closes the
    /// boss's totals into its board.
    /// </summary>
    internal static class BossCredit
    {
        const string Rpc = "wildblood.boss_credit";

        internal static void EnsureRegistered()
        {
            ZRoutedRpc bus = ZRoutedRpc.instance;
            if (bus == null) return;
            NativeRpcOwnership.Routed(bus, NativeRpcOwner.BossCredit,
                () => bus.Register<ZPackage>(Rpc, (sender, package) => Guard.Run("BossCredit.Receive", () => Receive(bus, sender, package))),
                () => { }, Rpc);
        }

        /// <summary>False when the transport is not ours to send on.</summary>
        internal static bool Send(ZDOID boss, string bossName, bool defeated, List<DamageTally.Entry> rows)
        {
            ZRoutedRpc bus = ZRoutedRpc.instance;
            if (bus == null || !NativeRpcOwnership.OwnsRouted(bus, NativeRpcOwner.BossCredit)) return false;
            var package = new ZPackage();
            package.Write(boss);
            package.Write(defeated);
            new BossBoard(bossName, rows).Write(package);
            bus.InvokeRoutedRPC(bus.GetServerPeerID(), Rpc, package);
            return true;
        }

        static void Receive(ZRoutedRpc bus, long sender, ZPackage package)
        {
            // Only the server keeps totals, and only from peers it knows.
            if (bus != ZRoutedRpc.instance || ZNet.instance == null || !ZNet.instance.IsServer() || !Known(sender)) return;
            ZDOID boss = package.ReadZDOID();
            bool defeated = package.ReadBool();
            BossBoard credit = BossBoard.Read(package);
            if (boss.IsNone() || credit == null) return;
            DamageTally.Credit(boss, credit.Entries);
            if (defeated) BossBoardRpc.Publish(new BossBoard(credit.BossName, DamageTally.Close(boss)));
        }

        /// <summary>This peer itself or a peer that is connected and ready.</summary>
        internal static bool Known(long sender) =>
            sender == ZDOMan.GetSessionID() || ZNet.instance?.GetPeer(sender)?.IsReady() == true;
    }
}
