/*
 * Keeps the live Game's per-player health, damage and max-player scaling fields in step with the
 * Pressure settings, once per call to Tick. A coordinator holds the state. Each Tick reads the
 * current game values and resolves the desired ones. The coordinator then decides whether to
 * write, yield to another installed mod, or do nothing. Restore hands the values back through the
 * coordinator only while the same Game instance is still current. Reset does the same and then
 * forgets that instance.
 */
using BepInEx.Bootstrap;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Wildblood.AdoptedLibs;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Integration;
using ZalraRia.Wildblood.Stars;
using UnityEngine;

namespace ZalraRia.Wildblood.Runtime
{
    internal static class PlayerScalingRuntime
    {
        internal const string ModuleId = "pressure_scaling";
        /// <summary>
        /// The Game the coordinator's state belongs to, compared by reference. A new or unloaded
        /// world shows up as a different value.
        /// </summary>
        private static Game? owner;
        private static readonly PlayerScalingOwnersCache ownersCache = new();
        private static PlayerScalingCoordinator coordinator = new();

        private static PlayerScalingValues Read(Game game)
            => new(game.m_healthScalePerPlayer, game.m_damageScalePerPlayer, game.m_difficultyScaleMaxPlayers);

        private static void Write(Game game, PlayerScalingValues values)
        {
            game.m_healthScalePerPlayer = values.HealthPerPlayer;
            game.m_damageScalePerPlayer = values.DamagePerPlayer;
            game.m_difficultyScaleMaxPlayers = values.MaxPlayers;
        }

        internal static void Tick(CyribexLog log)
        {
            Game? current = Game.instance;
            if (current != owner)
            {
                owner = current;
                // Any change of Game discards the coordinator's memory before the new instance is
                // touched, including a change to null.
                coordinator.Reset();
            }
            if (current == null) return;

            var settings = Plugin.Settings;
            // False when settings are not bound. Otherwise PlayerScaling.Acts decides from whether
            // the Pressure module is active.
            bool ours = settings != null && PlayerScaling.Acts(WildbloodModules.Active(WildbloodModule.Pressure), true);
            // Installed plugins matched against the YieldScalingTo setting. When the module does
            // not act, this is an empty list, so owners.Count is 0 below.
            var owners = ours
                ? ownersCache.Installed(Chainloader.PluginInfos.Keys, settings!.Get(WildbloodSettings.Pressure.YieldScalingTo))
                : [];
            var desired = ours
                ? PlayerScaling.Resolve(
                    settings!.Get(WildbloodSettings.Pressure.HealthPerExtraPlayer),
                    settings.Get(WildbloodSettings.Pressure.DamagePerExtraPlayer),
                    settings.Get(WildbloodSettings.Pressure.MaxPlayersForScaling))
                : default;
            // The coordinator gets the game's current values as well as the desired ones.
            // Step.Write says whether to change the game, and StartedYield is set on the step
            // where yielding begins.
            var step = coordinator.Step(ours, owners.Count > 0, Read(current), desired);
            if (step.Write) Write(current, step.Values);
            if (step.StartedYield != PlayerScalingYieldReason.None) Notice(step.StartedYield, owners, log);
        }

        private static void Notice(PlayerScalingYieldReason reason, System.Collections.Generic.IReadOnlyList<ModuleSource> owners, CyribexLog log)
        {
            if (reason == PlayerScalingYieldReason.NamedMod)
            {
                // Only the first matching owner is reported as the mod this module steps aside
                // for.
                var owner = owners[0];
                Cyribex.Crucible.CyribexStepAside.ReportModule(
                    Plugin.Guid, ModuleId, new Cyribex.Crucible.SourceMod(owner.Guid, owner.Name),
                    "wildblood", "step_aside_pressure_scaling");
                return;
            }
            // Any other yield reason goes to the log and to the screen centre as a localized
            // warning.
            string message = WildbloodText.Text("pressure_scaling_external");
            log.Warning(message);
            WildbloodText.Centre(message, log);
        }

        internal static void Restore()
        {
            var current = owner;
            // Values are written back only to the Game this runtime scaled. A different or missing
            // Game is left untouched, but the coordinator is still reset.
            if (current != null && current == Game.instance)
            {
                var step = coordinator.Restore(Read(current));
                if (step.Write) Write(current, step.Values);
            }
            coordinator.Reset();
        }

        internal static void Reset()
        {
            // Restore runs first because it reads owner, which is cleared only afterwards.
            Restore();
            owner = null;
        }
    }
}
