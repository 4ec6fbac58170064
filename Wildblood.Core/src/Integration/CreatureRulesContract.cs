/*
 * Checks per-creature rule records and converts them to and from JSON with
 * DataContractJsonSerializer. TryRead accepts one rule only when its prefab matches the one asked
 * for. Snapshot writes a version-1 bundle sorted by prefab, and TrySnapshot reads such a bundle
 * back into an ordinal-keyed map. Both readers share the Valid checks and turn any parse exception
 * into false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using ZalraRia.Wildblood;
using ZalraRia.Wildblood.Bosses;
using ZalraRia.Wildblood.Traits;

namespace ZalraRia.Wildblood.Integration;

public static class CreatureRulesContract
{
    public const string Id = "cyribex.creatures.rules";

    public static readonly Version Version = new Version(1, 0);

    public const int MaximumBytes = 65_536;

    public const int MaximumEntries = 256;

    public static bool TryRead(string prefab, string json, out CreatureRule rule)
    {
        rule = null;
        // This cap counts characters, not bytes, and is separate from MaximumBytes.
        if (!ValidName(prefab) || json == null || json.Length > 4096)
            return false;
        try
        {
            var parsed = Read<CreatureRule>(json);
            if (parsed == null || parsed.Prefab != prefab || !Valid(parsed))
                return false;
            rule = parsed;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Ordinal sorting makes the same rule set always give the same text; rules are written without
    /// passing through Valid.
    /// </summary>
    public static string Snapshot(IEnumerable<CreatureRule> rules) =>
        Write(new Bundle { Version = 1, Rules = rules.OrderBy(r => r.Prefab, StringComparer.Ordinal).ToArray() });

    public static bool TrySnapshot(string json, out IReadOnlyDictionary<string, CreatureRule> rules)
    {
        // Set before any check, so a false result still leaves an empty map rather than null.
        rules = new Dictionary<string, CreatureRule>(StringComparer.Ordinal);
        // The cheap Length test runs first: every char encodes to at least one byte, so a string
        // too long in chars is also too long in bytes.
        if (json == null || json.Length > MaximumBytes || Encoding.UTF8.GetByteCount(json) > MaximumBytes)
            return false;
        try
        {
            var parsed = Read<Bundle>(json);
            if (parsed == null || parsed.Version != 1 || parsed.Rules == null || parsed.Rules.Length > MaximumEntries)
                return false;
            var values = new Dictionary<string, CreatureRule>(StringComparer.Ordinal);
            foreach (var rule in parsed.Rules)
            {
                // One null, invalid or duplicate rule rejects the whole bundle rather than
                // skipping that entry.
                if (rule == null || !Valid(rule) || values.ContainsKey(rule.Prefab))
                    return false;
                values.Add(rule.Prefab, rule);
            }
            rules = values;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Body must be null, "large" or "small" (case-sensitive), and CloakedReveal 0 to 60 inclusive.
    /// The final aspect check rejects numeric text: Enum.TryParse accepts "1", but the parsed
    /// value's ToString is the member name, so the two strings differ.
    /// </summary>
    static bool Valid(CreatureRule rule)
    {
        return ValidName(rule.Prefab) &&
               (rule.Body == null || rule.Body == "large" || rule.Body == "small") &&
               (!rule.CloakedReveal.HasValue || (rule.CloakedReveal.Value >= 0 && rule.CloakedReveal.Value <= 60)) &&
               Names(rule.NeverTraits, name => Mutations.TryParseId(name, out _)) &&
               Names(rule.ExcludedAspects, name => Enum.TryParse<Aspect>(name, true, out var aspect) && Enum.IsDefined(typeof(Aspect), aspect) && aspect != Aspect.None && string.Equals(name, aspect.ToString(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a null array passes, while a present one needs at most
    /// 32 non-empty names of up to 32 chars each.
    /// </summary>
    static bool Names(string[] names, Func<string, bool> valid) =>
        names == null || names.Length <= 32 && names.All(name => !string.IsNullOrEmpty(name) && name.Length <= 32 && valid(name));

    static bool ValidName(string name) =>
        !string.IsNullOrEmpty(name) && name.Length <= 128 && name.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.');

    internal static T Read<T>(string json) where T : class
    {
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
        return new DataContractJsonSerializer(typeof(T)).ReadObject(stream) as T;
    }

    internal static string Write<T>(T value)
    {
        using var stream = new MemoryStream();
        new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// IsRequired makes a missing version or rules member throw while reading, which the readers
    /// turn into false.
    /// </summary>
    [DataContract]
    sealed class Bundle
    {
        [DataMember(Name = "version", IsRequired = true)]
        public int Version;
        [DataMember(Name = "rules", IsRequired = true)]
        public CreatureRule[] Rules = Array.Empty<CreatureRule>();
    }
}
