/*
 * Serves a BepInEx-style Bind API from existing Wildblood settings instead of creating new config
 * entries. Bind maps a native key to one WildbloodSetting through special cases, a rename table or
 * a normalized-key match, and throws when no single setting fits. The returned NativeEntry reads
 * the live value through Read on every access. Its SettingChanged subscriptions become relays on
 * the backing ConfigFile that fire only for that entry, and the handlers map remembers each relay
 * so removal and Dispose can detach it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Integration;
using ZalraRia.Wildblood.Runtime;
using ZalraRia.Wildblood.Traits;

namespace ZalraRia.Wildblood.Adopted.Config {
    public sealed class NativeEntry<T> {
        readonly Func<T> read;
        readonly Action<EventHandler, bool> subscribe;
        internal NativeEntry(Func<T> read, Action<EventHandler, bool> subscribe) {
            this.read = read; this.subscribe = subscribe;
        }
        /// <summary>
        /// Value is not cached; each get calls the read delegate, so it follows later setting
        /// changes.
        /// </summary>
        public T Value { get { return read(); } }
        /// <summary>
        /// Null when the backing entry is not of type T, for example a float read over an int
        /// setting.
        /// </summary>
        public ConfigEntry<T> Raw { get; internal set; }
        public event EventHandler SettingChanged { add { subscribe(value, true); } remove { subscribe(value, false); } }
    }

    public sealed class NativeConfiguration : IDisposable {
        readonly WildbloodConfig settings;
        /// <summary>
        /// Keyed by backing entry and caller handler, mapping to the relay actually attached to the
        /// ConfigFile.
        /// </summary>
        readonly Dictionary<Tuple<ConfigEntryBase, EventHandler>, EventHandler<SettingChangedEventArgs>> handlers = new Dictionary<Tuple<ConfigEntryBase, EventHandler>, EventHandler<SettingChangedEventArgs>>();

        public NativeConfiguration(WildbloodConfig settings) {
            if (settings == null) { throw new ArgumentNullException("settings"); }
            this.settings = settings;
        }

        static string Key(string value) {
            // Keeps letters and digits only, lowercased: "Boss hints" becomes "bosshints", so
            // native keys match settings that differ only in spacing, case or punctuation.
            return new string(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        }

        /// <summary>
        /// The default value and description are ignored; values always come from the existing
        /// settings.
        /// </summary>
        public NativeEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
            return Bind<T>(section, key);
        }

        public NativeEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description) {
            return Bind<T>(section, key);
        }

        NativeEntry<T> Bind<T>(string section, string key) {
            // Reads the logging switch directly; the subscribe delegate does nothing, so
            // SettingChanged never fires for this entry and Raw stays null.
            if (key == "Log diagnostics") {
                return new NativeEntry<T>(delegate {
                    return (T)(object)CyribexLogging.Enabled("com.cyribex.wildblood", LogSeverity.Info);
                }, delegate {});
            }
            const string suffix = " star color";
            // A key of the form "<name> star color" selects that mutation's color from the parsed
            // palette string, with the name parsed case-insensitively; change events come from the
            // whole Palette entry, so any palette edit notifies every star-color entry.
            if (key.EndsWith(suffix, StringComparison.Ordinal)) {
                string name = key.Substring(0, key.Length - suffix.Length);
                Mutation mutation;
                if (!Enum.TryParse(name, true, out mutation)) {
                    throw new InvalidOperationException("Unknown native palette mutation: " + name);
                }
                return Entry(WildbloodSettings.Display.Palette, delegate {
                    return (T)(object)MutationPalette.Parse(settings.Get(WildbloodSettings.Display.Palette))[mutation];
                });
            }
            WildbloodSetting spec;
            // Native keys whose names differ from their Wildblood setting; both icon-size keys
            // share one setting.
            switch (key) {
            case "Stolen item icon size":
            case "Devoured creature icon size":
                spec = WildbloodSettings.Display.IconSize; break;
            case "Boss damage board":
                spec = WildbloodSettings.Bosses.DamageBoard; break;
            case "Boss damage board seconds":
                spec = WildbloodSettings.Display.DamageBoardSeconds; break;
            case "Show world tier under minimap":
                spec = WildbloodSettings.Display.ShowKarmaUnderMinimap; break;
            case "Boss hints":
                spec = WildbloodSettings.Display.BossHints; break;
            default:
                // Fallback match by normalized key over all settings; the section only appears in
                // the error, and zero or several matches throw at bind time.
                WildbloodSetting[] matches = WildbloodSettings.All.Where(delegate(WildbloodSetting row) {
                    return Key(row.Key) == Key(key);
                }).ToArray();
                if (matches.Length != 1) {
                    throw new InvalidOperationException("Unmapped or ambiguous native Wildblood setting: " + section + "/" + key);
                }
                spec = matches[0]; break;
            }
            return Entry(spec, delegate { return Read<T>(spec); });
        }

        T Read<T>(WildbloodSetting spec) {
            object value;
            // A string setting can serve a KeyboardShortcut and an int setting is widened to
            // float; otherwise the setting's type must be exactly T, and a mismatch throws only
            // when Value is read.
            if (typeof(T) == typeof(KeyboardShortcut) && spec is WildbloodSetting<string>) {
                value = settings.Shortcut((WildbloodSetting<string>)spec);
            } else if (typeof(T) == typeof(float) && spec is WildbloodSetting<int>) {
                value = (float)settings.Get((WildbloodSetting<int>)spec);
            } else if (spec is WildbloodSetting<T>) {
                value = settings.Get((WildbloodSetting<T>)spec);
            } else {
                throw new InvalidOperationException("Native Wildblood setting type mismatch: " + spec.Id);
            }
            if (value is bool) {
                bool active = (bool)value;
                // The display boss-hints switch also requires the Bosses BossHints setting to be
                // on.
                if (spec == WildbloodSettings.Display.BossHints) {
                    active = active && settings.Get(WildbloodSettings.Bosses.BossHints);
                }
                // Display and Recap switches, and the damage board, stay off until native rules
                // are ready, UI is allowed and the module is active: Recap for Recap, Display for
                // Display, Bosses for the damage board.
                if (spec.Section == "10 - Display" || spec.Section == "11 - Recap"
                 || spec == WildbloodSettings.Bosses.DamageBoard) {
                    active = active && Wildblood.Runtime.Plugin.NativeRulesReady && Wildblood.Runtime.Plugin.AllowsUi
                           && WildbloodModules.Active(spec.Section == "11 - Recap"
                           ? WildbloodModule.Recap : spec.Section == "10 - Display" ? WildbloodModule.Display : WildbloodModule.Bosses);
                }
                value = active;
            }
            return (T)value;
        }

        NativeEntry<T> Entry<T>(WildbloodSetting spec, Func<T> read) {
            ConfigEntryBase actual = settings.Entry(spec);
            return new NativeEntry<T>(read, delegate(EventHandler handler, bool add) {
                Tuple<ConfigEntryBase, EventHandler> key = Tuple.Create(actual, handler);
                // Adding the same handler twice attaches one relay; removing an unknown handler
                // does nothing.
                if (add && !handlers.ContainsKey(key)) {
                    EventHandler<SettingChangedEventArgs> relay = delegate(object sender, SettingChangedEventArgs args) {
                        // Filters by reference because the ConfigFile raises SettingChanged for
                        // all of its entries.
                        if (args.ChangedSetting == actual) {
                            handler(sender, args);
                        }
                    };
                    actual.ConfigFile.SettingChanged += relay;
                    handlers.Add(key, relay);
                } else {
                    EventHandler<SettingChangedEventArgs> relay;
                    if (!add && handlers.TryGetValue(key, out relay)) {
                        actual.ConfigFile.SettingChanged -= relay;
                        handlers.Remove(key);
                    }
                }
            }) { Raw = actual as ConfigEntry<T> };
        }

        /// <summary>
        /// Detaches every relay still registered; entries already handed out keep reading values
        /// but get no change events unless subscribed again.
        /// </summary>
        public void Dispose() {
            foreach (var pair in handlers) {
                pair.Key.Item1.ConfigFile.SettingChanged -= pair.Value;
            }
            handlers.Clear();
        }
    }
}
