/*
 * Builds the compendium rows from the active rule set, the localization and the local player's
 * biome. LoreEntry clips its title and body when it is constructed. Entries chooses the rows by
 * tab inside CreatureLocalization.ReadLore and returns an empty list for a tab whose module is
 * off. Note supplies the header text, and Version combines every input into one hash code that a
 * caller can compare to decide when to rebuild. Each description is produced through Safe, so a
 * failing describer logs a warning and shows a fallback instead of aborting the page.
 */
using System;
using System.Collections.Generic;
using ZalraRia.Wildblood.AdoptedCm;
using ZalraRia.Wildblood.Adopted.Display;
using ZalraRia.Wildblood.Adopted.Rules;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Bosses;
using ZalraRia.Wildblood.Localization;
using ZalraRia.Wildblood.Runtime;
using ZalraRia.Wildblood.Integration;
using ZalraRia.Wildblood.Traits;
using UnityEngine;
namespace ZalraRia.Wildblood.Runtime;
/// <summary>One immutable compendium row with a clipped title and body.</summary>
internal sealed class LoreEntry
{
    /// <summary>
    /// The title is clipped to LoreBook.MaxTitle and the body to LoreBook.MaxBody before they are
    /// stored.
    /// </summary>
    public LoreEntry(LoreTab tab, string id, string title, string body) { Tab = tab; Id = id; Title = LoreBook.Literal(title, LoreBook.MaxTitle); Body = LoreBook.Literal(body, LoreBook.MaxBody); }
    public LoreTab Tab { get; }
    public string Id { get; }
    public string Title { get; }
    public string Body { get; }
}
/// <summary>Builds the compendium pages from the active rules and localization.</summary>
internal static class WildbloodLoreData
{
    internal static bool TraitsOn => WildbloodModules.Active(WildbloodModule.Traits);
    internal static bool BossesOn => WildbloodModules.Active(WildbloodModule.Bosses);
    /// <summary>
    /// The set of known text keys, compared ordinally; Named checks it so that a missing key falls
    /// back to a given name instead of being looked up.
    /// </summary>
    private static readonly HashSet<string> Keys = new(System.Linq.Enumerable.Select(WildbloodTextKeys.All, k => k.Key), StringComparer.Ordinal);
    private static string T(string key) { return WildbloodText.Text(key); }

    private static string Named(string key, string fallback) { return Keys.Contains(key) ? T(key) : fallback; }

    /// <summary>The local player's biome, or meadows when none is known.</summary>
    internal static Heightmap.Biome Biome()
    {
        // A missing local player, or the biome None, both fall back to Meadows.
        Player p = Player.m_localPlayer;
        var biome = p != null ? p.GetCurrentBiome() : Heightmap.Biome.None;
        return biome != Heightmap.Biome.None ? biome : Heightmap.Biome.Meadows;
    }

    /// <summary>A cache code over the active rules, language, biome, enabled modules and world tier.</summary>
    internal static int Version()
    {
        // HashCode.Combine is seeded per process, so the code is only useful for comparisons
        // within one run, and equal codes do not prove equal inputs.
        return HashCode.Combine(RuleState.Active, WildbloodText.LanguageVersion, Biome(), TraitsOn, BossesOn,
            WorldTierReader.Current());
    }

    /// <summary>The note shown above a tab's entries.</summary>
    internal static string Note(LoreTab tab)
    {
        switch (tab)
        {
            // The biome name is localized as "$biome_" plus the lowercase enum name when a
            // Localization instance exists; otherwise the raw enum name is used.
            case LoreTab.Mutations: return TraitsOn ? WildbloodText.Format("lore_example", global::Localization.instance is { } l ? l.Localize("$biome_" + Biome().ToString().ToLowerInvariant()) : Biome().ToString()) + " " + T("lore_prose_note") : T("lore_none");
            case LoreTab.Modifiers: return TraitsOn ? T("lore_global") + " " + T("lore_prose_note") : T("lore_none");
            case LoreTab.Aspects: return BossesOn ? T("lore_boss_rules") + " " + T("lore_prose_note") : T("lore_none");
            default: return "";
        }
    }

    /// <summary>The entries of one tab, read under the creature localization.</summary>
    internal static IReadOnlyList<LoreEntry> Entries(LoreTab tab) =>
        CreatureLocalization.ReadLore(() =>
        {
            switch (tab)
            {
                // A tab whose module is off returns an empty array rather than rows marked as
                // disabled.
                case LoreTab.Mutations: return TraitsOn ? Mutations() : Array.Empty<LoreEntry>();
                case LoreTab.Modifiers: return TraitsOn ? Modifiers() : Array.Empty<LoreEntry>();
                case LoreTab.Aspects: return BossesOn ? Aspects() : Array.Empty<LoreEntry>();
                default: return DifficultyEntries();
            }
        });

