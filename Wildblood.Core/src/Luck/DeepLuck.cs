/*
 * Declares luck modes, attacker kinds and seven recovery states, each numbered from zero in
 * declared order.
 */
using System;

namespace ZalraRia.Wildblood.Luck {
    public enum LuckMode { Off, Vanilla, LocalPersisted, Attributed }
    public enum AttackerKind { Environment, Player, Tame }
    public enum LuckRecoveryState { 
        UnresolvedNoResult, 
        DurableResultPendingApply, 
        AppliedAwaitingReceipt, 
        Prepared,
        Acknowledged, 
        Unsupported, 
        RecoveredTerminal 
    }
}
