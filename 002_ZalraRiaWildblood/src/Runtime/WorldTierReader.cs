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
    }
}
