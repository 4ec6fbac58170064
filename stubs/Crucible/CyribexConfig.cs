// Stands in for the framework's config binding on top of BepInEx (Crucible's CyribexConfig,
// ConfigDependency and the amendment result): entries are bound in the product's ConfigFile, the
// value in force follows CyribexAuthority, and only a side allowed to write may amend.
using System;
using BepInEx.Configuration;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>A setting that only matters while another one allows it; kept in the description's tags.</summary>
    public sealed class ConfigDependency
    {
        private readonly Func<bool> available;
        private readonly Func<string> reason;
        public ConfigDependency(Func<bool> available, Func<string> reason) { this.available = available; this.reason = reason; }
        public bool Available => available == null || available();
        public string Reason => reason?.Invoke() ?? "";
    }

    public readonly struct ConfigAmendment
    {
        public bool Applied { get; }
        internal ConfigAmendment(bool applied) { Applied = applied; }
    }

    public static class CyribexConfig
    {
        public static ConfigEntry<T> Bind<T>(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description, ConfigScope scope)
        {
            return file.Bind(section, key, defaultValue, description);
        }

        /// <summary>A cheat binds with its safe value as the default.</summary>
        public static ConfigEntry<T> BindCheat<T>(ConfigFile file, string section, string key, T safe, string description, AcceptableValueBase acceptable)
        {
            return file.Bind(section, key, safe, new ConfigDescription(description, acceptable));
        }

        /// <summary>An entry no settings screen shows: a carrier the authority fills.</summary>
        public static ConfigEntry<T> BindHidden<T>(this ConfigFile file, string section, string key, T defaultValue, string description, ConfigScope scope, AcceptableValueBase acceptable = null)
        {
            return file.Bind(section, key, defaultValue, new ConfigDescription(description, acceptable));
        }

        /// <summary>
        /// The value in force: the peer's own for Local, the entry's value where this peer is the
        /// authority, otherwise the fallback until the authority's value is known.
        /// </summary>
        public static T Effective<T>(ConfigEntry<T> entry, string product, ConfigScope scope, T fallback, bool hidden = false)
        {
            if (entry == null) return fallback;
            if (scope == ConfigScope.Local) return entry.Value;
            AuthorityDecision decision = CyribexAuthority.Decide(product, scope);
            return decision.ProductActive && decision.Source == ConfigValueSource.Local ? entry.Value : fallback;
        }

        /// <summary>Writes value where this side may write without a server amendment.</summary>
        public static ConfigAmendment Amend<T>(ConfigEntry<T> entry, string product, ConfigScope scope, T value, string note = null, bool hidden = false)
        {
            AuthorityDecision decision = CyribexAuthority.Decide(product, scope, true);
            if (entry == null || !decision.Allowed || decision.RequiresServerAmendment) return new ConfigAmendment(false);
            entry.Value = value;
            return new ConfigAmendment(true);
        }
    }
}
