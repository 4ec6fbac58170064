/*
 * Exposes Wildblood's configuration values to the adopted Creature Manager code as Setting objects
 * that re-read the current value on every access. Each setting reads from Plugin.Settings when it
 * exists and otherwise uses the spec's default. OwnedFlag settings and KarmaMode also report Off
 * unless their module is active and both native rule systems are ready. Plain Flag settings are
 * never gated by a module.
 */
using BepInEx.Logging;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Integration;
using ZalraRia.Wildblood.Runtime;
using UnityEngine;

namespace ZalraRia.Wildblood.AdoptedCm
{
    /// <summary>
    /// Provides Creature Manager's creature, combat, karma, enforcer, and loot
    /// behavior through Wildblood's common options service. Wildblood remains
    /// the sole Valheim plugin, Harmony owner, configuration owner, and command
    /// surface.
    /// </summary>
    internal static class CreatureManagerPlugin
    {
        /// <summary>
        /// Throws InvalidOperationException instead of returning null when accessed before the
        /// native logger is set.
        /// </summary>
        internal static ManualLogSource Log =>
            Plugin.NativeLogger ?? throw new System.InvalidOperationException(
                "Wildblood logger is not ready.");

        // The callbacks keep persisted and live Wildblood changes visible without
        // restarting behavior that already resolved its first value.
        internal sealed class Setting<T>
        {
            private readonly System.Func<T> read;

            internal Setting(System.Func<T> read)
            {
                this.read = read;
            }

            /// <summary>
            /// Invokes the delegate each time, so no value is cached and every read reflects the
            /// current settings.
            /// </summary>
            internal T Value => read();
        }

        /// <summary>
        /// On is the first member and therefore the default value of Toggle, so an unassigned
        /// Toggle reads as On.
        /// </summary>
        internal enum Toggle
        {
            On,
            Off
        }

        internal enum KarmaSystemMode
        {
            Off,
            KarmaLevelAndEnforcer,
            KarmaLevelOnly,
            EnforcerOnly
        }

        internal enum ModifierIconLayout
        {
            FixedCategorySlots,
            RightPacked
        }

        /// <summary>
        /// Returns the spec's Default before Plugin.Settings exists, so settings read during
        /// startup still yield a value.
        /// </summary>
        private static T Read<T>(WildbloodSetting<T> spec)
        {
            if (Plugin.Settings != null) return Plugin.Settings.Get(spec);
            return spec.Default;
        }

        private static Setting<T> From<T>(WildbloodSetting<T> spec) =>
            new(() => Read(spec));

        private static Setting<Toggle> Flag(WildbloodSetting<bool> spec) =>
            new(() => Read(spec) ? Toggle.On : Toggle.Off);

        /// <summary>
        /// All three checks must pass; if either readiness flag is false, every gated setting
        /// reports Off whatever the module state.
        /// </summary>
        private static bool Active(WildbloodModule module) =>
            Plugin.NativeRulesReady && NativeModifierRules.Ready
            && WildbloodModules.Active(module);

        // An intentionally within-source replacement can be turned off without
        // independently changing the module master's effective state.
        private static Setting<Toggle> OwnedFlag(
            WildbloodSetting<bool> spec, WildbloodModule module) =>
            new(() => Active(module) && Read(spec) ? Toggle.On : Toggle.Off);

        // ---------- Spawn behavior ----------

        internal static readonly Setting<int> ReflectionDamageCap =
            From(WildbloodSettings.Traits.ReflectionDamageCap);

        internal static readonly Setting<float> BlinkAlertGracePeriod =
            From(WildbloodSettings.Traits.BlinkAlertGrace);

        internal static readonly Setting<float> NormalCreatureNameplateRange =
            From(WildbloodSettings.Display.NameplateDistance);

        internal static readonly Setting<Toggle> ShowSneakHoverResistances =
            OwnedFlag(
                WildbloodSettings.Display.SneakInspect,
                WildbloodModule.Display);

        /// <summary>
        /// Converts by numeric value: 0 selects FixedCategorySlots and 1 selects RightPacked.
        /// </summary>
        internal static readonly Setting<ModifierIconLayout> ModifierHudIconLayout =
            new(() => (ModifierIconLayout)Read(WildbloodSettings.Display.ModifierIconLayout));

        // ---------- Karma, enforcers and rewards ----------

        internal static readonly Setting<KarmaSystemMode> KarmaMode =
            new(() => Active(WildbloodModule.Pressure)
                ? (KarmaSystemMode)Read(WildbloodSettings.Pressure.KarmaMode)
                : KarmaSystemMode.Off);

        /// <summary>
        /// Plain From settings pass stored values through unchanged; no range checks are applied
        /// here.
        /// </summary>
        internal static readonly Setting<int> MaximumEnforcersPerSector =
            From(WildbloodSettings.Pressure.MaxEnforcersPerSector);

        internal static readonly Setting<int> EnforcerAbandonedDespawnSeconds =
            From(WildbloodSettings.Pressure.EnforcerAbandonDespawn);

        internal static readonly Setting<int> DungeonEnforcerSpawnDelay =
            From(WildbloodSettings.Pressure.DungeonEnforcerDelay);

        /// <summary>
        /// These four Flag settings are not gated by module state, so they follow the stored value
        /// even while the Pressure module is inactive.
        /// </summary>
        internal static readonly Setting<Toggle> BlockEnforcerWhileBossActive =
            Flag(WildbloodSettings.Pressure.BlockEnforcerWhileBossActive);

        internal static readonly Setting<Toggle> BlockKarmaGainWhileBossActive =
            Flag(WildbloodSettings.Pressure.BlockKarmaWhileBossActive);

        internal static readonly Setting<Toggle> BlockKarmaGainWhileEnforcerActive =
            Flag(WildbloodSettings.Pressure.BlockKarmaWhileEnforcerActive);

        internal static readonly Setting<Toggle> BlockOmenEnforcerDuringCooldown =
            Flag(WildbloodSettings.Pressure.BlockOmenDuringCooldown);

        /// <summary>
        /// Unlike the Flag settings above, this setting and the next two report Off whenever their
        /// module is inactive or the rules are not ready.
        /// </summary>
        internal static readonly Setting<Toggle> BlockNearbySpawnsWhileBossActive =
            OwnedFlag(WildbloodSettings.Bosses.BlockSpawnsNearBoss, WildbloodModule.Bosses);

        internal static readonly Setting<Toggle> BlockNearbySpawnsWhileEnforcerActive =
            OwnedFlag(WildbloodSettings.Pressure.BlockSpawnsNearEnforcer, WildbloodModule.Pressure);

        internal static readonly Setting<Toggle> ShowKarmaValueOnMinimap =
            OwnedFlag(WildbloodSettings.Display.ShowKarmaUnderMinimap, WildbloodModule.Display);
    }
}
