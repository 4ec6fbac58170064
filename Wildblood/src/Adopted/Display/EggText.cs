/*
 * Builds the one-line tooltip text for an egg item: its star count and its active mutations, each
 * name coloured. For finds the item's raw trait string and keeps the drawn line in a per-item
 * memo. The memo is redrawn only when the raw string, the palette version or the language version
 * changes. Draw reads the egg data and composes the line from localized text keys.
 */
using System.Runtime.CompilerServices;
using ZalraRia.Wildblood.Adopted.Breeding;
using ZalraRia.Wildblood.Adopted.Config;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Traits;
using ZalraRia.Wildblood.Runtime;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Display;

internal static class EggText
{
    private sealed class Memo
    {
        public string Raw = "";
        public int Palette = -1;
        public int Language = -1;
        public string Line;
    }

    /// <summary>
    /// Keyed by item reference and held weakly, so a memo disappears with its item and needs no
    /// removal.
    /// </summary>
    private static readonly ConditionalWeakTable<global::ItemDrop.ItemData, Memo> Kept = new();

    public static string For(global::ItemDrop.ItemData item)
    {
        // The three keys are tried in order and the first match wins; with none of them present
        // the item gets no egg line.
        if (item == null || !item.m_customData.TryGetValue(TraitKeys.Blob, out string raw) && !item.m_customData.TryGetValue(TraitKeys.EggTraits, out raw) &&
            !item.m_customData.TryGetValue(TraitKeys.Legacy(TraitKeys.EggTraits), out raw)) return null;
        var memo = Kept.GetOrCreateValue(item);
        // A change to any one of the three values triggers a redraw; otherwise the cached line is
        // returned, even when it is null.
        if (memo.Raw != raw || memo.Palette != PaletteSettings.Version || memo.Language != WildbloodText.LanguageVersion)
        {
            memo.Raw = raw;
            memo.Palette = PaletteSettings.Version;
            memo.Language = WildbloodText.LanguageVersion;
            memo.Line = Draw(item);
        }
        return memo.Line;
    }

    private static string Draw(global::ItemDrop.ItemData item)
    {
        var egg = EggData.Read(item);
        if (egg == null) return null;
        CreatureTraits traits = egg.Traits;
        // An egg with zero stars and no mutations gets the plain text.
        if (traits.Stars == 0 && !traits.Any) return WildbloodText.Text("egg_plain");
        // Exactly one star uses its own key; any other count is formatted, so 3 stars gives
        // egg_stars with 3.
        var stars = traits.Stars == 1 ? WildbloodText.Text("egg_one_star") : WildbloodText.Format("egg_stars", traits.Stars);
        var line = WildbloodText.Format("egg_hatches", stars);
        foreach (Mutation mutation in traits.Active())
            line += ", <color=#" + ColorUtility.ToHtmlStringRGB(PaletteSettings.Of(mutation)) + ">" + WildbloodText.Text("mutation_" + mutation.ToString().ToLowerInvariant()) + "</color>";
        return line;
    }
}
