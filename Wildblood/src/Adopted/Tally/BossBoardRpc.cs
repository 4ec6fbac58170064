using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.Adopted.Tally
{
    /// <summary>
    /// The server's word to every peer that a boss's board is closed. The server keeps the last
    /// board it sent, for late askers.
    /// </summary>
    internal static class BossBoardRpc
    {
        const string Rpc = "wildblood.boss_board";

        /// <summary>Server: the last board published.</summary>
        internal static BossBoard Last { get; private set; }

        internal static void EnsureRegistered()
        {
            ZRoutedRpc bus = ZRoutedRpc.instance;
            if (bus == null) return;
            NativeRpcOwnership.Routed(bus, NativeRpcOwner.BossBoard,
                () => bus.Register<ZPackage>(Rpc, (sender, package) => Guard.Run("BossBoardRpc.Receive", () => Receive(bus, sender, package))),
                () => Last = null, Rpc);
        }

        /// <summary>Server: a board with nobody on it is not sent.</summary>
        internal static void Publish(BossBoard board)
        {
            ZRoutedRpc bus = ZRoutedRpc.instance;
            if (board.Entries.Count == 0 || bus == null || !NativeRpcOwnership.OwnsRouted(bus, NativeRpcOwner.BossBoard)) return;
            Last = board;
            var package = new ZPackage();
            board.Write(package);
            bus.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, package);
        }

        static void Receive(ZRoutedRpc bus, long sender, ZPackage package)
        {
            if (bus != ZRoutedRpc.instance || sender != bus.GetServerPeerID()) return;
            BossBoard board = BossBoard.Read(package);
            if (board != null) BossBoard.Receive(board);
        }
    }
}
