namespace ZalraRia.Wildblood.Stars;

/// <summary>
/// What a taming does to a creature's natural traits.
/// </summary>
public static class TamedTraits
{
    /// <summary>Strip the traits of a tamed creature when the setting is off.</summary>
    public static bool Stripped(bool keepTraits, bool tamed)
    {
        // A wild creature keeps its traits whatever the setting.
        return !keepTraits && tamed;
    }
}
