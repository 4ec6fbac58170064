using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Stars;

namespace ZalraRia.Wildblood.Runtime
{
    /// <summary>
    /// Reads the world's boss count through <see cref="ZoneSystem"/>. Safe to call any
    /// time, including before a world exists, where there is nothing to count.
    /// </summary>
    public static class WorldTierReader
    {
        /// <summary>
        /// Returns 0 with no settings or no zone system; otherwise the tier follows the configured
        /// boss keys and override against the world's global keys.
        /// </summary>
        public static int Current()
        {
            var config = Plugin.Settings;
            if (config is null || ZoneSystem.instance == null) return 0;
            return WorldTier.Compute(
                config.Get(WildbloodSettings.WorldTier.Enabled),
                config.Get(WildbloodSettings.WorldTier.BossKeys),
                config.Get(WildbloodSettings.WorldTier.Override),
                key => ZoneSystem.instance.GetGlobalKey(key));
        }

        /// <summary>
        /// Logs each configured boss key that no creature prefab sets on its defeat, since such a
        /// key can never raise the tier. Nothing is said before the scene is up.
        /// </summary>
        public static void WarnUnknownKeys()
        {
            var config = Plugin.Settings;
            if (config is null || ZNetScene.instance == null) return;
            var known = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var prefab in ZNetScene.instance.m_namedPrefabs.Values)
            {
                var character = prefab != null ? prefab.GetComponent<Character>() : null;
                if (character != null && !string.IsNullOrEmpty(character.m_defeatSetGlobalKey)) known.Add(character.m_defeatSetGlobalKey);
            }
            foreach (var key in NameList.Parse(config.Get(WildbloodSettings.WorldTier.BossKeys)))
                if (!known.Contains(key))
                    Plugin.NativeLogger?.LogWarning("Wildblood world tier: no creature sets the boss key '" + key + "'.");
        }
    }
}
