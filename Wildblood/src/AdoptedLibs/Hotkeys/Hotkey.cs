using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Wildblood.AdoptedLibs.Hotkeys;

/// <summary>A bound keyboard shortcut read as a gameplay key press.</summary>
public static class Hotkey
{
    /// <summary>
    /// True on the frame the shortcut goes down while gameplay has input; an unbound entry never
    /// fires.
    /// </summary>
    public static bool Pressed(ConfigEntry<KeyboardShortcut> entry)
        => entry != null && MeadworksInput.Pressed(entry.Value, InputContext.Gameplay);
}
