/*
 * Tracks each creature's Devouring behaviour in one static map: a DevourBehaviour adds itself in
 * Start and removes itself in OnDestroy, and BehaviourOf reads it back.
 */
using System.Collections.Generic;

namespace ZalraRia.Wildblood.Adopted.Mutations
{
    /// <summary>The Devouring behaviours present, by creature.</summary>
    public static class Devourers
    {
        private static readonly Dictionary<Character, DevourBehaviour> ByCreature = new Dictionary<Character, DevourBehaviour>();

        /// <summary>The creature's Devouring behaviour, or null when it has none.</summary>
        public static DevourBehaviour BehaviourOf(Character creature) =>
            creature != null && ByCreature.TryGetValue(creature, out DevourBehaviour behaviour) && behaviour != null ? behaviour : null;

        /// <summary>
        /// Indexer assignment, so a second add for the same creature replaces the earlier behaviour
        /// instead of throwing.
        /// </summary>
        internal static void Add(Character creature, DevourBehaviour behaviour) => ByCreature[creature] = behaviour;

        internal static void Remove(Character creature)
        {
            if (creature != null) ByCreature.Remove(creature);
        }
    }
}
