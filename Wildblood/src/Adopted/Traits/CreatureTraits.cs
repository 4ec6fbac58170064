using System.Collections.Generic;
using ZalraRia.Wildblood.Bosses;
using ZalraRia.Wildblood.Traits;

namespace ZalraRia.Wildblood.Adopted.Traits;

/// <summary>
/// What one creature carries: its stars, its mutation bits, and for a boss its headline Aspect and
/// the other Aspects it also wears.
/// </summary>
public sealed class CreatureTraits
{
    public CreatureTraits(int stars, int mask)
    {
        Stars = stars;
        // Bits with no mutation are dropped, as the blob does.
        Mask = mask & Wildblood.Traits.Mutations.AllBits;
    }

    public CreatureTraits(int stars, Aspect headline)
    {
        Stars = stars;
        Aspect = headline;
    }

    public int Stars { get; }

    /// <summary>Mutation bits, one per mutation by value.</summary>
    public int Mask { get; }

    public Aspect Aspect { get; init; }

    /// <summary>Aspect bits, Aspect by value; the headline may or may not be among them.</summary>
    public int ExtraAspects { get; init; }

    /// <summary>A phantom copy of a boss, split off the one that owns it.</summary>
    public bool PhantomCopy { get; init; }

    /// <summary>A decoy a Cloning creature put up: it wears the mutations but none of them act.</summary>
    public bool Decoy { get; init; }

    /// <summary>The echo of an Echoing boss.</summary>
    public bool Echo { get; init; }

    /// <summary>The world tier the creature was rolled at.</summary>
    public int Tier { get; init; }

    /// <summary>Any mutation or Aspect at all.</summary>
    public bool Any => Mask != 0 || Aspect != Aspect.None || ExtraAspects != 0;

    /// <summary>Whether the mutation's bit is set, whether or not it acts.</summary>
    public bool Wears(Mutation mutation) => (Mask & Wildblood.Traits.Mutations.Bit(mutation)) != 0;

    /// <summary>Whether the mutation acts on this creature; a decoy only wears its mutations.</summary>
    public bool Has(Mutation mutation) => !Decoy && Wears(mutation);

    /// <summary>A mutation on a creature of five stars or more, which the large star power scales.</summary>
    public bool OnLargeStar(Mutation mutation) => Stars >= 5 && Has(mutation);

    public bool HasAspect(Aspect aspect) =>
        aspect != Aspect.None && (Aspect == aspect || (ExtraAspects & Bosses.Aspects.Bit(aspect)) != 0);

    /// <summary>The mutations worn, in catalog order.</summary>
    public IEnumerable<Mutation> Active() => Wildblood.Traits.Mutations.Of(Mask);

    /// <summary>The headline Aspect first, then the extras in catalog order, each once.</summary>
    public IEnumerable<Aspect> Aspects()
    {
        if (Aspect != Aspect.None)
            yield return Aspect;
        foreach (var aspect in Bosses.Aspects.InOrder)
            if (aspect != Aspect && (ExtraAspects & Bosses.Aspects.Bit(aspect)) != 0)
                yield return aspect;
    }
}
