/*
 * Declares held-write outcomes, a store reporting whether a source's receipt is confirmed, and an
 * observer given each flushed decision record.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace ZalraRia.Wildblood.Transfers
{
    public enum HeldWrite { Run, Refuse, Defer, Neutral, Skipped }
    public interface IInventoryCheckpointStore { bool ReceiptConfirmed(string source); }
    public interface IInventoryDecisionObserver { void DecisionFlushed(InventoryDecisionRecord record); }
}
