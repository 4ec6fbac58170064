namespace ZalraRia.Wildblood.Adopted.Traits;

/// <summary>
/// Where a creature's stored biome came from. Manual: set with its traits from outside, not read
/// from where it spawned.
/// </summary>
public enum BiomeSource
{
    Manual
}
