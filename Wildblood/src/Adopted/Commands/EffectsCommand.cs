/*
 * Answers the effects console command by picking a set of modifier definitions, either the global
 * set or the set the rules resolve for a prefab, a biome and a boss flag. It then prints one line
 * per modifier, in the order of the known modifier keys.
 */
using System.Collections.Generic;
using ZalraRia.Wildblood.AdoptedCm;
using ZalraRia.Wildblood.Runtime;

namespace ZalraRia.Wildblood.Adopted.Commands;

/// <summary>
/// <c>wildblood effects [prefab] [biome]</c>: the modifier tuples the rules give a creature there,
/// or the Global ones without a prefab; the biome defaults to the player's.
/// </summary>
public static class EffectsCommand
{
    public static void Run(Terminal.ConsoleEventArgs args)
    {
        Dictionary<string, ModifierDefinition> definitions;
        // Fewer than three words means no prefab was given, so the global definitions are listed.
        if (args.Length < 3)
            definitions = CreatureLevelManager.GetGlobalModifierDefinitions();
        else
        {
            Heightmap.Biome biome = WildbloodLoreData.Biome();
            if (args.Length > 3 && !CreatureKarmaManager.TryResolveBiomeName(args[3], out biome))
            {
                CommandReply.Send(args, "wildblood effects: unknown biome '" + args[3] + "'.");
                return;
            }
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(args[2]) : null;
            // Boss status is read from the prefab's Character component, and an unknown prefab
            // counts as not a boss.
            bool boss = prefab != null && prefab.GetComponent<Character>() is Character body && body.IsBoss();
            definitions = CreatureLevelManager.Resolve(args[2], biome, boss).Modifiers ?? new Dictionary<string, ModifierDefinition>();
        }
        int shown = 0;
        // Walking the known keys fixes the print order, and a definition whose key is not among
        // them is never shown.
        foreach (string key in CreatureModifierManager.GetKnownModifierKeys())
        {
            if (!definitions.TryGetValue(key, out ModifierDefinition definition)) continue;
            CommandReply.Send(args, CreatureModifierManager.GetModifierDisplayName(key) + " (" + key + "): " +
                CreatureModifierManager.GetModifierCompendiumText(key, definition));
            shown++;
        }
        if (shown == 0) CommandReply.Send(args, "wildblood effects: no modifiers.");
    }
}
