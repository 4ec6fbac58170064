using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Mutations
{
    /// <summary>
    /// The local player's deafness after a Screecher's shriek: until it wears off, the player's
    /// attacks are refused at their start.
    /// </summary>
    public static class ShriekDeafness
    {
        private static float _until;

        /// <summary>The local player is deaf now.</summary>
        public static bool Active => Player.m_localPlayer != null && Time.time < _until;

        public static bool RefusesCast(Humanoid caster) => Active && caster == Player.m_localPlayer;

        /// <summary>A later, longer shriek extends the deafness; a shorter one leaves it.</summary>
        internal static void Deafen(float seconds) => _until = Mathf.Max(_until, Time.time + Mathf.Max(0f, seconds));
    }
}
