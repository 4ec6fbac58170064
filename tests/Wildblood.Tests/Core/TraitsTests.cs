/*
 * Unit tests for creature traits: the versioned text blob that stores them, its egg encoding, and
 * its lenient and legacy decoding. They also cover how a child's traits are drawn from mother and
 * sire through queued FixedDice draws.
 */
using System;
using ZalraRia.Wildblood.Stars;
using ZalraRia.Wildblood.Traits;
using Xunit;

namespace Wildblood.Tests.Core;

public class TraitsTests
{
    [Fact]
    public void Blob_round_trips_and_survives_an_egg()
    {
        var traits = new TraitSet(Mutations.Bit(Mutation.Mad), new[] { Modifier.Frost, Modifier.Fire, Modifier.Fire }, Biome.Swamp);
        string blob = TraitBlob.Encode(traits);
        // Modifiers come out deduplicated and sorted, so Frost, Fire, Fire encodes as fire,frost.
        Assert.Equal("wb1;m=mad;c=fire,frost;b=swamp", blob);
        Assert.True(TraitBlob.TryDecode(TraitBlob.EggDecode(TraitBlob.EggEncode(blob)), out var back));
        Assert.Equal(traits, back);
        // A plain set encodes to nothing at all.
        Assert.Equal("", TraitBlob.Encode(TraitSet.Plain(Biome.Plains)));
    }

    [Fact]
    public void Decode_drops_unknown_names_reads_legacy_and_refuses_other_versions()
    {
        // Unknown names are skipped and an unknown biome becomes Other, yet the blob still
        // decodes.
        Assert.True(TraitBlob.TryDecode("wb1;m=mad,nosuch;c=fire;b=nowhere", out var lenient));
        Assert.Equal(Mutations.Bit(Mutation.Mad), lenient.Mutations);
        Assert.Equal(Biome.Other, lenient.Biome);
        // The legacy form carries a number of mutation bits; 3 here covers Mad and Bloated. A
        // negative number is refused.
        Assert.True(TraitBlob.TryDecode("ecr:3", out var legacy));
        Assert.Equal(Mutations.Bit(Mutation.Mad) | Mutations.Bit(Mutation.Bloated), legacy.Mutations);
        Assert.False(TraitBlob.TryDecode("ecr:-1", out _));
        // Another version is refused and leaves a plain set behind, and an overlong blob is
        // refused as well.
        Assert.False(TraitBlob.TryDecode("wb2;m=mad", out var refused));
        Assert.True(refused.IsPlain);
        Assert.False(TraitBlob.TryDecode("wb1;" + new string('x', 300), out _));
    }

    [Fact]
    public void Child_inherits_mother_modifiers_and_at_most_one_allowed_mutation()
    {
        var mother = new TraitSet(Mutations.Bit(Mutation.Mad), new[] { Modifier.Fire, Modifier.Frost }, Biome.Meadows);
        var sire = new TraitSet(Mutations.Bit(Mutation.Cloaked) | Mutations.Bit(Mutation.Bloated), new[] { Modifier.Spirit }, Biome.Swamp);
        int enabled = Mutations.AllBits, barred = Mutations.Bit(Mutation.Bloated);
        // Pool is Mad, Cloaked (Bloated barred); the percent draw passes, 0.9 picks the second.
        var child = TraitInheritance.Inherit(mother, sire, 50f, enabled, barred, m => m != Modifier.Frost, new FixedDice(0.1f, 0.9f));
        Assert.Equal(Mutations.Bit(Mutation.Cloaked), child.Mutations);
        // Frost fails the predicate, so only Fire passes from the mother, and the sire's Spirit is
        // not inherited.
        Assert.Equal(new[] { Modifier.Fire }, child.Modifiers);
        Assert.Equal(Biome.Meadows, child.Biome);

        // A first draw of 0.6 misses the 50 percent chance, so no mutation is picked.
        var failed = TraitInheritance.Inherit(mother, sire, 50f, enabled, barred, _ => true, new FixedDice(0.6f));
        Assert.Equal(0, failed.Mutations);
        // Kept off: no draw at all.
        Assert.Equal(0, TraitInheritance.Inherit(mother, sire, 100f, enabled, 0, _ => true, new FixedDice(), false).Mutations);
        Assert.Throws<ArgumentNullException>(() => TraitInheritance.Inherit(null!, sire, 1f, enabled, 0, _ => true, new FixedDice()));
        // The sire blob is unreadable, yet the child still comes out equal to the mother's blob.
        Assert.Equal("wb1;m=mad;c=fire;b=meadows",
            TraitInheritance.Inherit("wb1;m=mad;c=fire;b=meadows", "garbage", 100f, enabled, 0, _ => true, new FixedDice(0f, 0f)));
    }
}
