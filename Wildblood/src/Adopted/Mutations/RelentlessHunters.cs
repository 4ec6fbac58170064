using System.Collections.Generic;

namespace ZalraRia.Wildblood.Adopted.Mutations
{
    /// <summary>The Relentless behaviours present, by the creature's AI.</summary>
    public static class RelentlessHunters
    {
        private static readonly Dictionary<BaseAI, RelentlessBehaviour> ByAI = new Dictionary<BaseAI, RelentlessBehaviour>();

        /// <summary>The AI belongs to a Relentless creature that is hunting now.</summary>
        public static bool IsHunting(MonsterAI ai) => TryGet(ai, out RelentlessBehaviour relentless) && relentless.Hunting;

        public static bool TryGet(BaseAI ai, out RelentlessBehaviour relentless)
        {
            relentless = null;
            return ai != null && ByAI.TryGetValue(ai, out relentless) && relentless != null && relentless.isActiveAndEnabled;
        }

        internal static void Add(BaseAI ai, RelentlessBehaviour relentless) => ByAI[ai] = relentless;

        internal static void Remove(BaseAI ai)
        {
            if (ai != null) ByAI.Remove(ai);
        }
    }
}
