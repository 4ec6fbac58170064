using System;
using System.Collections.Generic;
using HarmonyLib;

namespace ZalraRia.Wildblood.AdoptedLibs.WindowInput;

/// <summary>
/// Makes the mod's own windows count as open game windows: while one is open the game holds its
/// gameplay input, and the game's menu key closes the windows before it opens the menu.
/// </summary>
public static class GameWindow
{
    private static readonly List<(Func<bool> IsOpen, Action Close)> windows = new();
    private static bool installed;

    public static void Install(Harmony harmony)
    {
        if (installed) return;
        installed = true;
        harmony.Patch(AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.IsVisible)),
            postfix: new HarmonyMethod(typeof(GameWindow), nameof(VisiblePostfix)));
        harmony.Patch(AccessTools.Method(typeof(Menu), "Show"),
            prefix: new HarmonyMethod(typeof(GameWindow), nameof(MenuPrefix)));
    }

    public static void Add(Func<bool> isOpen, Action close) => windows.Add((isOpen, close));

    private static bool AnyOpen()
    {
        foreach (var window in windows)
            if (window.IsOpen()) return true;
        return false;
    }

    private static void VisiblePostfix(ref bool __result)
    {
        if (!__result) __result = AnyOpen();
    }

    /// <summary>Closes the open windows instead of opening the menu.</summary>
    private static bool MenuPrefix()
    {
        if (!AnyOpen()) return true;
        foreach (var window in windows)
            if (window.IsOpen()) window.Close();
        return false;
    }
}
