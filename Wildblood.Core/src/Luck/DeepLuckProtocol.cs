/*
 * Declares byte-backed message kinds numbered from 1, so a zero byte matches none, plus a separate
 * zero-based state set.
 */
using System.Security.Cryptography;

namespace ZalraRia.Wildblood.Luck
{
    public enum LuckDecisionMessageKind : byte {
        Request = 1, 
        Status, 
        Grant, 
        Result, 
        Acknowledge, 
        Applied, 
        Busy, 
        Refused, 
        Acknowledged, 
        Stale 
    }
    public enum LuckDecisionState { Granted, Busy, Refused, Prepared, Applied, Acknowledged, Stale }
}
