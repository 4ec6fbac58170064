using System;

using ZalraRia.Wildblood.Traits;

namespace ZalraRia.Wildblood.Stars;

/// <summary>
/// What is known about one spawn-time star decision, gathered in the engine and handed to Decide(), which touches
/// no Unity type. The RNG is a parameter rather than a field.
/// </summary>
public readonly struct StarRequest
{
    /// <summary>
    /// Null weights throw here. maxStars is not checked.
    /// </summary>
    public StarRequest(
        StarMode mode,
        SpawnSource source,
        bool resolved,
        bool protectedPrefab,
        int existingLevel,
        float[] weights,
        int maxStars)
    {
        Mode = mode;
        Source = source;
        Resolved = resolved;
        ProtectedPrefab = protectedPrefab;
        ExistingLevel = existingLevel;
        Weights = weights ?? throw new ArgumentNullException(nameof(weights));
        MaxStars = maxStars;
    }

    public StarMode Mode { get; }

    public SpawnSource Source { get; }

    /// <summary>Whether the engine has already decided, so the roller reads the existing level rather than rolling.</summary>
    public bool Resolved { get; }

    /// <summary>Protected prefabs get no stars.</summary>
    public bool ProtectedPrefab { get; }

    /// <summary>The level the object already carries.</summary>
    public int ExistingLevel { get; }

    /// <summary>The distribution the roll reads.</summary>
    public float[] Weights { get; }

    /// <summary>The star ceiling the roll is capped to.</summary>
    public int MaxStars { get; }

    /// <summary>
    /// This request with some fields swapped for this decision alone.
    /// </summary>
    public StarRequest With(
        StarMode mode,
        int existingLevel,
        bool? resolved = null,
        bool? protectedPrefab = null,
        SpawnSource? source = null,
        int? maxStars = null)
    {
        // mode and existingLevel must always be given. Weights carries over as the same array.
        return new StarRequest(
            mode,
            source ?? Source,
            resolved ?? Resolved,
            protectedPrefab ?? ProtectedPrefab,
            existingLevel,
            Weights,
            maxStars ?? MaxStars);
    }
}

/// <summary>
/// The outcome of one star decision: the star count and whether it was rolled or kept.
/// </summary>
public readonly struct StarDecision : System.IEquatable<StarDecision>
{
    public StarDecision(int stars, bool rolled)
    {
        Stars = stars;
        Rolled = rolled;
    }

    public int Stars { get; }

    public bool Rolled { get; }

    public bool Equals(StarDecision other)
    {
        return Stars == other.Stars && Rolled == other.Rolled;
    }

    public override bool Equals(object obj)
    {
        return obj is StarDecision other && Equals(other);
    }

    public override int GetHashCode()
    {
        // Distinct for every pair as long as Stars * 2 does not overflow.
        return Stars * 2 + (Rolled ? 1 : 0);
    }

    public override string ToString()
    {
        return Stars + (Rolled ? " stars (rolled)" : " stars (kept)");
    }
}

public static class StarRoller
{
    /// <summary>
    /// Pure spawn-time star decision: one weighted pick at most, on the caller's dice.
    /// </summary>
    public static StarDecision Decide(StarRequest request, IDice dice)
    {
        // Protection and Off win over everything, including an existing level, and give zero
        // stars.
        if (request.ProtectedPrefab || request.Mode == StarMode.Off)
        {
            return new StarDecision(0, false);
        }

        if (request.Mode == StarMode.KeepExisting || request.Resolved || !SpawnSources.Rolls(request.Source))
        {
            // The existing level is converted to stars but not capped to MaxStars.
            return new StarDecision(StarMath.StarsOfLevel(request.ExistingLevel), false);
        }

        // Only the cap is applied here. Any level-up rate must already be in request.Weights.
        float[] weights = StarWeights.Cap(request.Weights, request.MaxStars);
        return new StarDecision(StarWeights.Pick(weights, dice), true);
    }
}
