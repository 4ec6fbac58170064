using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Wildblood.Integration;
namespace ZalraRia.Wildblood.Runtime;
/// <summary>
/// The creature compendium: the pages of <see cref="WildbloodLoreData"/> in a kit window beside the
/// open inventory, one tab at a time, a few entries per page.
/// </summary>
internal static class CreatureCompendium
{
    private const int PageSize = 5;
    private static KitWindow? window;
    private static TMP_Text? note, pageText;
    private static readonly TMP_Text?[] titles = new TMP_Text?[PageSize], bodies = new TMP_Text?[PageSize];
    private static readonly List<Button> tabs = new();
    private static Button? previous, next, close;
    private static LoreTab tab = LoreTab.Mutations;
    private static int page, drawn;

    /// <summary>Whether the compendium window is open.</summary>
    internal static bool Showing => window != null && window.IsOpen;

    private static string T(string key) { return WildbloodText.Text(key); }

    /// <summary>
    /// Shows the compendium, which needs the inventory open and the UI kit running; false while it
    /// cannot.
    /// </summary>
    internal static bool TryShow()
    {
        if (!InventoryGui.IsVisible() || !CrucibleUiPlugin.Active || KitCanvas.Front == null) return false;
        if (window == null && !Build()) return false;
        window!.Open();
        Draw();
        return true;
    }

    internal static void Close() { window?.Close(); }

    /// <summary>Closes and destroys the window; the next TryShow builds it anew.</summary>
    internal static void Release()
    {
        if (window != null) { window.Close(); window.Destroy(); }
        window = null;
        note = pageText = null;
        System.Array.Clear(titles, 0, PageSize);
        System.Array.Clear(bodies, 0, PageSize);
        tabs.Clear();
        previous = next = close = null;
        tab = LoreTab.Mutations;
        page = 0;
    }

    private static bool Build()
    {
        window = KitWindow.Create("WildbloodCompendium", new Vector2(900f, 640f), WildbloodLoreData.CompendiumTopic());
        if (window == null) return false;
        for (int i = 0; i < LoreBook.Tabs.Count; i++)
        {
            LoreTab shown = LoreBook.Tabs[i];
            Button button = KitButton.Create(window.Panel, "Tab" + shown, T(LoreBook.TabKey(shown)), () => Select(shown, 0), new Vector2(20f + i * 215f, -56f), new Vector2(205f, 36f));
            KitTooltip.SetMenu(button.gameObject, T(LoreBook.TabKey(shown)), T("lore_help_tab" + shown.ToString().ToLowerInvariant()));
            window.Focusable(button, i, 0);
            tabs.Add(button);
        }
        note = Label("Note", new Vector2(20f, -100f), new Vector2(860f, 44f), 15f);
        for (int i = 0; i < PageSize; i++)
        {
            titles[i] = Label("Title" + i, new Vector2(20f, -150f - i * 86f), new Vector2(860f, 24f), 18f);
            bodies[i] = Label("Body" + i, new Vector2(20f, -174f - i * 86f), new Vector2(860f, 60f), 14f);
        }
        previous = KitButton.Create(window.Panel, "Previous", T("lore_previous"), () => Select(tab, page - 1), new Vector2(20f, -590f), new Vector2(170f, 36f));
        next = KitButton.Create(window.Panel, "Next", T("lore_next"), () => Select(tab, page + 1), new Vector2(200f, -590f), new Vector2(170f, 36f));
        close = KitButton.Create(window.Panel, "Close", T("lore_close"), Close, new Vector2(710f, -590f), new Vector2(170f, 36f));
        KitTooltip.SetMenu(previous.gameObject, T("lore_previous"), T("lore_help_previous"));
        KitTooltip.SetMenu(next.gameObject, T("lore_next"), T("lore_help_next"));
        KitTooltip.SetMenu(close.gameObject, T("lore_close"), T("lore_help_close"));
        window.Focusable(previous, 0, 1);
        window.Focusable(next, 1, 1);
        window.Focusable(close, 3, 1);
        pageText = Label("Page", new Vector2(390f, -590f), new Vector2(300f, 36f), 16f);
        window.Panel.gameObject.AddComponent<Follower>();
        return true;
    }

    /// <summary>Rich text is off, so nothing in an entry can restyle the page.</summary>
    private static TMP_Text Label(string id, Vector2 at, Vector2 size, float font)
    {
        TMP_Text text = KitAlmanacDialog.Label(window!.Panel, id, "", at, size, font);
        text.richText = false;
        text.overflowMode = TextOverflowModes.Truncate;
        return text;
    }

    private static void Select(LoreTab shown, int wanted)
    {
        tab = shown;
        page = wanted;
        Draw();
    }

    /// <summary>Reads the tab's entries again and draws its page; the page is clamped to the entries there are.</summary>
    private static void Draw()
    {
        if (window == null || note == null || pageText == null) return;
        drawn = WildbloodLoreData.Version();
        IReadOnlyList<LoreEntry> entries = WildbloodLoreData.Entries(tab);
        page = LoreBook.ClampPage(page, entries.Count, PageSize);
        for (int i = 0; i < tabs.Count; i++) GameButtons.Caption(tabs[i].gameObject, T(LoreBook.TabKey(LoreBook.Tabs[i])));
        if (previous != null) GameButtons.Caption(previous.gameObject, T("lore_previous"));
        if (next != null) GameButtons.Caption(next.gameObject, T("lore_next"));
        if (close != null) GameButtons.Caption(close.gameObject, T("lore_close"));
        note.text = T(LoreBook.TabKey(tab)) + "\n" + WildbloodLoreData.Note(tab);
        int row = 0;
        foreach (int index in LoreBook.PageIndices(page, entries.Count, PageSize))
        {
            titles[row]!.text = entries[index].Title;
            bodies[row]!.text = entries[index].Body;
            row++;
        }
        for (; row < PageSize; row++) { titles[row]!.text = ""; bodies[row]!.text = ""; }
        pageText.text = WildbloodText.Format("lore_page", page + 1, LoreBook.Pages(entries.Count, PageSize));
    }

    /// <summary>
    /// Rides on the open window: closes it with the inventory or when its content goes away, and
    /// draws it again when the rules, language, biome, modules or tier change.
    /// </summary>
    private sealed class Follower : MonoBehaviour
    {
        private void Update()
        {
            if (!Showing) return;
            if (!InventoryGui.IsVisible() || !WildbloodLore.ContentAvailable) { Close(); return; }
            if (WildbloodLoreData.Version() != drawn) Draw();
        }
    }
}
