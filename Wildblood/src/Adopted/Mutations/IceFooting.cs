using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Mutations;

/// <summary>
/// Grip held by the ground under a creature's feet: set while it stands in a patch, read when it moves.
/// </summary>
internal static class IceFooting
{
    /// <summary>The step the grip constant is quoted for, so a different frame rate slides a comparable amount.</summary>
    private const float ReferenceStep = 0.02f;

    /// <summary>The grip the ground gives back, from practically nothing (0.01) to full (1).</summary>
    public static float Grip { get; private set; } = 1f;

    /// <summary>True while feet are set and movement has to be slid rather than passed through.</summary>
    public static bool Slipping => Grip < 1f;

    /// <summary>
    /// The 0.01 floor keeps carry above zero, so requested movement always has some effect.
    /// </summary>
    public static void Set(float grip) => Grip = Mathf.Clamp(grip, 0.01f, 1f);

    public static void Clear() => Grip = 1f;

    /// <summary>
    /// Pulls requested movement towards what the creature is already travelling, by how much the ground gives.
    /// </summary>
    public static void Slide(ref Vector3 wanted, Vector3 moving)
    {
        // Grip is scaled to the real step. At grip 0.5, a 0.02 step gives a carry of 0.5 and a
        // 0.04 step gives 0.75.
        var carry = 1f - Mathf.Pow(1f - Grip, Time.fixedDeltaTime / ReferenceStep);
        // Only horizontal movement slides. Vertical movement passes through.
        wanted.x = moving.x + (wanted.x - moving.x) * carry;
        wanted.z = moving.z + (wanted.z - moving.z) * carry;
    }

    /// <summary>Scales a collider's friction by the ground under its feet.</summary>
    public static void Loosen(PhysicsMaterial material)
    {
        // This multiplies the current values, so calling it twice on one material compounds the
        // loss.
        material.staticFriction *= Grip;
        material.dynamicFriction *= Grip;
        // Multiply combines this friction with the other surface's instead of averaging the two.
        material.frictionCombine = PhysicsMaterialCombine.Multiply;
    }
}
