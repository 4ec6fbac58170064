/*
 * Reports on the creature nearest the local player within range. It picks the closest living,
 * networked creature that is not a player, then prints a header with name, prefab, stars, biome
 * and health. After that come one line per active mutation, one per Aspect, and the stored
 * modifier names. A settled controller's traits and rules are used when there is one. Before that,
 * traits come from the creature's stored data and rules from the active rule state for its biome
 * and prefab.
 */
using System.Globalization;
using System.Linq;
using ZalraRia.Wildblood.Adopted.Rules;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.AdoptedCm;
using ZalraRia.Wildblood.Localization;
using ZalraRia.Wildblood.Runtime;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Commands;

/// <summary>
/// <c>wildblood inspect</c>: the nearest living creature's stars, mutations with their numbers,
/// Aspects and modifiers, as its owner stored them.
/// </summary>
public static class InspectCommand
{
    private const float Range = 30f;

    public static void Run(Terminal.ConsoleEventArgs args)
    {
        Player player = Player.m_localPlayer;
        Vector3 at = player != null ? player.transform.position : Vector3.zero;
        // With no local player the search is skipped, so the command reports that no creature is
        // in range.
        Character creature = player == null ? null : Character.GetAllCharacters()
            .Where(c => c != null && !c.IsPlayer() && !c.IsDead() && c.m_nview != null && c.m_nview.IsValid() && Vector3.Distance(c.transform.position, at) <= Range)
            .OrderBy(c => Vector3.Distance(c.transform.position, at)).FirstOrDefault();
        if (creature == null) { CommandReply.Send(args, "wildblood inspect: no creature within " + Range + " m."); return; }

        ZDO zdo = creature.m_nview.GetZDO();
        EliteController controller = ReadyElites.Of(creature);
        // A creature not settled yet shows the game's level and what is stored so far.
        CreatureTraits traits = controller?.Traits ?? TraitStore.Load(zdo);
        // A resolved creature keeps the biome it was rolled in; otherwise the biome under it now
        // is used.
        Heightmap.Biome biome = TraitStore.IsResolved(zdo) ? TraitStore.GetBiome(zdo) : Heightmap.FindBiome(creature.transform.position);
        BiomeRules rules = controller?.Rules ?? RuleState.Active.For(biome, Utils.GetPrefabName(creature.gameObject));
        // Health prints with at most one decimal, so 87.26 shows as 87.3 and 100 shows as 100.
        CommandReply.Send(args, string.Format(CultureInfo.InvariantCulture, "{0} ({1}) {2}★ {3} hp {4:0.#}/{5:0.#}{6}", creature.GetHoverName(),
            Utils.GetPrefabName(creature.gameObject), traits.Stars, biome, creature.GetHealth(), creature.GetMaxHealth(), creature.IsTamed() ? " tamed" : ""));
        foreach (var mutation in traits.Active())
            CommandReply.Send(args, "  " + WildbloodText.Text(WildbloodTextKeys.MutationName(mutation)) + ": " + MutationReport.Line(rules, traits, mutation));
        foreach (var aspect in traits.Aspects())
            CommandReply.Send(args, "  " + WildbloodText.Text(WildbloodTextKeys.AspectName(aspect)) + ": " + AspectText.Describe(aspect, RuleState.Active.Boss.Aspects));
        var modifiers = CreatureModifierManager.StoredModifierKeys(creature);
        if (modifiers.Count > 0)
            CommandReply.Send(args, "  " + string.Join(", ", modifiers.Select(CreatureModifierManager.GetModifierDisplayName)));
    }
}
