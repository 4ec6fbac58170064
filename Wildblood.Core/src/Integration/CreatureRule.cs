using System.Linq;
using System.Runtime.Serialization;
using ZalraRia.Wildblood.Traits;

namespace ZalraRia.Wildblood.Integration;

/// The whole native execution adapter, as data. Core owns the schema and the bounded
/// per-prefab registry (its load task publishes through
/// <see cref="CreatureRuleRegistry"/>); the plugin answers the adopted native Harmony
/// seams (death resolve, loot generate) from the read-only <see cref="CreatureRuleRegistry.Snapshot"/>
/// and owns no vocabulary of its own. Absent keys and absent rules mean unchanged native
/// behavior.
[DataContract]
public sealed class CreatureRule
{
    /// The prefab object name the rule matches.
    [DataMember(Name = "prefab", IsRequired = true)]
    public string Prefab { get; private set; } = "";

    /// Traits this creature must never roll - the profile keeps its own barred bits and
    /// gains these, so no reroll and no mutator can hand them out (a boss, a daemon).
    [DataMember(Name = "never_traits", EmitDefaultValue = false)]
    internal string[] NeverTraits = default!;
    /// <summary>
    /// A null list gives 0, and a name that TryParseId rejects adds no bit. Two recognised names
    /// give their two bits ORed into one mask, so an unknown name quietly bars nothing.
    /// </summary>
    public int BarredTraits => NeverTraits?.Aggregate(0, (mask, name) =>
        Mutations.TryParseId(name, out var m) ? mask | Mutations.Bit(m) : mask) ?? 0;

    /// Aspects this creature never takes - SelectableAspects drops them from the native
    /// elite roll, the Familyless-style ranged hook (deliberately no miniboss here: the
    /// engine collapses a Visage there to the regular-miniboss name bit).
    [DataMember(Name = "excluded_aspects", EmitDefaultValue = false)]
    internal string[] ExcludedAspects = default!;
    /// <summary>
    /// The match ignores case, so "Ranged" and "ranged" are the same aspect. A null list excludes
    /// nothing.
    /// </summary>
    public bool Excludes(string aspect) =>
        ExcludedAspects != null &&
        ExcludedAspects.Any(name => string.Equals(name, aspect, System.StringComparison.OrdinalIgnoreCase));

    /// Presentation-wins: this body replaces the creature's appearance while its recorded
    /// mutation or aspect still applies (VisualPolicy.PrefabSwap). The body must be in the
    /// host's purpose-built allowlist - anything else is treated as absent.
    [DataMember(Name = "body", EmitDefaultValue = false)]
    public string Body { get; private set; } = default!;

    /// Overrides DepartureReveal's own 40m once the creature is cloaked (its cloak was never
    /// reliable at distance).
    [DataMember(Name = "cloaked_reveal", EmitDefaultValue = false)]
    public int? CloakedReveal { get; private set; }

    /// <summary>
    /// These flags default to false, and EmitDefaultValue = false leaves a false flag out of the
    /// serialized rule.
    /// </summary>
    [DataMember(Name = "boss", EmitDefaultValue = false)] public bool Boss { get; private set; }
    [DataMember(Name = "mini_boss", EmitDefaultValue = false)] public bool MiniBoss { get; private set; }

    /// Kill credit only: max thrall egg, none of the absolute boss hand-rules.
    [DataMember(Name = "worthless", EmitDefaultValue = false)] public bool Worthless { get; private set; }

    /// <summary>
    /// Like the flags above, false is never written, so the snapshot only carries flags that are
    /// set.
    /// </summary>
    [DataMember(Name = "never_devoured", EmitDefaultValue = false)] public bool NeverDevoured { get; private set; }
}

/// The bounded, serialized registry of data rules (Delve's deprecated lookup direction,
/// now native): the same bounds and the same contract shape as the per-creature stats,
/// with no compatibility path - a peer without Wildblood Core matches nothing, equal
/// inert for everyone.
public sealed class CreatureRuleRegistry
{
    /// <summary>
    /// Keys are compared by exact bytes, so two prefab names that differ only in case are two
    /// separate rules and count twice toward the 256 cap.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, CreatureRule> local =
        new(System.StringComparer.Ordinal);

    /// The inert-safe snapshot: a valid JSON array of every bounded rule ("[]" when empty).
    public string Snapshot { get; private set; } = CreatureRulesContract.Snapshot([]);

    /// Validate ONE file's rules and publish its snapshot - the whole file or none, each
    /// rule a distinct prefab, at most 256 in all. Returns success.
    public bool Register(string prefab, string json)
    {
        // An unreadable rule is refused. Once 256 prefabs are held, a new prefab is refused, but
        // replacing a prefab already held is still allowed at the cap.
        if (!CreatureRulesContract.TryRead(prefab, json, out var rule) ||
            (!local.ContainsKey(prefab) && local.Count >= CreatureRulesContract.MaximumEntries))
            return false;
        // Serialize the candidate FIRST: the byte budget is the serialized one (the
        // multi-rule total included), enforced where the value is cheap.
        string snapshot = CreatureRulesContract.Snapshot(
            local.Values.Where(r => r.Prefab != prefab).Append(rule));
        // The 65536-byte limit applies to the UTF-8 size of the whole combined snapshot, not to
        // each rule. When it is exceeded, neither local nor Snapshot changes.
        if (System.Text.Encoding.UTF8.GetByteCount(snapshot) > CreatureRulesContract.MaximumBytes)
            return false;
        // Both are written only after every check passes, so local and Snapshot always describe
        // the same set of rules.
        local[prefab] = rule;
        Snapshot = snapshot;
        return true;
    }
}
