/*
 * Builds fresh default per-star multiplier tables for ordinary creatures and bosses, plus the boss
 * star-chance weights. Each call returns new arrays, so a caller can edit its copy without
 * changing what later calls return.
 */
namespace ZalraRia.Wildblood.Stars;

/// <summary>
/// Default per-star multipliers for the creature and boss groups. Index 0 is the unstarred baseline; index N is
/// the value applied at N stars.
/// </summary>
public static class StarPowerDefaults
{
    public static StarPower Creatures()
    {
        return new StarPower
        {
            Growth = new[] { 0.06f, 0.10f, 0.15f,  0.20f, 0.25f, 0.30f, 0.35f, 0.40f, 0.45f },
            Hp     = new[] { 1.0f,   1.4f,   1.95f, 2.6f, 3.3f, 4.0f, 4.7f, 5.4f, 6.1f },
            Attack = new[] { 1.0f,   1.15f,  1.30f, 1.50f, 1.75f, 2.00f, 2.25f, 2.50f, 2.75f },
            SwingSpeed = new[] { 1.0f, 1.02f, 1.05f, 1.08f, 1.12f, 1.16f, 1.19f, 1.22f, 1.25f },
            Speed  = new[] { 1.0f,   1.0f,   1.03f, 1.06f, 1.10f, 1.15f, 1.18f, 1.21f, 1.24f },
            Drops  = new[] { 1.0f,   1.0f,   1.5f, 2.0f, 2.5f, 3.0f, 3.5f, 4.0f, 4.5f },
        };
    }

    /// <summary>
    /// The boss tables stop at five stars, and SwingSpeed and Speed hold only the unstarred entry.
    /// </summary>
    public static StarPower Bosses()
    {
        return new StarPower
        {
            Growth = new[] { 0f, 0.05f, 0.10f, 0.15f, 0.20f, 0.20f },
            Hp = new[] { 1f, 1.5f, 2.25f, 3.4f, 5.1f, 7.6f },
            Attack = new[] { 1f, 1.25f, 1.55f, 1.9f, 2.3f, 2.75f },
            SwingSpeed = new[] { 1f },
            Speed = new[] { 1f },
        };
    }

    /// <summary>
    /// The four weights sum to 100.
    /// </summary>
    public static float[] BossStarChances()
    {
        return new[] { 90f, 6f, 3f, 1f };
    }
}
