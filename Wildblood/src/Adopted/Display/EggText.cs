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
    /// Weak keys: a memo lives only as long as its item.
    /// </summary>
    private static readonly ConditionalWeakTable<global::ItemDrop.ItemData, Memo> Kept = new();

    public static string For(global::ItemDrop.ItemData item)
    {
        // Items without egg data get null and no memo.
        if (item == null || !item.m_customData.TryGetValue(TraitKeys.Blob, out string Raw) && !item.m_customData.TryGetValue(TraitKeys.EggTraits, out Raw) &&
            !item.m_customData.TryGetValue(TraitKeys.Legacy(TraitKeys.EggTraits), out Raw)) return null;
        var Memo = Kept.GetOrCreateValue(item);
        // Redraw when the egg data, palette or language changes; a null line is cached too.
        if (Memo.Raw != Raw || Memo.Palette != PaletteSettings.Version || Memo.Language != WildbloodText.LanguageVersion)
        {
            Memo.Raw = Raw;
            Memo.Palette = PaletteSettings.Version;
            Memo.Language = WildbloodText.LanguageVersion;
            Memo.Line = Draw(item);
        }
        return Memo.Line;
    }

    private static string Draw(global::ItemDrop.ItemData item)
    {
        var Born = EggData.Read(item);
        if (Born == null) return null;
        CreatureTraits Traits = Born.Traits;
        if (Traits.Stars == 0 && !Traits.Any) return WildbloodText.Text("egg_plain");
        // One star has its own singular text.
        var Stars = Traits.Stars == 1 ? WildbloodText.Text("egg_one_star") : WildbloodText.Format("egg_stars", Traits.Stars);
        var Line = WildbloodText.Format("egg_hatches", Stars);
        foreach (Mutation Mutation in Traits.Active())
            Line += ", <color=#" + ColorUtility.ToHtmlStringRGB(PaletteSettings.Of(Mutation)) + ">" + WildbloodText.Text("mutation_" + Mutation.ToString().ToLowerInvariant()) + "</color>";
        return Line;
    }
}
