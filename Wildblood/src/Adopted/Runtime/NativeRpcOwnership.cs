/*
 * Tracks which owner installed which RPC handlers into a routed bus's or a net view's function
 * table, so the handlers can later be checked, reinstalled or removed. Routed and View reuse an
 * owner's lease while every recorded entry is still in place. Otherwise they dispose the old lease
 * and call Install, which refuses if any name is taken, runs the caller's register callback and
 * records each inserted registration and its delegate. A lease with a reset callback is filed as
 * routed, keyed by owner; one without is filed per table. Shutdown stops new installs until Resume
 * is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using ZalraRia.Wildblood.Adopted.Util;

namespace ZalraRia.Wildblood.Adopted.Runtime
{
    internal static class NativeRpcOwnership
    {
        /// <summary>
        /// One table entry as it stood right after install, held through weak references so the
        /// record does not keep the registration or its delegate alive.
        /// </summary>
        private sealed class Write
        {
            internal int Key;
            /// <summary>
            /// Boxed once here so the non-generic Contains and indexer calls reuse it.
            /// </summary>
            internal object BoxedKey;
            internal WeakReference<object> Registration;
            internal WeakReference<Delegate> Action;
            internal FieldInfo ActionField;

            /// <summary>
            /// Compares by reference: the table must still map the key to the same registration
            /// object, and that object's action field must still hold the same delegate.
            /// </summary>
            internal bool Matches(System.Collections.IDictionary table)
            {
                return Registration.TryGetTarget(out object registration) &&
                    Action.TryGetTarget(out Delegate handler) &&
                    table.Contains(BoxedKey) && table[BoxedKey] == registration &&
                    ActionField.GetValue(registration) == (object)handler;
            }
        }

        /// <summary>
        /// Everything one Install call wrote into one table for one owner; Reset is non-null only
        /// for routed leases.
        /// </summary>
        private sealed class Lease
        {
            internal NativeRpcOwner Owner;
            internal WeakReference<System.Collections.IDictionary> Table;
            internal Action Reset;
            internal readonly List<Write> Writes = new List<Write>();

            /// <summary>
            /// Fails if the table was collected or a different instance is passed; with an empty
            /// Writes list, any live matching table passes.
            /// </summary>
            internal bool Matches(System.Collections.IDictionary table)
            {
                if (!Table.TryGetTarget(out System.Collections.IDictionary owned) || !ReferenceEquals(owned, table))
                {
                    return false;
                }

                foreach (Write write in Writes)
                {
                    if (!write.Matches(table))
                    {
                        return false;
                    }
                }

                return true;
            }

            /// <summary>
            /// Removes only entries that still match, so handlers that replaced ours are left in
            /// place; Reset runs even if removal throws.
            /// </summary>
            internal void Dispose()
            {
                try
                {
                    if (Table.TryGetTarget(out System.Collections.IDictionary owned))
                    {
                        foreach (Write write in Writes)
                        {
                            if (write.Matches(owned))
                            {
                                owned.Remove(write.Key);
                            }
                        }
                    }
                }
                finally
                {
                    Reset?.Invoke();
                }
            }
        }
        private static readonly List<Lease> leases = new List<Lease>();
        /// <summary>
        /// Keyed by owner alone, so each owner holds at most one routed lease.
        /// </summary>
        private static readonly Dictionary<NativeRpcOwner, Lease> routedLeases = new Dictionary<NativeRpcOwner, Lease>();
        /// <summary>
        /// Weakly keyed by table, so a collected view table drops its per-owner map.
        /// </summary>
        private static ConditionalWeakTable<System.Collections.IDictionary, Dictionary<NativeRpcOwner, Lease>> viewLeases = new ConditionalWeakTable<System.Collections.IDictionary, Dictionary<NativeRpcOwner, Lease>>();
        private static bool accepting = true;
        /// <summary>
        /// Owner:name pairs already warned about, so each conflict is logged once until Shutdown
        /// clears the set.
        /// </summary>
        private static readonly HashSet<string> warned = new HashSet<string>(StringComparer.Ordinal);

        internal static bool Routed(ZRoutedRpc bus, NativeRpcOwner owner, Action register, Action reset, params string[] names)
        {
            if (!accepting || bus == null)
            {
                return false;
            }

            System.Collections.IDictionary table = bus.m_functions;
            if (routedLeases.TryGetValue(owner, out Lease lease) && lease.Matches(table))
            {
                return true;
            }

            // The lease is stale, for example because the bus now exposes another table or an
            // entry was overwritten; disposing it also runs its reset before reinstalling.
            if (lease != null)
            {
                leases.Remove(lease);
                lease.Dispose();
            }

            return Install(table, owner, register, reset, names);
        }

        internal static bool View(ZNetView view, NativeRpcOwner owner, Action register, params string[] names)
        {
            if (!accepting || view == null || !view.IsValid())
            {
                return false;
            }

            System.Collections.IDictionary table = view.m_functions;
            // Prunes view leases, marked by a null Reset, whose table has been collected.
            leases.RemoveAll(lease => lease.Reset == null && !lease.Table.TryGetTarget(out _));
            Dictionary<NativeRpcOwner, Lease> byOwner = viewLeases.GetOrCreateValue(table);
            if (byOwner.TryGetValue(owner, out Lease lease) && lease.Matches(table))
            {
                return true;
            }

            if (lease != null)
            {
                leases.Remove(lease);
                lease.Dispose();
            }

            // A null reset is what makes Install file this lease as a view lease.
            return Install(table, owner, register, null, names);
        }

        internal static bool OwnsRouted(ZRoutedRpc bus, NativeRpcOwner owner)
        {
            return accepting && bus != null && routedLeases.TryGetValue(owner, out Lease lease) && lease.Matches(bus.m_functions);
        }

        internal static bool OwnsView(ZNetView view, NativeRpcOwner owner)
        {
            return accepting && view != null && view.IsValid() && viewLeases.TryGetValue(view.m_functions, out Dictionary<NativeRpcOwner, Lease> leases) &&
                leases.TryGetValue(owner, out Lease lease) && lease.Matches(view.m_functions);
        }

        private static bool Install(System.Collections.IDictionary table, NativeRpcOwner owner, Action register, Action reset, string[] names)
        {
            // Duplicates are checked on hashes, so two different names with the same stable hash
            // are also rejected.
            int[] hashes = names.Select(name => name.GetStableHashCode()).ToArray();
            if (hashes.Distinct().Count() != hashes.Length)
            {
                throw new ArgumentException("Duplicate native RPC name in registration group.");
            }

            // All names are checked before register runs, e.g. names a and b with b already
            // present warn once, run reset and return false without touching the table.
            for (int i = 0; i < hashes.Length; i++)
            {
                if (table.Contains(hashes[i]))
                {
                    if (warned.Add(owner + ":" + names[i]))
                    {
                        Log.Warn("Wildblood native transport unavailable: registered name " + names[i] + " is already occupied.");
                    }
                    reset?.Invoke();
                    return false;
                }
            }

            Lease lease = new Lease { Owner = owner, Table = new WeakReference<System.Collections.IDictionary>(table), Reset = reset };
            try
            {
                register();
                foreach (int key in hashes)
                {
                    // Entries are read back by key; a name that register failed to insert throws
                    // here.
                    object inserted = table[key] ?? throw new InvalidOperationException("Native RPC registration was not installed.");
                    // The delegate identity comes from an m_action field found by reflection on
                    // each entry's runtime type.
                    FieldInfo actionField = inserted.GetType().GetField("m_action", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) ??
                        throw new InvalidOperationException("Native RPC delegate identity is unavailable.");
                    Delegate insertedAction = actionField.GetValue(inserted) as Delegate ?? throw new InvalidOperationException("Native RPC delegate identity is unavailable.");
                    lease.Writes.Add(new Write
                    {
                        Key = key,
                        BoxedKey = key,
                        Registration = new WeakReference<object>(inserted),
                        Action = new WeakReference<Delegate>(insertedAction),
                        ActionField = actionField
                    });
                }

                leases.Add(lease);
                if (reset == null)
                {
                    viewLeases.GetOrCreateValue(table)[owner] = lease;
                }
                else
                {
                    routedLeases[owner] = lease;
                }

                return true;
            }
            catch
            {
                // Adds entries that register did insert but that were not yet recorded, so Dispose
                // removes the partial install before the exception is rethrown.
                foreach (int key in hashes.Where(key => table.Contains(key) && !lease.Writes.Any(write => write.Key == key)))
                {
                    object partial = table[key];
                    FieldInfo actionField = partial?.GetType().GetField("m_action", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    if (partial != null && actionField?.GetValue(partial) is Delegate partialAction)
                    {
                        lease.Writes.Add(new Write { Key = key, BoxedKey = key, Registration = new WeakReference<object>(partial), Action = new WeakReference<Delegate>(partialAction), ActionField = actionField });
                    }
                }
                lease.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Disposes both routed and view leases of this owner. Its view map entries stay in place,
        /// but Matches fails once their entries are removed, so the next View call reinstalls.
        /// </summary>
        internal static void Release(NativeRpcOwner owner)
        {
            foreach (Lease lease in leases.Where(lease => lease.Owner == owner).ToArray())
            {
                leases.Remove(lease);
                lease.Dispose();
            }
            routedLeases.Remove(owner);
        }

        /// <summary>
        /// Only re-enables installs; nothing is reinstalled until Routed or View is called again.
        /// </summary>
        internal static void Resume()
        {
            accepting = true;
        }

        internal static void Shutdown()
        {
            accepting = false;
            // Iterates a copy because each lease is removed from the list inside the loop;
            // disposal runs the reset callbacks of routed leases.
            foreach (Lease lease in leases.ToArray())
            {
                leases.Remove(lease);
                lease.Dispose();
            }
            routedLeases.Clear();
            // A fresh weak table drops every per-table map at once.
            viewLeases = new ConditionalWeakTable<System.Collections.IDictionary, Dictionary<NativeRpcOwner, Lease>>();
            warned.Clear();
        }
    }
}
