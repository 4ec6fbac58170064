using ZalraRia.Wildblood.Adopted.Patches;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Scaling;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Runtime;
using ZalraRia.Wildblood.Stars;
using ZalraRia.Wildblood.Traits;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Mutations
{
    /// <summary>
    /// A Plated creature's plates stand as armour of its armour value against every hit it takes, as
    /// a player's armour does: a hit of twice the armour or more loses the armour, a smaller one
    /// keeps its share of four times the armour. They never take off more than its max reduction
    /// percent of a hit.
    /// </summary>
    internal static class PlatedArmour
    {
        /// <summary>On the creature's owner, before the hit lands.</summary>
        public static void Apply(Struck struck)
        {
            EliteController plated = ReadyElites.Of(struck.Victim);
            if (plated == null || !plated.Traits.Has(Mutation.Plated) || Stripped(struck.Victim)) return;
            float damage = struck.Hit.GetTotalDamage();
            float armour = Mathf.Max(0f, Enhance.Magnitude(plated.Rules, plated.Traits, Mutation.Plated, "armour"));
            if (damage <= 0f || armour <= 0f) return;
            float after = damage < armour * 2f ? damage * damage / (armour * 4f) : damage - armour;
            float most = Mathf.Clamp(plated.Rules.PowerOf(Mutation.Plated, "max reduction"), 0f, 100f) / 100f;
            struck.Hit.ApplyModifier(Mathf.Max(after / damage, 1f - most));
        }

        /// <summary>Whether a tame has lost its traits (Tamed Keep Traits off), plates and ward with them.</summary>
        internal static bool Stripped(Character creature) =>
            TamedTraits.Stripped(Plugin.Settings?.Get(WildbloodSettings.Traits.TamedKeepTraits) != false, creature.IsTamed());
    }
}
