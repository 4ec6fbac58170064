using System.Globalization;
using ZalraRia.Wildblood.Adopted.Breeding;
using ZalraRia.Wildblood.Stars;
using ZalraRia.Wildblood.Traits;

namespace ZalraRia.Wildblood.Adopted.Traits;

/// <summary>
/// What an egg will hatch into, read from the item's custom data.
/// </summary>
internal static class EggData
{
    /// <summary>
    /// The current trait blob wins, its stars read from the egg's quality (its level); otherwise
    /// the legacy "level,mutations,biome" record. Null when the egg carries neither.
    /// </summary>
    public static Lineage.Newborn Read(ItemDrop.ItemData item)
    {
        if (item == null) return null;
        var data = item.m_customData;
        if (data.TryGetValue(TraitKeys.Blob, out string blob) && TraitBlob.TryDecode(blob, out TraitSet set))
            return new Lineage.Newborn(new CreatureTraits(StarMath.StarsOfLevel(item.m_quality), set.Mutations), TraitStore.NativeBiome(set.Biome));
        if (!data.TryGetValue(TraitKeys.EggTraits, out string record) && !data.TryGetValue(TraitKeys.Legacy(TraitKeys.EggTraits), out record))
            return null;
        var part = record.Split(',');
        // All three fields must be non-negative invariant integers, as the traits capability reads them.
        if (part.Length != 3 ||
            !int.TryParse(part[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int level) || level < 0 ||
            !int.TryParse(part[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int mask) || mask < 0 ||
            !int.TryParse(part[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int biome) || biome < 0)
            return null;
        return new Lineage.Newborn(new CreatureTraits(StarMath.StarsOfLevel(level), mask), (Heightmap.Biome)biome);
    }
}
