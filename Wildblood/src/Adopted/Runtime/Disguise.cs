/*
 * Reports a character as disguised only when its networked state has the flag under Key set and
 * its AI is a sleeping MonsterAI.
 */
namespace ZalraRia.Wildblood.Adopted.Runtime
{
    internal static class Disguise
    {
        public const string Key = "ecp_disguised";
        /// <summary>
        /// Hashed once, so each check reuses the stored hash instead of rehashing Key.
        /// </summary>
        private static readonly int KeyHash = Key.GetStableHashCode();

        public static bool Holds(Character character)
        {
            if (character != null && character.m_nview is ZNetView stateView && stateView != null && stateView.IsValid() && stateView.GetZDO() is ZDO state &&
                state.GetBool(KeyHash) && character.GetBaseAI() is MonsterAI ai && ai.IsSleeping())
            {
                return true;
            }
            return false;
        }
    }
}
