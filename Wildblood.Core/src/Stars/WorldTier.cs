using System;
using System.Linq;

using ZalraRia.Wildblood.Config;

namespace ZalraRia.Wildblood.Stars;

/// <summary>
/// Pure resolution of the world's difficulty tier, kept out of the engine so the step-up guard can be tested without Unity.
/// </summary>
public static class WorldTier
{
    /// <summary>
    /// The tier: zero while disabled, the pin when one is set, otherwise how many of the named boss keys are
    /// set.
    /// </summary>
    public static int Compute(bool enabled, string bossKeys, int overrideTier, Func<string, bool> isKeySet)
    {
        // Checked before the enabled flag, so a null lookup throws even while disabled.
        if (isKeySet is null)
        {
            throw new ArgumentNullException(nameof(isKeySet));
        }

        if (!enabled)
        {
            return 0;
        }

        // A pin of 0 is valid and forces tier 0. Only a negative value means no pin.
        if (overrideTier >= 0)
        {
            return overrideTier;
        }

        // Keys are lowercased before the lookup.
        return NameList.Parse(bossKeys).Count(k => isKeySet(k.ToLowerInvariant()));
    }

    /// <summary>Only a step up counts: the same tier or a lower one does not.</summary>
    public static bool Hardened(int previous, int current)
    {
        return current > previous;
    }
}
