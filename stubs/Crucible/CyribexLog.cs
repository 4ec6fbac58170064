// Stands in for the framework's logging (Crucible's CyribexLog, CyribexLogging and LogSeverity): a
// named writer over a BepInEx log source, and a per-product diagnostics level kept in the
// framework's own config file ("Logging" section, one entry per product).
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ZalraRia.Cyribex.Crucible
{
    public enum LogSeverity { Verbose, Info, Warning, Error }

    public sealed class CyribexLog
    {
        private readonly ManualLogSource source;
        public string Name { get; }

        private CyribexLog(ManualLogSource source, string name) { this.source = source; Name = name; }

        public static CyribexLog For(ManualLogSource source, string name) =>
            new CyribexLog(source ?? throw new ArgumentNullException(nameof(source)), name);

        public void Verbose(string text) => source.LogDebug(text);
        public void Info(string text) => source.LogInfo(text);
        public void Warning(string text) => source.LogWarning(text);
        public void Error(string text) => source.LogError(text);
    }

    public static class CyribexLogging
    {
        private static readonly Dictionary<string, ConfigEntry<LogSeverity>> levels = new Dictionary<string, ConfigEntry<LogSeverity>>(StringComparer.Ordinal);

        /// <summary>Whether a product's messages of this severity are written; Warning and above by default.</summary>
        public static bool Enabled(string product, LogSeverity severity)
        {
            Plugin framework = Plugin.Instance;
            if (framework == null) return severity >= LogSeverity.Warning;
            if (!levels.TryGetValue(product, out ConfigEntry<LogSeverity> level))
                levels[product] = level = framework.Config.Bind("Logging", product, LogSeverity.Warning, new ConfigDescription("Lowest severity written for " + product + ".", null));
            return severity >= level.Value;
        }
    }

    public static class CyribexHeadless
    {
        /// <summary>False on a process started without graphics (-batchmode or -nographics).</summary>
        public static bool AllowsUi { get; } = Array.FindIndex(Environment.GetCommandLineArgs(),
            arg => arg == "-batchmode" || arg == "-nographics") < 0;
    }
}
