/*
 * Stores a patch's centre, squared radius and effect values, and tests whether feet stand inside
 * it.
 */
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Mutations;

/// <summary>One patch left on the ground by an attack.</summary>
internal struct GroundPatch
{
    private const float Reach = 1.5f;

    public Vector3 Point;
    public float RadiusSq;
    public float Until;
    public float Slow;
    public float Grip;
    public float Burn;

    public bool Covers(Vector3 feet)
    {
        var dx = feet.x - Point.x;
        var dz = feet.z - Point.z;
        // Squared XZ distance avoids a root; height may differ by at most 1.5.
        return dx * dx + dz * dz <= RadiusSq && Mathf.Abs(feet.y - Point.y) <= Reach;
    }
}
