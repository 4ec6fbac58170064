using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Wildblood.Transfers;

public static class TheftHoldRules
{
    /// <summary>
    /// Default bound for DeferredWrites.
    /// </summary>
    public const int MaxDeferred = 256;

    // The entry points with inventory effects.
    public static readonly string[] Guarded = { "AddItem", "RemoveItem", "RemoveAll",
        "RemoveOneItem", "RemoveItemByName", "MoveItemToThis", "MoveAll" };

    public static HeldWrite Classify(string method, bool returnsVoid)
        => Classify(method, returnsVoid, false);

    public static HeldWrite Classify(string method, bool returnsVoid, bool insideLoad)
    {
        // A write made while loading always runs.
        if (insideLoad || Array.IndexOf(Guarded, method) < 0) return HeldWrite.Run;
        // A guarded write with a return value cannot be postponed, because its caller needs the
        // result now.
        if (!returnsVoid) return HeldWrite.Refuse;
        // Void moves are neither run nor queued.
        if (method == "MoveAll" || method == "MoveItemToThis") return HeldWrite.Neutral;
        return HeldWrite.Defer;
    }

    public static HeldWrite Decide(string method, bool returnsVoid, bool held, bool runOriginal)
        => Decide(method, returnsVoid, held, runOriginal, false);

    public static HeldWrite Decide(string method, bool returnsVoid, bool held, bool runOriginal, bool insideLoad)
    {
        // A prefix veto already prevented the write.
        if (!runOriginal) return HeldWrite.Skipped;
        if (!held) return HeldWrite.Run;
        return Classify(method, returnsVoid, insideLoad);
    }

    // The hold stays while any settlement is not yet settled and confirmed.
    public static bool HoldOnOpen(IEnumerable<bool> settledAndConfirmed)
        => settledAndConfirmed.Any(settled => !settled);
}

// The bounded set of guarded writes a hold refused, in arrival order,
// each with its target under reference equality.
public sealed class DeferredWrites<TTarget, TCall> where TTarget : class
{
    sealed class ReferenceComparer : IEqualityComparer<TTarget>
    {
        internal static readonly ReferenceComparer Instance = new();
        public bool Equals(TTarget? x, TTarget? y) => ReferenceEquals(x, y);
        public int GetHashCode(TTarget obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
    }

    readonly int limit;
    readonly List<(TTarget Target, TCall Call)> entries = new();

    public DeferredWrites(int limit = TheftHoldRules.MaxDeferred) { this.limit = limit; }

    public int Count => entries.Count;

    public bool TryAdd(TTarget target, TCall call)
    {
        // Beyond the limit the write is refused rather than queued, and the caller must handle
        // false.
        if (entries.Count >= limit) return false;
        entries.Add((target, call));
        return true;
    }

    // Drains in arrival order. A write whose target still reports held is
    // requeued, its target is frozen for the rest of the pass so that
    // per-target ordering holds, and the sweep continues.
    public int Drain(Func<TTarget, bool> held, Action<TTarget, TCall> apply)
    {
        if (entries.Count == 0) return 0;
        int applied = 0;
        var frozen = new HashSet<TTarget>(ReferenceComparer.Instance);
        for (int i = 0; i < entries.Count;)
        {
            var (target, call) = entries[i];
            // Once a target is seen held, its later writes stay queued even if it is released
            // mid-pass, so writes to one target never reorder.
            if (frozen.Contains(target) || held(target))
            {
                frozen.Add(target);
                i++;
                continue;
            }
            entries.RemoveAt(i);
            applied++;
            // The entry is removed before apply runs, so an apply that throws does not leave it
            // queued for a repeat.
            apply(target, call);
        }
        return applied;
    }
}
