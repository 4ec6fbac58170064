/*
 * Immutable summary of one cleanup pass: the requests pruned, the receipt roots involved, row and
 * kept counts, an optional skip reason and an optional error; `None` is the empty result with zero
 * counts and no skip reason.
 */
using System;
using System.Collections.Generic;

namespace ZalraRia.Wildblood.Transfers;

public sealed class TheftCleanupResult
{
    /// <summary>
    /// Shared empty instance, so callers compare or return it rather than building empty lists.
    /// </summary>
    public readonly static TheftCleanupResult None = new(Array.Empty<TheftRequest>(),
        Array.Empty<string>(), 0, 0, null);

    public TheftCleanupResult(IReadOnlyList<TheftRequest> pruned, IReadOnlyList<string> receiptRoots,
        int rows, int kept, string? skipped, string? error = null)
    { Pruned = pruned; ReceiptRoots = receiptRoots; Rows = rows; Kept = kept; Skipped = skipped; Error = error; }
    public IReadOnlyList<TheftRequest> Pruned { get; }
    public IReadOnlyList<string> ReceiptRoots { get; }
    public int Rows { get; }
    public int Kept { get; }
    public string? Skipped { get; }
    public string? Error { get; }
}
