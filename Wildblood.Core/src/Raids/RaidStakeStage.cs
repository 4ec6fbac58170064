/*
 * Declares byte-backed raid stake stages numbered 1 to 3.
 */
using System.Security.Cryptography;
using ZalraRia.Wildblood.Transfers;

namespace ZalraRia.Wildblood.Raids
{
    public enum RaidStakeStage : byte { Debited = 1, EventCommitted, Terminal }
}
