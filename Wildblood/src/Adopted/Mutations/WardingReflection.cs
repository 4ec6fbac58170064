using ZalraRia.Wildblood.Adopted.Patches;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Scaling;
using ZalraRia.Wildblood.Traits;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Mutations
{
    /// <summary>
    /// A Warding creature sends its reflect percent of the health a hit took from it back at the
    /// one who struck it, at most its max reflect, and knocks the striker back by its knockback.
    /// The returned blow names no attacker, so a reflection is never reflected again.
    /// </summary>
    internal static class WardingReflection
    {
        /// <summary>On the creature's owner, after the hit landed and took this much health.</summary>
        public static void Reflect(Struck struck, EliteController warding, float lost)
        {
            Character striker = struck.Attacker;
            if (!warding.Traits.Has(Mutation.Warding) || PlatedArmour.Stripped(struck.Victim) || striker == null || striker == struck.Victim || striker.IsDead() || lost <= 0f) return;
            var rules = warding.Rules;
            float back = lost * Mathf.Max(0f, Enhance.Magnitude(rules, warding.Traits, Mutation.Warding, "reflect")) / 100f;
            back = Mathf.Min(back, Mathf.Max(0f, rules.PowerOf(Mutation.Warding, "max reflect")));
            float knockback = Mathf.Max(0f, Enhance.Magnitude(rules, warding.Traits, Mutation.Warding, "knockback"));
            if (back <= 0f && knockback <= 0f) return;
            Vector3 away = striker.transform.position - struck.Victim.transform.position;
            away.y = 0f;
            var hit = new HitData
            {
                m_point = striker.GetCenterPoint(),
                m_dir = away.sqrMagnitude > 0.0001f ? away.normalized : -struck.Victim.transform.forward,
                m_pushForce = knockback,
                m_hitType = HitData.HitType.EnemyHit
            };
            hit.m_damage.m_damage = back;
            striker.Damage(hit);
        }
    }
}
