namespace ZalraRia.Wildblood.Stars;

/// <summary>The Extreme preset's numbers, read by PresetCaps.</summary>
internal static class PresetTables
{
    /// <summary>Star cap by world tier 0 to 8; never under 5, reaching 8 at the last tiers.</summary>
    public static readonly int[] ExtremeCaps = { 5, 5, 6, 6, 7, 7, 8, 8, 8 };

    /// <summary>Lean by world tier once the biome's boss is down; only entries 1 to 3 are read.</summary>
    public static readonly float[] ExtremeRise = { 1.3f, 1.5f, 1.7f, 1.9f };
}
