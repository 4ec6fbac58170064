/*
 * Pure rules for creature star levels: offspring inheritance, which spawn sources keep their
 * level, restoring parked levels, health fractions and raider star caps.
 */
using System;

namespace ZalraRia.Wildblood.Stars;

public static class TamedStars
{
    public const string OffspringCapability = "cyribex.wildblood.offspring_stars";
    public const int MaxPublishedStars = 8;
    public static readonly Version OffspringVersion = new(1, 0);

    public static bool InheritOffspring(bool starsKept, bool creatureStars) =>
        starsKept && creatureStars;

    // Only Breeding, Egg and Growup keep their birth level.
    public static bool KeepsBirthLevel(SpawnSource source) =>
        source == SpawnSource.Breeding || source == SpawnSource.Egg || source == SpawnSource.Growup;

    /// <summary>
    /// Returns default, with Apply false, unless all gates pass. Stars are clamped to 0..8 and
    /// restored as stars + 1, so stored 12 gives level 9. Without parkedMark, the current level
    /// must equal the parked one and the result must exceed it; with the mark, an equal level is
    /// allowed.
    /// </summary>
    public static ParkedStarRestore ParkedRestore(
        bool tamedStarsOn, bool creatureStarsOn, bool tamed, bool boss,
        bool keepsNativeLevel, bool birth, bool resolved, int currentLevel,
        int storedStars, int parkedGameLevel, bool parkedMark)
    {
        if (!(tamedStarsOn && creatureStarsOn && tamed) || boss
            || keepsNativeLevel || !resolved)
            return default;
        if (parkedGameLevel <= 0 && !parkedMark)
            return default;

        if (currentLevel < 1) currentLevel = 1;
        if (!parkedMark && currentLevel != parkedGameLevel)
            return default;
        int stars = storedStars < 0 ? 0 : storedStars;
        if (stars > MaxPublishedStars) stars = MaxPublishedStars;
        int restored = stars + 1;
        if (restored < currentLevel || (restored == currentLevel && !parkedMark))
            return default;
        return new(true, restored);
    }

    // Health fraction. Both endpoints must be trustworthy; a
    // malformed row must never invent damage that no entity suffered.
    public static float HealthFraction(float health, float max)
    {
        if (float.IsNaN(health) || float.IsInfinity(health)) return 1f;
        if (health <= 0f) return 0f;
        if (float.IsNaN(max) || float.IsInfinity(max) || max <= 0f) return 1f;
        return health >= max ? 1f : health / max;
    }

    /// <summary>
    /// A local host may always adopt the rules; a remote client may do so only once the authority
    /// is ready.
    /// </summary>
    public static bool MayAdoptRules(bool remoteClient, bool authorityReady) =>
        !remoteClient || authorityReady;

    /// <summary>
    /// Extra stars never lower the count: stars 3, extra 4, cap 5 gives 5, while cap 2 keeps it at
    /// 3.
    /// </summary>
    public static int ClampRaiderStars(int stars, int extra, int cap) =>
        extra <= 0 ? stars : Math.Max(stars,
            Math.Min(stars + extra, Math.Max(0, cap)));
}

/// <summary>
/// The default value means no restore.
/// </summary>
public readonly struct ParkedStarRestore
{
    public ParkedStarRestore(bool apply, int level)
    {
        Apply = apply;
        Level = level;
    }

    public bool Apply { get; }
    public int Level { get; }
}
