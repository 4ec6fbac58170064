namespace ZalraRia.Wildblood.Stars;

public static class DistanceScaling
{
    /// <summary>
    /// Indices into the scaling list, which reads [damage per step, health per step, step in
    /// meters, maximum steps].
    /// </summary>
    public const int Damage = 0;
    public const int Health = 1;

    public const string DefaultBandText = "[0.03, 0.08, 1000, 5]";
    private const float DefaultStepMeters = 1000f;

    public static readonly float[] DefaultBand = new float[] { 0.03f, 0.08f, 1000f, 5f };

    /// <summary>
    /// No external input collapses the number to zero, rolls it negative, or turns it into not-a-number. A
    /// missing or non-positive step falls back to the default. A missing or non-positive cap means uncapped.
    /// </summary>
    public static float Multiplier(float distance, System.Collections.Generic.IReadOnlyList<float> scaling, int valueIndex)
    {
        if (scaling == null || valueIndex < 0 || scaling.Count <= valueIndex)
        {
            return 1f;
        }

        float per = System.Math.Max(0f, scaling[valueIndex]);
        if (per <= 0f || float.IsNaN(per) || float.IsInfinity(per))
        {
            return 1f;
        }

        if (float.IsNaN(distance) || float.IsInfinity(distance) || distance <= 0f)
        {
            return 1f;
        }

        float step = scaling.Count >= 3 && scaling[2] > 0f ? scaling[2] : DefaultStepMeters;
        // With the default band at 2500 m, the step is 1000, so there are 2 groups and health is 1
        // + 2 * 0.08 = 1.16. The cap of 5 steps limits health to 1.4.
        int groups = (int)System.Math.Floor(distance / step);

        if (scaling.Count >= 4 && scaling[3] > 0f)
        {
            // A cap is floored, so 0.5 floors to zero steps and the multiplier stays 1.
            groups = System.Math.Min(groups, (int)System.Math.Floor(scaling[3]));
        }

        return System.Math.Max(0f, 1f + groups * per);
    }

    public static float Horizontal(float x, float z)
    {
        // Height is ignored, so only the ground distance counts.
        return (float)System.Math.Sqrt(x * x + z * z);
    }

    public static bool Active(bool enabled, SpawnSource source)
    {
        if (!enabled)
        {
            return false;
        }

        // A portal summons at the player and a seeded point inside the rift, and a chest bonus lands on a
        // protected statue's own position, so none of them is far from the player the measure defines.
        switch (source)
        {
            // Unlike SpawnSources.Rolls, RiftContinuation is not listed here, so it still scales
            // with distance.
            case SpawnSource.RiftPortal:
            case SpawnSource.RiftPack:
            case SpawnSource.Guardian:
            case SpawnSource.ChestGuardian:
            case SpawnSource.ChestPack:
                return false;

            default:
                return true;
        }
    }
}