    internal static string CompendiumTopic() { return LoreBook.Literal(T("lore_compendium"), LoreBook.MaxTitle); }

    private static string Safe(Func<string> describe, string fallback)
    {
        try { return describe(); }
        catch (Exception ex) { Plugin.NativeLogger?.LogWarning("Wildblood lore entry " + fallback + ": " + ex.GetType().Name); return fallback; }
    }

    private static IReadOnlyList<LoreEntry> Mutations()
    {
        RuleSet rules = RuleState.Active;
        BiomeRules biome = rules.For(Biome());
        var list = new List<LoreEntry>(MutationCatalog.InOrder.Length);
        foreach (Mutation m in MutationCatalog.InOrder)
        {
            // The example carries a single bit for this mutation; a mutation with index 3 gives
            // the mask 8.
            var example = new CreatureTraits(1, 1 << (int)m);
            string body = Safe(() => Adopted.Commands.MutationReport.Line(biome, example, m), MutationCatalog.Word(m));
            // Disabled mutations still get a row, with a disabled prefix in front of the body.
            if (!rules.IsEnabled(m)) body = T("lore_disabled") + " " + body;
            list.Add(new LoreEntry(LoreTab.Mutations, m.ToString(), Named("mutation_" + m.ToString().ToLowerInvariant(),
                MutationCatalog.Word(m)), body));
        }
        return list;
    }

    private static IReadOnlyList<LoreEntry> Modifiers()
    {
        Dictionary<string, ModifierDefinition> definitions = CreatureLevelManager.GetGlobalModifierDefinitions();
        var list = new List<LoreEntry>();
        foreach (string key in CreatureModifierManager.GetKnownModifierKeys())
        {
            bool defined = definitions.TryGetValue(key, out ModifierDefinition found);
            // A modifier with no global definition is described with a default definition and
            // marked as disabled.
            ModifierDefinition shown = defined ? found : new ModifierDefinition();
            string body = Safe(() => CreatureModifierManager.GetModifierCompendiumText(key, shown), key);
            if (!defined) body = T("lore_disabled") + " " + body;
            // The key "juggernaut", in any letter case, uses the text key "modifier_crushing";
            // other keys are lowercased as they are.
            string name = string.Equals(key, "juggernaut", StringComparison.OrdinalIgnoreCase) ? "crushing" : key.ToLowerInvariant();
            list.Add(new LoreEntry(LoreTab.Modifiers, key, Named("modifier_" + name,
                CreatureModifierManager.GetModifierDisplayName(key)), body));
        }
        return list;
    }

    private static IReadOnlyList<LoreEntry> Aspects()
    {
        AspectRules rules = RuleState.Active.Boss.Aspects;
        // Every aspect outcome except None becomes a row, keeping the catalog order.
        return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(AspectCatalog.Outcomes, a => a != Aspect.None),
            a => new LoreEntry(LoreTab.Aspects, a.ToString(), Named("aspect_" + a.ToString().ToLowerInvariant(), a.ToString()),
                Safe(() => AspectText.Describe(a, rules), a.ToString()))));
    }
    private static IReadOnlyList<LoreEntry> DifficultyEntries()
    {
        RuleSet rules = RuleState.Active;
        Heightmap.Biome biome = Biome();
        string difficulty = Named("difficulty_" + rules.Difficulty.ToString().ToLowerInvariant(), rules.Difficulty.ToString());
        var list = new List<LoreEntry>
        {
            new(LoreTab.Difficulty, "preset", T("lore_tab_difficulty"), WildbloodText.Format("lore_difficulty", difficulty)),
            new(LoreTab.Difficulty, "tier", T("tier_plate_title"), WildbloodText.Format("world_tier_label", WorldTierReader.Current())),
            new(LoreTab.Difficulty, "stars", T("lore_tab_difficulty"), rules.CreatureStars
                ? WildbloodText.Format("lore_stars", rules.MaxStars) : T("lore_stars_off")),
            new(LoreTab.Difficulty, "mutations", T("lore_tab_mutations"), WildbloodText.Format("lore_mutations", rules.MaxMutations))
        };
        // Only the default difficulty value adds a star-chances row for the current biome.
        if (rules.Difficulty == default)
        {
            float[] chances = rules.For(biome).StarChances;
            list.Add(new LoreEntry(LoreTab.Difficulty, "chances", biome.ToString(), WildbloodText.Format("lore_star_chances", biome.ToString(),
                string.Join(" / ", System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(chances, 16), c => c.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + "%")))));
        }
        return list;
    }
}
