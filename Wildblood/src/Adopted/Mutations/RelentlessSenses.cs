using System.Collections.Generic;

namespace ZalraRia.Wildblood.Adopted.Mutations
{
    /// <summary>
    /// The senses of the Relentless creature whose thinking pass is running: no player hides from
    /// it by crouching or stealth, and the player it hunts is heard within its chase distance.
    /// </summary>
    public static class RelentlessSenses
    {
        private static readonly Stack<RelentlessBehaviour> Passes = new Stack<RelentlessBehaviour>();

        /// <summary>A Relentless creature is thinking now.</summary>
        public static bool Active => Passes.Count > 0 && Passes.Peek() != null;

        /// <summary>Every Enter is matched by one Exit; a creature that is not Relentless enters as none.</summary>
        public static void Enter(MonsterAI ai)
        {
            RelentlessHunters.TryGet(ai, out RelentlessBehaviour relentless);
            Passes.Push(relentless);
        }

        public static void Exit()
        {
            if (Passes.Count > 0) Passes.Pop();
        }

        /// <summary>The hunted player is heard at least as far as the hunter chases.</summary>
        public static float StandingNoise(Player player, float range)
        {
            RelentlessBehaviour hunter = Active ? Passes.Peek() : null;
            return hunter != null && hunter.Hunting && hunter.Quarry == player ? UnityEngine.Mathf.Max(range, hunter.ChaseDistance) : range;
        }
    }
}
