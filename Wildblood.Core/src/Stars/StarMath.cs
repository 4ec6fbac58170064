namespace ZalraRia.Wildblood.Stars;

public static class StarMath
{
    /// <summary>
    /// Level 1 is 0 stars and level 3 is 2 stars. Zero or negative levels give 0 stars.
    /// </summary>
    public static int StarsOfLevel(int level)
    {
        return System.Math.Max(0, level - 1);
    }

    /// <summary>The player-facing level a star count is written as: one plus the stars it carries, since level one
    /// is unpowered. Clamps a negative count to level one rather than storing a level below it.</summary>
    public static int LevelOfStars(int stars)
    {
        return System.Math.Max(0, stars) + 1;
    }

    /// <summary>
    /// With the creature defaults, base 100 at 2 stars gives 195.
    /// </summary>
    public static float MaxHealth(float baseHealth, StarPower power, int stars)
    {
        return baseHealth * power.HpAt(stars);
    }
}
