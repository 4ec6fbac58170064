using System.Collections.Generic;
using ZalraRia.Wildblood.Bosses;

namespace ZalraRia.Wildblood.Adopted.Traits;

/// <summary>
/// What a boss wears: its headline Aspect, and which of the other Aspects it also carries.
/// </summary>
public readonly struct BossAspects(Aspect headline, int extras)
{
    /// <summary>
    /// No Aspect and none of the others.
    /// </summary>
    public static readonly BossAspects None = new(Aspect.None, 0);

    public readonly Aspect Headline = headline;

    /// <summary>Mask bits, Aspect by value.</summary>
    public readonly int Extras = extras;

    /// <summary>The traits for the given stars, with the headline Aspect and the extras.</summary>
    public CreatureTraits ToTraits(int stars) => new(stars, Headline) { ExtraAspects = Extras };

    /// <summary>The extras other than the headline, in catalog order.</summary>
    public IEnumerable<Aspect> ExtrasInOrder()
    {
        foreach (var aspect in AspectCatalog.InOrder)
        {
            // The headline is skipped even if its bit is set, so it never shows twice. A bit is 1
            // shifted by the Aspect's value.
            if (aspect != Headline && (Extras & (1 << (int)aspect)) != 0)
                yield return aspect;
        }
    }
}
