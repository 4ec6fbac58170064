// Stand-in for BepInEx.Logging: ManualLogSource writes "[Level :Source] message" lines to the console.
using System;

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Info, Debug }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        /// <summary>
        /// This writes straight to the console, while BepInEx hands messages to its registered log
        /// listeners.
        /// </summary>
        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }
}
