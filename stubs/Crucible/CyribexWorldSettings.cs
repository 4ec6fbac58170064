// Stands in for the framework's per-world settings (Crucible's CyribexWorldSettings and
// WorldSettingBinding): a bound entry may be overridden for one world by text kept in
// Paths.ConfigPath/Cyribex/worlds/<world id>.cfg, one "key = text" line each.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;

namespace ZalraRia.Cyribex.Crucible
{
    public sealed class WorldSettingBinding : IDisposable
    {
        private readonly Func<string, string> canonicalize;
        internal bool Disposed { get; private set; }

        public string Key { get; }

        internal WorldSettingBinding(string key, Func<string, string> canonicalize) { Key = key; this.canonicalize = canonicalize; }

        /// <summary>The current world's override in canonical form, or null when there is none.</summary>
        public string WorldText
        {
            get
            {
                if (Disposed) return null;
                string raw = CyribexWorldSettings.Read(Key);
                return raw == null || canonicalize == null ? raw : canonicalize(raw);
            }
        }

        public void Dispose() { Disposed = true; CyribexWorldSettings.Remove(this); }
    }

    public static class CyribexWorldSettings
    {
        private static readonly List<WorldSettingBinding> bindings = new List<WorldSettingBinding>();
        private static Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
        private static long loadedWorld;
        private static DateTime loadedStamp;
        private static int checkedFrame = -1;

        public static WorldSettingBinding Register(string product, string key, ConfigEntryBase entry, Func<string, string> canonicalize)
        {
            if (string.IsNullOrEmpty(key)) throw new ArgumentException("World setting key is empty.", nameof(key));
            if (bindings.Exists(b => b.Key == key)) throw new InvalidOperationException("World setting already registered: " + key);
            var binding = new WorldSettingBinding(key, canonicalize);
            bindings.Add(binding);
            return binding;
        }

        /// <summary>Sets (or with null clears) the loaded world's override text for key.</summary>
        public static bool Set(string key, string text)
        {
            long world = Plugin.Session.WorldId;
            if (world == 0) return false;
            Read(key);
            if (text == null) values.Remove(key); else values[key] = text.Replace('\n', ' ').Trim();
            string path = PathOf(world);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            foreach (var pair in values) lines.Add(pair.Key + " = " + pair.Value);
            File.WriteAllLines(path, lines);
            loadedStamp = File.GetLastWriteTimeUtc(path);
            return true;
        }

        internal static void Remove(WorldSettingBinding binding) => bindings.Remove(binding);

        internal static string Read(string key)
        {
            long world = Plugin.Session.WorldId;
            if (world == 0) return null;
            if (world != loadedWorld || checkedFrame != UnityEngine.Time.frameCount)
            {
                checkedFrame = UnityEngine.Time.frameCount;
                string path = PathOf(world);
                DateTime stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
                if (world != loadedWorld || stamp != loadedStamp)
                {
                    loadedWorld = world; loadedStamp = stamp;
                    values = new Dictionary<string, string>(StringComparer.Ordinal);
                    if (stamp != DateTime.MinValue)
                        foreach (string line in File.ReadAllLines(path))
                        {
                            int split = line.IndexOf('=');
                            if (split > 0 && !line.TrimStart().StartsWith("#", StringComparison.Ordinal))
                                values[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                        }
                }
            }
            return values.TryGetValue(key, out string text) ? text : null;
        }

        private static string PathOf(long world) =>
            Path.Combine(Paths.ConfigPath, "Cyribex", "worlds", world.ToString(CultureInfo.InvariantCulture) + ".cfg");
    }
}
