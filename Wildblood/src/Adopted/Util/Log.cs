using BepInEx.Logging;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Wildblood.Adopted.Util;

/// <summary>
/// The shared log of the adopted code, bound to the plug-in's logger at start; lines written
/// before that are dropped.
/// </summary>
public static class Log
{
    private static ManualLogSource logger;

    public static void Bind(ManualLogSource source) => logger = source;

    /// <summary>
    /// Whether diagnostic lines are wanted: the framework's log setting for Wildblood, the same
    /// state the "Log diagnostics" entry of the settings bridge reports.
    /// </summary>
    public static bool Diagnostics => logger != null && CyribexLogging.Enabled("com.cyribex.wildblood", LogSeverity.Info);

    public static void Info(string message) => logger?.LogInfo(message);

    public static void Warn(string message) => logger?.LogWarning(message);

    public static void Diag(string message)
    {
        if (Diagnostics) logger.LogInfo(message);
    }
}
