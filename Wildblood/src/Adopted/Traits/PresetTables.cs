using ZalraRia.Wildblood.Stars;

namespace ZalraRia.Wildblood.Adopted.Traits;

/// <summary>
/// The biome side of the difficulty presets: where a biome stands in the bosses' order, and the
/// star weights and mutation chance a preset starts from there.
/// </summary>
public static class PresetTables
{
    /// <summary>
    /// The biome's place in the bosses' order, Meadows 0 to Deep North 7; -1 for the Ocean, which
    /// has no boss. An unlisted or modded biome takes the Meadows place.
    /// </summary>
    public static int Rank(Heightmap.Biome biome)
    {
        var portable = TraitStore.PortableBiome(biome);
        if (portable == Biome.Ocean) return -1;
        return portable <= Biome.DeepNorth ? (int)portable : 0;
    }

    /// <summary>
    /// Star weights by rank, from rank -1 (Ocean) on; entry N is the weight of N stars. These are
    /// the biome rows of the shipped rule file.
    /// </summary>
    internal static readonly float[][] StarRows =
    {
        new[] { 68f, 12f, 10f, 6f, 3f, 1f },
        new[] { 73f, 10f, 10f, 5f, 1f, 1f },
        new[] { 62f, 15f, 12f, 6f, 3f, 2f },
        new[] { 52f, 18f, 14f, 8f, 5f, 3f },
        new[] { 42f, 20f, 17f, 10f, 7f, 4f },
        new[] { 32f, 22f, 20f, 13f, 8f, 5f },
        new[] { 22f, 22f, 22f, 16f, 11f, 7f },
        new[] { 16f, 22f, 26f, 21f, 11f, 4f },
        new[] { 16f, 22f, 26f, 21f, 11f, 4f },
    };

    /// <summary>The 0-star mutation chance by rank, from rank -1 on, again from the shipped biome rows.</summary>
    internal static readonly float[] MutationChances = { 3f, 2.5f, 3.5f, 4f, 5f, 6f, 6.5f, 7.5f, 7.5f };
}
