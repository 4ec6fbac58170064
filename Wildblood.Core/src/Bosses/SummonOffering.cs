/*
 * Pairs a prefab with a positive amount, checked on construction. A non-positive amount throws
 * InvalidDataException.
 */
using System.IO;

namespace ZalraRia.Wildblood.Bosses;

public sealed class SummonOffering
{
    public string Prefab { get; }
    public int Amount { get; }
    public SummonOffering(string prefab, int amount)
    {
        SummonLedgerSnapshot.RequireText(prefab);
        if (amount <= 0) throw new InvalidDataException("Invalid summoned-boss offering amount.");
        Prefab = prefab; Amount = amount;
    }
}
