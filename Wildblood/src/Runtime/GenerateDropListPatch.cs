#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

using ZalraRia.Wildblood.Adopted.Patches;
using ZalraRia.Wildblood.Adopted.Runtime;

using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Loot;
using ZalraRia.Wildblood.Integration;
namespace ZalraRia.Wildblood.Runtime;
/// <summary>
/// Post-processes the native drop list. The native drop table builds normally;
/// its result is passed through the loot engine with the creature's level and
/// the configured multipliers, and the list is rebuilt from the engine's output.
/// </summary>
[HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
static class GenerateDropListPatch {
  /// <summary>
  /// Running last lets this postfix see the list after other postfixes have changed it.
  /// </summary>
  [HarmonyPriority(Priority.Last)]
  static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result) {
    try {
      var settings = Plugin.Settings;
      if (settings == null || __instance == null || __result == null ||
          !WildbloodModules.Active(WildbloodModule.Loot)) return;

      DropMultipliers multipliers = settings.Multipliers;
      // With no multipliers set, the native list is left untouched.
      if (multipliers.IsNone) return;

      var creature = __instance.m_character;
      bool boss = creature != null && creature.IsBoss();

      // Native table rows, skipping entries without a prefab.
      var dropSource = __instance.m_drops.Where(d => d?.m_prefab != null);
      List<LootRow> natives = dropSource.Select(
            d => new LootRow(d.m_prefab.name, d.m_chance,
              d.m_amountMin, d.m_amountMax, IsTrophy(d.m_prefab),
              d.m_onePerPlayer, d.m_levelMultiplier)).ToList();

      // Map result names back to their prefabs; a repeated name keeps the last one.
      var prefabsByName = new Dictionary<string, GameObject>(StringComparer.Ordinal);
      // Duplicate names map to the last prefab seen.
      foreach (KeyValuePair<GameObject, int> drop in __result)
        if (drop.Key != null) prefabsByName[drop.Key.name] = drop.Key;
      IEnumerable<Drop> input = __result.Where(p => p.Key != null)
        .Select(p => new Drop(p.Key.name, p.Value));

      // Game levels start at 1, so the engine gets a 0-based level: level 3 becomes 2, and a
      // missing creature counts as 0.
      int level = creature != null ? Math.Max(0, creature.GetLevel() - 1) : 0;
      var context = new KillContext(LootMode.Vanilla, level) {
        IsBoss = boss, Multipliers = multipliers
      };
      List<Drop> output = LootEngine.Apply(input, natives, context, UnityDice.Instance);

      // The list is rebuilt in place because __result is the game's own list.
      __result.Clear();
      // Engine results resolve through the name map; unknown names are dropped.
      foreach (Drop d in output)
        if (prefabsByName.TryGetValue(d.Item, out GameObject prefab))
          __result.Add(new KeyValuePair<GameObject, int>(prefab, d.Amount));
    } catch (Exception exception) {
      // Any exception is logged with its type and message, and the drop is not interrupted.
      Debug.LogWarning("[Wildblood] drop list left unchanged: " +
        exception.GetType().Name + ": " + exception.Message);
    }
  }

  static bool IsTrophy(GameObject prefab) {
    var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
    return item != null && item.m_itemData?.m_shared != null &&
           item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy;
  }
}
