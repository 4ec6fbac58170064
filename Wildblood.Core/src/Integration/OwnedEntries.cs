using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ZalraRia.Wildblood.Integration;

/// The removal-rule accounting behind "a re-sent blob must remove exactly what it
/// added": one instance per owned collection (loot drops, spawn requirements), owning
/// the inserted ENTRY references by identity. A stored mutation's loot scale replaces a
/// live value even on the server (the client's star-data replay), so removal can never
/// be "zeroed shares this session" or a captured baseline - an entry we put in the
/// collection is removed by reference and nothing we did not (a mod that inserted the
/// same object later keeps its insertion point; the pre-mutation record is lost once
/// ours has been applied, so a re-insert heals only a displaced pristine).
public sealed class OwnedEntries<T> where T : class
{
    /// <summary>
    /// Identity comparison means two distinct entries with equal values are never confused, and an
    /// entry type's own Equals or GetHashCode override is ignored.
    /// </summary>
    private sealed class Identity : IEqualityComparer<T>
    {
        public bool Equals(T x, T y) => ReferenceEquals(x, y);
        public int GetHashCode(T obj) => RuntimeHelpers.GetHashCode(obj);
    }

    private readonly HashSet<T> owned = new(new Identity());

    public int Count => owned.Count;
    /// <summary>
    /// A null item is never owned.
    /// </summary>
    public bool Owns(T item) => item != null && owned.Contains(item);

    /// Add: insert each item and own its reference.
    public void Append(IList<T> list, IEnumerable<T> items)
    {
        foreach (var item in items)
        {
            // The item is added even if the list already holds it. A repeated reference is owned
            // once, but RemoveFrom takes out every occurrence of it.
            list.Add(item);
            owned.Add(item);
        }
    }

    /// Remove: take back every owned item still present, drop ownership, and report
    /// how many were removed - including a zeroed loot scale, which counts as an
    /// applied reference: some other writer (a dormant star's re-sent blob, then its
    /// heal) may have overwritten the VALUE since the insert, but never the object.
    public int RemoveFrom(IList<T> list)
    {
        int removed = 0;
        // Iterating backwards keeps RemoveAt from shifting unvisited items, so no owned entry is
        // skipped.
        for (int i = list.Count - 1; i >= 0; i--)
            if (owned.Contains(list[i]))
            {
                list.RemoveAt(i);
                removed++;
            }
        // Ownership is cleared even for owned items that were no longer in the list, so a later
        // re-insert of them is not removed.
        owned.Clear();
        return removed;
    }

    /// Drop ownership without touching the collection (bootstrap teardown, where the
    /// collections' CLASS-level maps are dissolved rather than stripped per object).
    public void Forget() => owned.Clear();
}
