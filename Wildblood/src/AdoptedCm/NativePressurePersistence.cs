/*
 * Keeps each world's pressure state in a .karma file under the BepInEx config folder and moves it
 * between disk and CreatureKarmaManager on the server. Tick loads once per session world and
 * generation, and marks the state writable only when the load succeeded or no file existed, so a
 * file that failed to load is never overwritten. Save writes a temporary file and swaps it in; the
 * Harmony prefixes call it before ZNet.Save and, followed by Reset, before ZNetScene.Shutdown.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using HarmonyLib;
using ZalraRia.Wildblood.Integration;
using ZalraRia.Wildblood.Runtime;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;
using SessionSnapshot = ZalraRia.Cyribex.Crucible.SessionSnapshot;

namespace ZalraRia.Wildblood.AdoptedCm {
    internal static class NativePressurePersistence {
        /// <summary>
        /// 4 MiB, or 4,194,304 bytes, checked against the file length on load and the UTF-8 byte
        /// count on save; saves carry no BOM, so both measure the same bytes.
        /// </summary>
        private const int MaximumBytes = 4 * 1024 * 1024;
        /// <summary>
        /// World and generation the loaded state belongs to; generation -1 together with loaded =
        /// false means nothing is loaded yet.
        /// </summary>
        private static long world;
        private static long generation = -1L;
        private static bool loaded;
        private static bool writable;

        /// <summary>
        /// Enough to touch files: session authority settled, a nonzero world id and this process is
        /// the server. Authority adds rule readiness and the Pressure module, and is only required
        /// for loading.
        /// </summary>
        private static bool StorageAuthority =>
            CruciblePlugin.Session.AuthorityReady && CruciblePlugin.Session.WorldId != 0L &&
            ZNet.instance != null && ZNet.instance.IsServer();

        private static bool Authority =>
            StorageAuthority && Plugin.NativeRulesReady &&
            WildbloodModules.Active(WildbloodModule.Pressure);

        private static string PathFor(long id) {
            return Path.Combine(
                BepInEx.Paths.ConfigPath,
                "Meadworks",
                "wildblood",
                "worlds",
                id.ToString(CultureInfo.InvariantCulture) + ".karma"
            );
        }

        /// <summary>
        /// Called repeatedly and does nothing until the world or generation changes; then runtime
        /// state and the pressure clock are reset before the import, so the import starts from
        /// empty state.
        /// </summary>
        internal static void Tick() {
            if (!Authority) {
                return;
            }
            SessionSnapshot session = CruciblePlugin.Session;
            if (loaded &&
                world == session.WorldId &&
                generation == session.Generation
            ) {
                return;
            }
            CreatureKarmaManager.ResetRuntimeState();
            CreatureKarmaManager.ResetPressureClock();
            world = session.WorldId;
            generation = session.Generation;
            loaded = true;
            // Cleared before the attempt and set only at the end of the try, so an oversized or
            // unreadable file leaves Save disabled for this session and the file on disk
            // untouched.
            writable = false;
            try {
                string path = PathFor(world);
                if (File.Exists(path)) {
                    if (new FileInfo(path).Length > MaximumBytes) {
                        throw new InvalidDataException(
                            "Pressure save exceeds 4 MiB."
                        );
                    }
                    CreatureKarmaManager.ImportPressure(
                        File.ReadAllText(path), world
                    );
                }
                writable = true;
            } catch (Exception exception) {
                Plugin.NativeLogger?.LogWarning(
                    "Pressure state retained on disk; save refused: " +
                    exception.Message
                );
            }
        }

        /// <summary>
        /// Only StorageAuthority is needed, so loaded state is still saved while the Pressure
        /// module or rules are not ready, but only for the same world and generation that loaded
        /// it.
        /// </summary>
        internal static void Save() {
            if (!StorageAuthority || !loaded || !writable ||
                world != CruciblePlugin.Session.WorldId ||
                generation != CruciblePlugin.Session.Generation) {
                return;
            }
            string temporary = "";
            try {
                string text = CreatureKarmaManager.ExportPressure(world);
                if (Encoding.UTF8.GetByteCount(text) > MaximumBytes) {
                    throw new InvalidDataException(
                        "Pressure save exceeds 4 MiB."
                    );
                }
                string destination = PathFor(world);
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                // A unique temporary name keeps separate writes from colliding with each other or
                // with the real file.
                temporary = destination + ".write-" + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(
                    temporary, text, new UTF8Encoding(false)
                );
                // The session is checked again after the write; if it changed, the swap is skipped
                // and finally deletes the temporary file.
                if (!StorageAuthority || world != CruciblePlugin.Session.WorldId ||
                    generation != CruciblePlugin.Session.Generation) {
                    return;
                }
                if (File.Exists(destination)) {
                    // Replacing keeps the previous file as .bak; the first save for a world just
                    // moves the temporary file into place.
                    File.Replace(
                        temporary,
                        destination,
                        destination + ".bak"
                    );
                } else {
                    File.Move(temporary, destination);
                }
            } catch (Exception exception) {
                Plugin.NativeLogger?.LogWarning(
                    "Pressure save refused; previous file retained: " +
                    exception.Message
                );
            } finally {
                // After a successful swap the temporary path no longer exists, so this only
                // removes files left by an early return or an exception; cleanup errors are logged
                // by type name only.
                try {
                    if (temporary.Length > 0 && File.Exists(temporary)) {
                        File.Delete(temporary);
                    }
                } catch (Exception exception) {
                    Plugin.NativeLogger?.LogWarning(
                        "Pressure temporary cleanup refused: " +
                        exception.GetType().Name
                    );
                }
            }
        }

        /// <summary>
        /// Makes the next Tick reload from disk and blocks Save until that load has happened.
        /// </summary>
        internal static void Reset() {
            loaded = false;
            writable = false;
            world = 0L;
            generation = -1L;
            CreatureKarmaManager.ResetPressureClock();
        }
    }

    /// <summary>
    /// The prefix runs before the game's own save, so pressure is written at the same save points.
    /// </summary>
    [HarmonyPatch(
        typeof(ZNet),
        nameof(ZNet.Save),
        new[] { typeof(bool), typeof(bool), typeof(bool) }
    )]
    internal static class NativePressureSavePatch {
        private static void Prefix() {
            NativePressurePersistence.Save();
        }
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Shutdown))]
    internal static class NativePressureShutdownPatch {
        /// <summary>
        /// Saves while the session still matches, then resets so the next world starts with a fresh
        /// load.
        /// </summary>
        private static void Prefix() {
            NativePressurePersistence.Save();
            NativePressurePersistence.Reset();
        }
    }
}
