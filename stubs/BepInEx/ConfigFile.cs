// Stand-in for BepInEx.Configuration's ConfigFile: settings bound by section and key, read from and
// written to a plain .cfg file ("[Section]" headers, "Key = Value" lines, "## description" and
// "# ..." comments). Values found in the file before their Bind wait as orphans and are kept on Save.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
        private readonly object sync = new();
        private readonly BepInPlugin owner;
        private bool loading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        /// <summary>Values read from the file for keys nobody has bound yet.</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new();

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>The entry for this section and key: the one already bound (same type), else a new one holding the file's value or the default.</summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            lock (sync)
            {
                if (entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                    return existing as ConfigEntry<T> ?? throw new ArgumentException("The setting " + configDefinition + " is already bound with type " + existing.SettingType);
                ConfigEntry<T> entry = new(this, configDefinition, defaultValue, configDescription);
                entries[configDefinition] = entry;
                if (OrphanedEntries.TryGetValue(configDefinition, out string saved))
                {
                    loading = true;
                    try { entry.SetSerializedValue(saved); } finally { loading = false; }
                    OrphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>Reads the file again: bound entries take its values, unknown keys become orphans.</summary>
        public void Reload()
        {
            // BepInEx raises a ConfigReloaded event once Reload finishes, but this stub has no
            // such event. Nothing is told when the file is read again, apart from each bound
            // entry's SettingChanged.
            lock (sync)
            {
                OrphanedEntries.Clear();
                string section = "";
                loading = true;
                try
                {
                    foreach (string raw in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                        int eq = line.IndexOf('=');
                        if (eq < 0) continue;
                        ConfigDefinition key = new(section, line.Substring(0, eq).Trim());
                        string value = line.Substring(eq + 1).Trim();
                        if (entries.TryGetValue(key, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                        else OrphanedEntries[key] = value;
                    }
                }
                finally { loading = false; }
            }
        }

        /// <summary>Writes every bound entry (with its description, type, default and range) and every orphan.</summary>
        public void Save()
        {
            lock (sync)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                StringBuilder text = new();
                if (owner != null)
                {
                    text.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                    text.AppendLine("## Plugin GUID: " + owner.GUID);
                    text.AppendLine();
                }
                var all = entries.Select(e => (e.Key, Entry: e.Value, Value: e.Value.GetSerializedValue()))
                    .Concat(OrphanedEntries.Select(o => (o.Key, Entry: (ConfigEntryBase)null, Value: o.Value)));
                foreach (var group in all.GroupBy(e => e.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    text.AppendLine("[" + group.Key + "]");
                    text.AppendLine();
                    foreach (var item in group.OrderBy(e => e.Key.Key, StringComparer.Ordinal))
                    {
                        item.Entry?.WriteDescription(text);
                        text.AppendLine(item.Key.Key + " = " + item.Value);
                        text.AppendLine();
                    }
                }
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }

        /// <summary>An entry's value changed: tell the listeners and save when SaveOnConfigSet.</summary>
        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (!loading && SaveOnConfigSet) Save();
        }
    }
}
