using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace ZalraRia.Wildblood.AdoptedLibs.Hotkeys;

/// <summary>Short names of shortcuts for notices, like "Ctrl+F7".</summary>
public static class KeyNames
{
    /// <summary>Empty when no key is bound.</summary>
    public static string Short(KeyboardShortcut shortcut)
    {
        if (shortcut.MainKey == KeyCode.None) return "";
        return string.Join("+", shortcut.Modifiers.Append(shortcut.MainKey).Select(Name));
    }

    /// <summary>
    /// Left and right keys share one name, "Control" reads "Ctrl" and the digit row drops
    /// "Alpha": LeftControl is "Ctrl", Alpha1 is "1".
    /// </summary>
    private static string Name(KeyCode key)
    {
        string name = key.ToString();
        if (name.StartsWith("Left")) name = name.Substring(4);
        else if (name.StartsWith("Right")) name = name.Substring(5);
        if (name.Length == 6 && name.StartsWith("Alpha")) name = name.Substring(5);
        return name == "Control" ? "Ctrl" : name;
    }
}
