/*
 * Adds the recap and lore rows to the shared menu once UI is allowed, and removes them at
 * shutdown. Tick registers each row at most once and keeps the returned handle. Shutdown disposes
 * both handles and clears them, so a later Tick registers the rows again.
 */
using System;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Contracts;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Wildblood.AdoptedCm;
using UnityEngine;
namespace ZalraRia.Wildblood.Runtime;
/// <summary>Registers the recap and lore rows in the shared menu.</summary>
internal static class WildbloodMenu
{
    internal const string RecapId = "wildblood.recap";
    internal const string LoreId = "wildblood.lore";
    private static IDisposable? recap, lore;

    internal static void Tick()
    {
        if (!Plugin.AllowsUi) return;
        // The ??= assignment registers only while the handle is null, so Tick can run repeatedly
        // without adding duplicate rows.
        recap ??= MeadworksMenu.Register(RecapId, () => WildbloodText.Text("recap_title"), WildbloodRecap.OpenFromMenu,
            () => WildbloodRecap.MenuAvailable, 100);
        lore ??= MeadworksMenu.Register(LoreId, () => WildbloodText.Text("lore_title"), () =>
        {
            // Choosing the row while the compendium is open does nothing, so the row never acts as
            // a close toggle.
            if (!WildbloodLore.IsOpen) WildbloodLore.Open();
        }, () => WildbloodLore.MenuAvailable, 100);
    }

    internal static void Shutdown()
    {
        recap?.Dispose();
        recap = null;
        lore?.Dispose();
        lore = null;
    }
}
