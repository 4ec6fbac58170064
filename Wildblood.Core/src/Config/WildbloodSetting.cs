using System;
using System.Collections.Generic;

namespace ZalraRia.Wildblood.Config;

/// <summary>
/// A setting as the view and the commands see it: its place, its scope, and itself.
/// One instance per setting — the same reference is the host entry, the view's field
/// and the config command's value.
/// </summary>
public abstract class WildbloodSetting
{
    private protected WildbloodSetting(
        string section,
        string key,
        SettingScope scope,
        string description,
        IReadOnlyList<string> choices)
    {
        // Untrimmed names would make Id differ from what users type, so both parts must already be
        // trimmed.
        if (string.IsNullOrWhiteSpace(section) || section.Trim() != section)
            throw new ArgumentException("Expected a trimmed section name.", nameof(section));
        if (string.IsNullOrWhiteSpace(key) || key.Trim() != key)
            throw new ArgumentException("Expected a trimmed key.", nameof(key));
        // A cast integer outside the enum would make every scope check fall through, so it is
        // refused here.
        if (!Enum.IsDefined(typeof(SettingScope), scope))
            throw new ArgumentException("Unknown scope.", nameof(scope));
        if (string.IsNullOrWhiteSpace(description))
            throw new ArgumentException("Expected a description.", nameof(description));
        Section = section;
        Key = key;
        Scope = scope;
        Description = description;
        // A null list becomes the shared empty one, so readers never need a null check.
        Choices = choices ?? NoChoices;
    }
    private static readonly IReadOnlyList<string> NoChoices = Array.Empty<string>();

    public string Section { get; }
    public string Key { get; }
    public string Id => Section + "." + Key;
    public SettingScope Scope { get; }
    public string Description { get; }

    /// <summary>The member names an enum setting accepts; empty for everything else.</summary>
    public IReadOnlyList<string> Choices { get; }

    public abstract Type ValueType { get; }
    public abstract object DefaultValue { get; }

    /// <summary>The cheat's safe value; <c>null</c> for settings that are no cheat.</summary>
    public abstract object SafeValue { get; }

    /// <summary>The smallest and biggest accepted value; <c>null</c> where there is no range.</summary>
    public abstract object Minimum { get; }
    public abstract object Maximum { get; }
    public abstract object NormalizeBoxed(object value);

    public override string ToString() => Id + " (" + Scope + ")";

    /// <summary>Factory for toggles and cheats.</summary>
    public static WildbloodSetting<bool> Toggle(
        string section,
        string key,
        bool defaultValue,
        SettingScope scope,
        string description,
        bool? safe = null) =>
        new WildbloodSetting<bool>(section, key, scope, description, defaultValue, safe, default, static v => v);

    /// <summary>Factory for whole numbers, clamped into the range.</summary>
    public static WildbloodSetting<int> Integer(
        string section,
        string key,
        int defaultValue,
        int min,
        int max,
        SettingScope scope,
        string description)
    {
        // Math.Min(max, Math.Max(min, v)) with min above max would always return max, hiding the
        // mistake.
        if (min > max) throw new ArgumentException("Minimum above maximum.", nameof(min));
        return new WildbloodSetting<int>(section, key, scope, description, defaultValue, null, (min, max),
            v => Math.Min(max, Math.Max(min, v)));
    }

    /// <summary>Factory for numbers, clamped into the range; NaN and infinity mean the default.</summary>
    public static WildbloodSetting<float> Number(
        string section,
        string key,
        float defaultValue,
        float min,
        float max,
        SettingScope scope,
        string description)
    {
        // The negated form also rejects NaN bounds, which fail every comparison. Example: a range
        // of 0 to 10 turns 12.5 into 10 and NaN into the default.
        if (!(min <= max) || float.IsInfinity(min) || float.IsInfinity(max))
            throw new ArgumentException("Expected a finite range.", nameof(min));
        return new WildbloodSetting<float>(section, key, scope, description, defaultValue, null, (min, max),
            v => float.IsNaN(v) || float.IsInfinity(v) ? defaultValue : Math.Min(max, Math.Max(min, v)));
    }

    /// <summary>Factory for choices over an enum, whose members are read back by name.</summary>
    public static WildbloodSetting<TEnum> Choice<TEnum>(
        string section,
        string key,
        TEnum defaultValue,
        SettingScope scope,
        string description)
        where TEnum : struct, Enum =>
        new WildbloodSetting<TEnum>(section, key, scope, description, defaultValue, null, default,
            v => Enum.IsDefined(typeof(TEnum), v) ? v : defaultValue, Enum.GetNames(typeof(TEnum)));

    /// <summary>
    /// Factory for free text; the rule decides what text means — callers keep a canonical
    /// reading and a display wording apart exactly as they do by hand.
    /// </summary>
    public static WildbloodSetting<string> Text(
        string section,
        string key,
        string defaultValue,
        SettingScope scope,
        string description,
        Func<string, string> normalize)
    {
        if (normalize is null) throw new ArgumentNullException(nameof(normalize));
        return new WildbloodSetting<string>(section, key, scope, description, defaultValue, null, default, normalize);
    }
}

/// <summary>
/// The typed core: one normalize, whether the config file is edited or a command is
/// typed. A cheat is a static condition — its default and its safe value are the same
/// at load and at run.
/// </summary>
public sealed class WildbloodSetting<T> : WildbloodSetting
{
    private readonly Func<T, T> normalize;
    private readonly bool hasSafe;
    private readonly (T Min, T Max)? range;

    internal WildbloodSetting(
        string section,
        string key,
        SettingScope scope,
        string description,
        T defaultValue,
        object safe,
        (T Min, T Max)? range,
        Func<T, T> normalize,
        IReadOnlyList<string> choices = null)
        : base(section, key, scope, description, choices)
    {
        // Checked before the default test below, which calls normalize.
        this.normalize = normalize ?? throw new ArgumentNullException(nameof(normalize));
        this.range = range;
        // Every later value passes through normalize, so a default it would change could never be
        // read back as itself.
        if (!EqualityComparer<T>.Default.Equals(normalize(defaultValue), defaultValue))
            throw new ArgumentException(Id + ": the default is outside its own rule.", nameof(defaultValue));
        Default = defaultValue;
        if (scope == SettingScope.Cheat)
        {
            if (safe is null)
                throw new ArgumentException(Id + ": a cheat needs a safe value.", nameof(safe));
            // Off by default and locked must be the same state; otherwise a fresh config would
            // enable the cheat.
            if (!EqualityComparer<T>.Default.Equals(defaultValue, (T)safe))
                throw new ArgumentException(Id + ": a cheat must default to its safe value.", nameof(defaultValue));
            Safe = (T)safe;
            hasSafe = true;
        }
        else
        {
            if (safe is not null) throw new ArgumentException(Id + ": only cheats have a safe value.", nameof(safe));
            // Non-cheats still fill Safe so the typed property is never unset, but SafeValue
            // reports null for them.
            Safe = defaultValue;
        }
    }

    public T Default { get; }
    public T Safe { get; }
    public T Normalize(T value) => normalize(value);

    public override Type ValueType => typeof(T);
    public override object DefaultValue => Default;
    public override object SafeValue => hasSafe ? Safe : null;
    public override object Minimum => range is { } r ? r.Min : null;
    public override object Maximum => range is { } r ? r.Max : null;

    /// <summary>
    /// A value of the wrong type, including null, falls back to the default instead of throwing, so
    /// a bad file or command entry cannot break loading.
    /// </summary>
    public override object NormalizeBoxed(object value) => value is T typed ? Normalize(typed) : Default;
}
