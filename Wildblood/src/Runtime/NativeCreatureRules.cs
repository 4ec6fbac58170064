/*
 * Keeps per-prefab creature rules, syncs them through a hidden config entry, and serves them to
 * the rest of the mod through static lookups. Register adds a rule to the local registry and calls
 * Tick, which also runs when the carrier setting changes. When allowed, Tick writes the local
 * snapshot into the carrier, then reads the effective value, parses it and swaps the rule map,
 * calling invalidate on each change. Lookups return rules only while Available holds, through the
 * latest constructed Instance.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Wildblood.Adopted.Rules;
using ZalraRia.Wildblood.Integration;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Wildblood.Runtime;

internal sealed class NativeCreatureRules : IDisposable
{
    private readonly ConfigEntry<string> carrier;
    private readonly ConfigFile config;
    private readonly ZalraRia.Wildblood.Integration.CreatureRuleRegistry local = new();
    private readonly Action invalidate;
    private IReadOnlyDictionary<string, CreatureRule> effective = Empty();
    /// <summary>
    /// Carrier value currently parsed into effective; empty means no rules are applied.
    /// </summary>
    private string applied = "";
    /// <summary>
    /// Session generation last seen by Tick; a mismatch resets the rules, and Available requires a
    /// match.
    /// </summary>
    private long generation = -1;
    private bool disposed;
    internal static NativeCreatureRules Instance { get; private set; }

    private static IReadOnlyDictionary<string, CreatureRule> Empty() => new Dictionary<string, CreatureRule>(StringComparer.Ordinal);

    internal NativeCreatureRules(ConfigFile config, ProductRegistration registration, Action invalidate)
    {
        this.config = config;
        this.invalidate = invalidate;
        // Saving on set is switched off while binding the entry, and the finally restores the
        // previous setting even if binding throws.
        bool previous = config.SaveOnConfigSet;
        config.SaveOnConfigSet = false;
        try
        {
            carrier = CyribexConfig.BindHidden(config, "Cyribex", "CreatureDefaultsSnapshot", "", "Optional creature defaults snapshot, managed by Wildblood.", ConfigScope.Product, null);
        }
        finally
        {
            config.SaveOnConfigSet = previous;
        }

        registration.AddCapability("cyribex.creatures.rules", CreatureRulesContract.Version, new Func<string, string, bool>(Register));
        config.SettingChanged += Changed;
        Instance = this;
    }

    private bool Register(string prefab, string json)
    {
        // Fails without changing state when disposed, not ready, or rejected by the registry;
        // otherwise Tick publishes and applies the new rule at once.
        if (disposed || !Plugin.Ready || !local.Register(prefab, json))
        {
            return false;
        }
        Tick();
        return true;
    }

    private void Changed(object sender, SettingChangedEventArgs args)
    {
        if (ReferenceEquals(args.ChangedSetting, carrier))
        {
            Tick();
        }
    }

    internal void Tick()
    {
        if (disposed)
        {
            return;
        }
        SessionSnapshot session = CruciblePlugin.Session;
        // A new session generation discards the previous session's rules before anything else
        // runs.
        if (generation != session.Generation)
        {
            generation = session.Generation;
            Reset();
        }
        ConfigBlockReason reason = default;
        if (!Plugin.Ready || session.Role == SessionRole.None || !session.AuthorityReady || !CyribexAuthority.ProductActive("com.cyribex.wildblood", out reason))
        {
            Reset();
            return;
        }

        AuthorityDecision decision = CyribexAuthority.Decide("com.cyribex.wildblood", ConfigScope.Product, true);
        // This instance writes its local snapshot into the carrier only on a direct allow; if that
        // write is not applied, Tick stops and keeps the current rules.
        if (decision.Allowed && !decision.RequiresServerAmendment)
        {
            string desired = local.Snapshot;
            if (carrier.Value != desired && !CyribexConfig.Amend(carrier, "com.cyribex.wildblood", ConfigScope.Product, desired).Applied)
            {
                return;
            }
        }

        string value = CyribexConfig.Effective(carrier, "com.cyribex.wildblood", ConfigScope.Product, "", true);
        // An unchanged value skips reparsing and invalidation, so repeated Ticks are cheap.
        if (value == applied)
        {
            return;
        }
        if (value.Length == 0)
        {
            Reset();
            return;
        }
        // An unparsable value keeps the previous rules and leaves applied unchanged, so the same
        // value is parsed again on each later Tick.
        if (!CreatureRulesContract.TrySnapshot(value, out IReadOnlyDictionary<string, CreatureRule> snapshot))
        {
            return;
        }
        effective = snapshot;
        applied = value;
        invalidate();
    }

    private void Reset()
    {
        // Already empty, so invalidate is not called again.
        if (applied.Length == 0 && effective.Count == 0)
        {
            return;
        }
        effective = Empty();
        applied = "";
        invalidate();
    }

    internal static void Project(RuleSet rules)
    {
        NativeCreatureRules instance = Instance;
        if (instance == null || !instance.Available)
        {
            return;
        }
        foreach (KeyValuePair<string, CreatureRule> entry in instance.effective)
        {
            // Replaces any default already present for the same prefab.
            rules.CreatureDefaults[entry.Key] = entry.Value;
        }
    }

    private bool Available
    {
        get
        {
            ConfigBlockReason reason = default;
            // Same gate as Tick plus a generation match, so rules from an older session are not
            // served before Tick resets them.
            return !disposed && Plugin.Ready
                && generation == CruciblePlugin.Session.Generation
                && CruciblePlugin.Session.Role != SessionRole.None
                && CruciblePlugin.Session.AuthorityReady
                && CyribexAuthority.ProductActive("com.cyribex.wildblood", out reason);
        }
    }

    internal static CreatureRule Find(string prefab)
    {
        return Instance?.Available == true && Instance.effective.TryGetValue(prefab, out CreatureRule rule) ? rule : null;
    }

    internal static CreatureRule Find(Character creature) => Find(Utils.GetPrefabName(creature.gameObject));
    /// <summary>
    /// The game's own boss flag or a rule's Boss flag is enough.
    /// </summary>
    internal static bool IsBoss(Character creature) => creature.IsBoss() || Find(creature)?.Boss == true;
    /// <summary>
    /// Gives 0 when no rule is available.
    /// </summary>
    internal static int Barred(string prefab) => Find(prefab)?.BarredTraits ?? 0;

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        config.SettingChanged -= Changed;
        // Reset calls invalidate so dependents drop the rules; Instance is cleared only if it
        // still points here, leaving a newer instance in place.
        Reset();
        if (ReferenceEquals(Instance, this))
        {
            Instance = null;
        }
    }
}
