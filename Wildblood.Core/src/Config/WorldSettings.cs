/*
 * Builds a save-wide key for each World-scope setting and resolves the setting's value. Parsable
 * world text wins, then a config value, then the setting's default. World and config values pass
 * through the setting's Normalize before they are returned.
 */
using System;
using System.Text;

namespace ZalraRia.Wildblood.Config;

public static class WorldSettings
{
    public const string KeyPrefix = "mw.wildblood.";

    // One global namespace per World-scope setting. Keys are durable once a
    // save exists: renaming a setting intentionally opts that save out of its
    // override rather than reinterpreting another setting's bytes.
    public static string Key(WildbloodSetting setting)
    {
        if (setting == null) throw new ArgumentNullException(nameof(setting));
        if (setting.Scope != SettingScope.World) throw new ArgumentException($"{setting.Id} is not a World setting.", nameof(setting));
        string section = setting.Section;
        // Drops any "prefix - " part of the section. Section "2 - Bosses" with key "Star Boost"
        // gives "mw.wildblood.bosses.star_boost".
        int separator = section.IndexOf(" - ", StringComparison.Ordinal);
        if (separator >= 0) section = section.Substring(separator + 3);
        return KeyPrefix + Slug(section) + "." + Slug(setting.Key);
    }

    /// <summary>
    /// The nullable config value counts as present only when HasValue is true.
    /// </summary>
    public static (T Value, ValueSource Source) Resolve<T>(WildbloodSetting<T> setting, string worldText, T? configValue) where T : struct
        => ResolveCore(setting, worldText, configValue.HasValue, configValue.GetValueOrDefault());

    /// <summary>
    /// Only null means no config value, so an empty string still counts as one.
    /// </summary>
    public static (string Value, ValueSource Source) ResolveText(WildbloodSetting<string> setting, string worldText, string configValue)
        => ResolveCore(setting, worldText, configValue != null, configValue);

    private static (T Value, ValueSource Source) ResolveCore<T>(WildbloodSetting<T> setting, string worldText, bool hasConfig, T configValue)
    {
        if (setting == null) throw new ArgumentNullException(nameof(setting));
        // World text that fails to parse falls through to config instead of raising an error.
        if (worldText != null && TryParse(worldText, out T parsed))
            return (setting.Normalize(parsed), ValueSource.World);
        if (hasConfig)
            return (setting.Normalize(configValue), ValueSource.Config);
        // The default is returned as is, without Normalize.
        return (setting.Default, ValueSource.Default);
    }

    /// <summary>
    /// text must not be null, since Trim is called on it. Supported types are string, bool, int,
    /// float and enums, and any other T returns false.
    /// </summary>
    public static bool TryParse<T>(string text, out T value)
    {
        value = default;
        string raw = text.Trim();
        object parsed = null;
        if (typeof(T) == typeof(string))
            parsed = raw;
        else if (typeof(T) == typeof(bool))
        {
            if (bool.TryParse(raw, out bool b)) parsed = b;
        }
        else if (typeof(T) == typeof(int))
        {
            if (int.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int i))
                parsed = i;
        }
        else if (typeof(T) == typeof(float))
        {
            if (float.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float f))
                parsed = f;
        }
        else if (typeof(T).IsEnum && raw.Length > 0 && !char.IsDigit(raw[0]) && raw[0] != '-')
        {
            try { parsed = Enum.Parse(typeof(T), raw, true); }
            catch (ArgumentException) { parsed = null; }
            if (parsed != null && !Enum.IsDefined(typeof(T), parsed))
                parsed = null;
        }
        if (parsed == null) return false;
        // parsed holds a boxed value of exactly T, so the cast unboxes it.
        value = (T)parsed;
        return true;
    }

    private static string Slug(string text)
    {
        var result = new StringBuilder();
        string lower = text.Trim().ToLowerInvariant();
        // The text is lower-cased and trimmed, and every char that is not a letter or digit
        // becomes '_'.
        foreach (char c in lower)
            result.Append(char.IsLetterOrDigit(c) ? c : '_');
        return result.ToString();
    }
}
