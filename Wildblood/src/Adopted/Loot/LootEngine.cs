using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Wildblood.Adopted.Rules;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Scaling;
using ZalraRia.Wildblood.Bosses;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Loot;
using ZalraRia.Wildblood.Runtime;
using ZalraRia.Wildblood.Traits;
using UnityEngine;
using CoreLoot = ZalraRia.Wildblood.Loot.LootEngine;

namespace ZalraRia.Wildblood.Adopted.Loot;

/// Applies a creature's stars to the drops its table rolled, through the core
/// loot pipeline: the rules' loot mode with the stars' drops line and extra
/// rolls, trophies by the rule, then the global, boss and aspect multipliers.
/// The creature's own rule rows are rolled as stated, after the pipeline.
internal static class LootEngine
{
    public static void Rework(CharacterDrop drop, EliteController controller, List<KeyValuePair<GameObject, int>> result)
    {
        var loot = RuleState.Active.Loot;
        var isBoss = drop.m_character.IsBoss();
        var stars = controller.Traits.Stars;
        var rule = RuleState.Active.CreatureLoot.TryGetValue(Utils.GetPrefabName(drop.gameObject), out var own) ? own : null;
        // An overridden item leaves the table and the roll; its override row drops in its place.
        var overridden = new HashSet<string>(rule?.Overrides.Select(row => row.Item) ?? Enumerable.Empty<string>(), StringComparer.Ordinal);

        // Names resolve back to prefabs: the table's rows, so that rerolled rows come back, then
        // whatever the roll produced.
        var prefabs = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        var table = new List<LootRow>();
        foreach (var row in drop.m_drops)
        {
            if (row == null || row.m_prefab == null || overridden.Contains(row.m_prefab.name)) continue;
            prefabs[row.m_prefab.name] = row.m_prefab;
            table.Add(new LootRow(row.m_prefab.name, row.m_chance, row.m_amountMin, row.m_amountMax,
                DropRoller.IsTrophy(row.m_prefab), row.m_onePerPlayer, row.m_levelMultiplier));
        }
        foreach (var pair in result)
            if (pair.Key != null) prefabs[pair.Key.name] = pair.Key;

        var settings = Plugin.Settings;
        var kill = new KillContext(loot.Mode, stars)
        {
            IsBoss = isBoss,
            // A loot-only creature rolled at level 1 whatever level it keeps, so its stars always pay.
            KeepsLevel = !controller.LootOnly && (controller.KeepsNativeLevel || RuleState.Active.KeepsLevel(stars, isBoss)),
            MultiplyTrophies = rule?.MultiplyTrophies ?? loot.MultiplyTrophies,
            DropsLine = StarDrops.Multiplier(rule, controller, isBoss, stars),
            ExtraRollChance = loot.ExtraRollChance,
            MaxExtraRolls = loot.MaxExtraRolls,
            AmountPerStar = settings?.Get(WildbloodSettings.Loot.AmountPerStar) ?? 50,
            AmountPerStarBosses = settings?.Get(WildbloodSettings.Loot.AmountPerStarBosses) ?? 50,
            AspectLoot = isBoss ? AspectLoot.Factor(controller) : 1f,
            GildedLoot = controller.Traits.Has(Mutation.Gilded) ? Enhance.Stat(controller.Rules, controller.Traits, Mutation.Gilded, "loot") : 1f,
            // What the loot capability tells other mods is worthless drops nothing: a phantom copy, a decoy, a worthless rule.
            Worthless = controller.Traits.PhantomCopy || controller.Traits.Decoy || NativeCreatureRules.Find(drop.m_character)?.Worthless == true,
            // A boss's stars pay in heads.
            BossTrophyCount = isBoss ? BossTrophies.Count(Player.GetPlayersInRangeXZ(drop.m_character.transform.position, BossTrophies.PlayerRange),
                stars, controller.Traits.Aspect, RuleState.Active.Boss.Aspects, controller.Traits.PhantomCopy) : 0,
            // Vanilla leaves out the global and boss multipliers, as it does for boss materials.
            Multipliers = loot.Mode == LootMode.Vanilla ? DropMultipliers.None
                : new DropMultipliers(loot.GlobalMultiplier, loot.BossMultiplier, 1f),
        };

        var rolled = result.Where(pair => pair.Key != null && !overridden.Contains(pair.Key.name)).Select(pair => new Drop(pair.Key.name, pair.Value)).ToList();
        var reworked = CoreLoot.Apply(rolled, table, kill, UnityDice.Instance);

        // The game's own list is rebuilt in place.
        result.Clear();
        foreach (var item in reworked)
            if (prefabs.TryGetValue(item.Item, out var prefab))
                result.Add(new KeyValuePair<GameObject, int>(prefab, item.Amount));

        if (rule != null)
        {
            foreach (var row in rule.Overrides)
                if (!row.Remove) Roll(row, 1, result);
            foreach (var row in rule.Extras)
                Roll(row, row.PerStar ? stars : 1, result);
        }

        BossMaterialRewards.Append(controller, result);
    }

    /// Rolls a rule row the given number of times and adds each amount that drops.
    private static void Roll(DropRule row, int times, List<KeyValuePair<GameObject, int>> result)
    {
        var prefab = DropRoller.FindPrefab(row.Item);
        if (prefab == null) return;

        // The rule's chance is a percentage; the core rolls a 0..1 chance.
        var roll = new LootRow(row.Item, row.Chance / 100f, row.AmountMin, row.AmountMax);
        for (var i = 0; i < times; i++)
        {
            var amount = CoreLoot.RollRow(roll, UnityDice.Instance);
            if (amount > 0) result.Add(new KeyValuePair<GameObject, int>(prefab, amount));
        }
    }
}
