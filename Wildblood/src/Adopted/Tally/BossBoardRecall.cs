using System;
using System.Collections.Generic;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.Adopted.Tally
{
    /// <summary>
    /// Asks the server for the last board it published, for a client that has none. Each asker
    /// is answered once, with null when the server has no board.
    /// </summary>
    internal static class BossBoardRecall
    {
        const string Ask = "wildblood.boss_board_recall";
        const string Answer = "wildblood.boss_board_recalled";

        static readonly List<Action<BossBoard>> pending = new List<Action<BossBoard>>();

        internal static void EnsureRegistered()
        {
            ZRoutedRpc bus = ZRoutedRpc.instance;
            if (bus == null) return;
            NativeRpcOwnership.Routed(bus, NativeRpcOwner.BossRecall, () =>
            {
                bus.Register<ZPackage>(Ask, (sender, package) => Guard.Run("BossBoardRecall.Ask", () => Asked(bus, sender)));
                bus.Register<ZPackage>(Answer, (sender, package) => Guard.Run("BossBoardRecall.Answer", () => Answered(bus, sender, package)));
            }, pending.Clear, Ask, Answer);
        }

        /// <summary>False when the question cannot be sent; callback then is never called.</summary>
        internal static bool Request(Action<BossBoard> callback)
        {
            ZRoutedRpc bus = ZRoutedRpc.instance;
            if (callback == null || bus == null || !NativeRpcOwnership.OwnsRouted(bus, NativeRpcOwner.BossRecall)) return false;
            pending.Add(callback);
            bus.InvokeRoutedRPC(bus.GetServerPeerID(), Ask, new ZPackage());
            return true;
        }

        internal static void CancelPending(Action<BossBoard> callback) => pending.Remove(callback);

        static void Asked(ZRoutedRpc bus, long sender)
        {
            if (bus != ZRoutedRpc.instance || ZNet.instance == null || !ZNet.instance.IsServer() || !BossCredit.Known(sender)) return;
            var package = new ZPackage();
            package.Write(BossBoardRpc.Last != null);
            BossBoardRpc.Last?.Write(package);
            bus.InvokeRoutedRPC(sender, Answer, package);
        }

        static void Answered(ZRoutedRpc bus, long sender, ZPackage package)
        {
            if (bus != ZRoutedRpc.instance || sender != bus.GetServerPeerID()) return;
            BossBoard board = package.ReadBool() ? BossBoard.Read(package) : null;
            // Callbacks may ask again, so the waiting list is taken before any is called.
            Action<BossBoard>[] waiting = pending.ToArray();
            pending.Clear();
            foreach (Action<BossBoard> callback in waiting) callback(board);
        }
    }
}
