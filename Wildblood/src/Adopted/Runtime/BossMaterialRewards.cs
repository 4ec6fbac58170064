/*
 * Pays out a boss's extra material drop at most once per creature. Begin rolls a plan, or reuses
 * an earlier one, and marks it active. Patches on CharacterDrop.OnDeath and Ragdoll.Setup raise
 * the plan's NativeDepth while those methods run. Append adds the material to a drop list only
 * inside that scope and only while the plan is unissued. AltarLine previews the amount range
 * without rolling, and Reset drops all state.
 */
using System;
using System.Collections.Generic;
using ZalraRia.Wildblood.Adopted.Loot;
using ZalraRia.Wildblood.Bosses;
using ZalraRia.Wildblood.Integration;
using ZalraRia.Wildblood.Runtime;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Runtime {
    internal static class BossMaterialRewards {
        /// <summary>
        /// Plans between Begin and End; Enter and Append only find creatures listed here.
        /// </summary>
        private static readonly Dictionary<Character, Context> active = new Dictionary<Character, Context>();
        /// <summary>
        /// Weakly keyed per creature, so a later Begin reuses the same rolled Amount instead of
        /// rerolling, and its Issued flag blocks a second payout.
        /// </summary>
        private static System.Runtime.CompilerServices.ConditionalWeakTable<Character, Context> plans = new System.Runtime.CompilerServices.ConditionalWeakTable<Character, Context>();
        internal static Context Begin(Character creature, EliteController controller) {
            // An already-active creature yields null, so a nested Begin neither re-registers nor
            // rerolls; End(null) then does nothing.
            if (active.ContainsKey(creature) || !WildbloodModules.Active(WildbloodModule.Traits) || !WildbloodModules.Active(WildbloodModule.Bosses) ||
                !Rules.RuleState.Active.Boss.Rewards || !BossProgress.Eligible(creature, controller.Traits, true)) {
                return null;
            }
            Context plan;
            if (plans.TryGetValue(creature, out plan)) {
                // A plan already paid out stays retired; returning null keeps the material from
                // dropping twice.
                if (plan.Issued) return null;
                active.Add(creature, plan);
                return plan;
            }
            var material = BossMaterials.For(global::Utils.GetPrefabName(creature.gameObject));
            var prefab = material != null ? DropRoller.FindPrefab(material.Prefab) : null;
            if (material == null || prefab == null) return null;
            var factor = AspectLoot.Factor(controller);
            // Example: an aspect factor of 1.2 with global 1.5 and boss 2 gives 3.6, while Vanilla
            // mode keeps 1.2.
            if (Rules.RuleState.Active.Loot.Mode != Wildblood.Loot.LootMode.Vanilla) {
                factor *= Rules.RuleState.Active.Loot.GlobalMultiplier * Rules.RuleState.Active.Loot.BossMultiplier;
            }
            plan = new Context {
                Creature = creature,
                Prefab = prefab,
                Amount = material.Roll(Math.Max(0, controller.Traits.Stars), global::Player.GetPlayersInRangeXZ(creature.transform.position, BossTrophies.PlayerRange), factor, UnityEngine.Random.Range)
            };
            plans.Add(creature, plan);
            active.Add(creature, plan);
            return plan;
        }

        internal static void Append(EliteController controller, List<KeyValuePair<GameObject, int>> result) {
            var creature = controller.Creature;
            Context plan;
            // NativeDepth 0 means the call is outside a patched OnDeath or Setup, so no material
            // is added there.
            if (creature == null || !active.TryGetValue(creature, out plan) || plan.Issued || plan.NativeDepth == 0) return;
            // Set before adding, so a second Append during the same death adds nothing.
            plan.Issued = true;
            result.Add(new KeyValuePair<GameObject, int>(plan.Prefab, plan.Amount));
        }

        internal static string AltarLine(string boss, int stars, float aspectFactor) {
            if (!WildbloodModules.Active(WildbloodModule.Traits) || !WildbloodModules.Active(WildbloodModule.Bosses) || !Rules.RuleState.Active.Boss.Rewards) return "";
            var material = BossMaterials.For(boss);
            var prefab = material != null ? DropRoller.FindPrefab(material.Prefab) : null;
            if (material == null || prefab == null) return "";
            var factor = aspectFactor;
            if (Rules.RuleState.Active.Loot.Mode != Wildblood.Loot.LootMode.Vanilla) {
                factor *= Rules.RuleState.Active.Loot.GlobalMultiplier * Rules.RuleState.Active.Loot.BossMultiplier;
            }
            // The rollers are fixed and assume one player: min gives the low end, and max - 1
            // gives the high end, matching Unity's integer Random.Range, whose upper bound is
            // exclusive.
            var low = material.Roll(stars, 1, factor, (min, _) => min);
            var high = material.Roll(stars, 1, factor, (_, max) => max - 1);
            var item = prefab.GetComponent<ItemDrop>();
            var name = item != null ? item.m_itemData.m_shared.m_name : prefab.name;
            if (global::Localization.instance != null) name = global::Localization.instance.Localize(name);
            return "\n<color=orange>" + WildbloodText.Format("boss_material_reward", low, high, name) + "</color>";
        }

        /// <summary>
        /// Removes the entry only if it still holds this context, so a stale context cannot evict a
        /// newer plan.
        /// </summary>
        internal static void End(Context context) { if (context != null) { Context current; if (active.TryGetValue(context.Creature, out current) && current == context) active.Remove(context.Creature); } }

        internal static Context Enter(CharacterDrop drop) {
            Context context;
            var creature = drop.GetComponent<Character>();
            if (creature == null || !active.TryGetValue(creature, out context)) return null;
            // A counter rather than a flag, because Ragdoll.Setup can run while OnDeath is still
            // in scope.
            context.NativeDepth++;
            return context;
        }

        internal static void Leave(Context context) { if (context != null) context.NativeDepth--; }

        internal static void Reset() { active.Clear(); plans = new System.Runtime.CompilerServices.ConditionalWeakTable<Character, Context>(); }

        internal sealed class Context { internal Character Creature; internal GameObject Prefab; internal int Amount; internal bool Issued; internal int NativeDepth; }
    }

    [HarmonyLib.HarmonyPatch(typeof(CharacterDrop), "OnDeath")]
    internal static class BossRewardDropScope {
        private static void Prefix(CharacterDrop __instance, out BossMaterialRewards.Context __state) { __state = BossMaterialRewards.Enter(__instance); }
        /// <summary>
        /// The finalizer runs even when OnDeath throws, so the depth is always restored; returning
        /// __exception rethrows it unchanged.
        /// </summary>
        private static Exception Finalizer(Exception __exception, BossMaterialRewards.Context __state) { BossMaterialRewards.Leave(__state); return __exception; }
    }

    [HarmonyLib.HarmonyPatch(typeof(Ragdoll), "Setup")]
    internal static class BossRewardRagdollScope {
        /// <summary>
        /// A null drop gives a null state, which Leave ignores.
        /// </summary>
        private static void Prefix(CharacterDrop characterDrop, out BossMaterialRewards.Context __state) { __state = characterDrop != null ? BossMaterialRewards.Enter(characterDrop) : null; }
        private static Exception Finalizer(Exception __exception, BossMaterialRewards.Context __state) { BossMaterialRewards.Leave(__state); return __exception; }
    }
}
