/*
 * Keeps a count of live descendant copies for each root in one static dictionary. Register raises
 * the count and tags the copy with a DescendantMark that holds the root. The mark's Release lowers
 * the count, whether it is called through Died or by Unity's OnDestroy. An empty root is ignored
 * everywhere, so such a copy gets no mark and is never counted.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Mutations
{
    /// <summary>
    /// Live descendants counted by root archetype. Each is released once, on death or destruction.
    /// </summary>
    public static class DescendantRegistry
    {
        private static readonly Dictionary<string, int> Counts = new Dictionary<string, int>();

        public static void Register(string root, GameObject copy)
        {
            if (string.IsNullOrEmpty(root))
            {
                return;
            }

            int held;
            // A missing key leaves held at 0, so the first registration stores 1.
            Counts.TryGetValue(root, out held);
            Counts[root] = held + 1;
            copy.AddComponent<DescendantMark>().Root = root;
        }

        public static void Died(Character creature)
        {
            DescendantMark mark = creature != null ? creature.GetComponent<DescendantMark>() : null;
            if (mark != null)
            {
                mark.Release();
            }
        }

        public static void Unregister(string root)
        {
            int held;
            if (string.IsNullOrEmpty(root) || !Counts.TryGetValue(root, out held))
            {
                return;
            }

            // A key at 1 is removed rather than kept at zero, so the dictionary only holds
            // positive counts and Count reports 0 for absent roots.
            if (held <= 1)
            {
                Counts.Remove(root);
            }
            else
            {
                Counts[root] = held - 1;
            }
        }

        public static int Count(string root)
        {
            if (string.IsNullOrEmpty(root))
            {
                return 0;
            }

            int held;
            Counts.TryGetValue(root, out held);
            return held;
        }

        /// <summary>Forgets every count.</summary>
        public static void Clear()
        {
            Counts.Clear();
        }
    }

    internal sealed class DescendantMark : MonoBehaviour
    {
        public string Root = "";

        public void Release()
        {
            string root = Root;
            // Blanking the root before unregistering makes any later Release pass an empty root,
            // which Unregister ignores, so a copy that dies and is then destroyed is released
            // once.
            Root = "";
            DescendantRegistry.Unregister(root);
        }

        void OnDestroy()
        {
            Release();
        }
    }
}
