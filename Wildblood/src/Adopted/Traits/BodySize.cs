using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Traits;

/// <summary>
/// The bars a creature's body costs, measured on the live creature and judged by the core's
/// body-size rule.
/// </summary>
public static class BodySize
{
    /// <summary>
    /// The large-body bars when the creature is large by its collider and base health, else 0.
    /// </summary>
    public static int Barred(Character creature)
    {
        // Only a capsule has a length to measure; any other body is measured by its radius, and
        // no collider at all as no size, which health alone never makes large.
        float radius = creature.m_collider != null ? creature.GetRadius() : 0f;
        float length = creature.m_collider is CapsuleCollider capsule ? Mathf.Max(capsule.height, radius * 2f) : radius * 2f;
        return Wildblood.Traits.BodySize.IsLarge(radius, length, creature.GetMaxHealthBase())
            ? Wildblood.Traits.BodySize.LargeBars
            : 0;
    }
}
