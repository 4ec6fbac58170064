/*
 * Exposes two version 1.0 capabilities: a reader that turns a creature object into a compact loot
 * descriptor tuple, and the creature loot multiplier. Both fall back to a neutral answer (null or
 * 1) unless the session is authority-ready for the loaded world and the relevant module or product
 * is active. The reader also requires a valid network view, a matching EliteController that
 * reports LootReady, and a valid ZDO.
 */
using System;
using System.Linq;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Runtime;

namespace ZalraRia.Wildblood.Adopted.Adapters {
    internal static class NativeLootCapability {
        internal const string Id = "cyribex.loot.drops";
        internal static void Register(ProductRegistration registration) {
            // The tuple items are, in order: zero-based level, elite flag, boss flag, phantom flag
            // and non-negative tier, as built at the end of Read.
            registration.AddCapability<Func<object, Tuple<int, bool, bool, bool, int>>>(Id, new Version(1, 0), Read);
            registration.AddCapability<Func<float>>("cyribex.loot.creature_multiplier", new Version(1, 0), CreatureMultiplier);
        }
        /// <summary>
        /// Returns the neutral 1 unless the session is ready, its world id is non-zero and matches
        /// the loaded world, and the Loot module is active.
        /// </summary>
        internal static float CreatureMultiplier() {
            // A missing Settings object also yields 1.
            if (!Cyribex.Crucible.Plugin.IsReady || !Cyribex.Crucible.Plugin.Session.AuthorityReady || Cyribex.Crucible.Plugin.Session.WorldId == 0 || ZNet.instance == null
             || ZNet.instance.GetWorldUID() != Cyribex.Crucible.Plugin.Session.WorldId || !WildbloodModules.Active(Integration.WildbloodModule.Loot)
             || Wildblood.Runtime.Plugin.Settings == null) { return 1f; }
            return Wildblood.Runtime.Plugin.Settings.Multipliers.Creature;
        }
        internal static Tuple<int, bool, bool, bool, int> Read(object target) {
            Character creature = target as Character;
            ConfigBlockReason ignored;
            if (creature == null || creature.IsPlayer() || !Wildblood.Runtime.Plugin.Ready
             || !WildbloodModules.ProductActive(out ignored) || !Cyribex.Crucible.Plugin.Session.AuthorityReady
             || Cyribex.Crucible.Plugin.Session.WorldId == 0 || ZNet.instance == null
             || ZNet.instance.GetWorldUID() != Cyribex.Crucible.Plugin.Session.WorldId) {
                return null;
            }
            ZNetView view = creature.m_nview;
            if (view == null || !view.IsValid()) { return null; }
            EliteController controller = creature.GetComponent<EliteController>();
            // A controller still bound to another creature or view is treated as not ready.
            if (controller == null || !controller.LootReady || controller.Creature != creature || controller.View != view) {
                return null;
            }
            ZDO zdo = view.GetZDO();
            if (zdo == null || !zdo.IsValid()) { return null; }
            CreatureTraits traits = controller.Traits;
            // The stored level defaults to 1 and is floored at 1 before subtracting, so level 3
            // gives 2 and a missing or zero level gives 0.
            int level = Math.Max(1, zdo.GetInt(ZDOVars.s_level, 1)) - 1;
            var rule = NativeCreatureRules.Find(creature);
            // && binds tighter than ||, so the tether test counts only for a Tethered creature
            // whose tether is standing.
            bool phantom = rule?.Worthless == true || traits.PhantomCopy || traits.Decoy
                || traits.HasAspect(Bosses.Aspect.Tethered) && Aspects.TetherPair.Standing(AspectStore.GetTether(zdo));
            return Tuple.Create(level, traits.Any || rule?.MiniBoss == true, NativeCreatureRules.IsBoss(creature), phantom, Math.Max(0, traits.Tier));
        }
    }
}
