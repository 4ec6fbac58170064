using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Util;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Runtime;
using ZalraRia.Wildblood.Stars;
using ZalraRia.Wildblood.Traits;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Mutations
{
    /// <summary>
    /// A Juggernaut cannot be pushed back or staggered: blows land, but it keeps its footing.
    /// </summary>
    public static class Juggernaut
    {
        /// <summary>The creature is a ready Juggernaut whose mutation acts.</summary>
        public static bool Holds(Character creature)
        {
            EliteController controller = ReadyElites.Of(creature);
            if (controller == null || !controller.Traits.Has(Mutation.Juggernaut)) return false;
            bool keepTraits = Plugin.Settings?.Get(WildbloodSettings.Traits.TamedKeepTraits) != false;
            return !TamedTraits.Stripped(keepTraits, creature.IsTamed());
        }

        /// <summary>
        /// Whether a push on a Juggernaut goes ahead. Only a push with no force to it does; any
        /// other is held off, its whole force spent on the Juggernaut's own footing.
        /// </summary>
        public static bool OwnRecoil(Character creature, Vector3 dir, float force)
        {
            if (force <= 0f || dir == Vector3.zero) return true;
            if (Log.Diagnostics) Log.Diag($"{creature.name} held its ground against a push of {force:0.0}");
            return false;
        }

        /// <summary>The stagger a blow would build up is taken by the Juggernaut and never adds up.</summary>
        public static void Absorb(Character creature, float damage, HitData hit)
        {
            if (Log.Diagnostics && damage > 0f) Log.Diag($"{creature.name} absorbed {damage:0.0} stagger");
        }

        /// <summary>A stagger that still reaches the Juggernaut is shrugged off.</summary>
        public static void Shrug(Character creature)
        {
            if (Log.Diagnostics) Log.Diag($"{creature.name} shrugged off a stagger");
        }
    }
}
