/*
 * Reads and writes a creature's trait state on its ZDO, held both as one encoded TraitSet blob
 * (mutations, modifiers, biome) and as separate keys for stars, mask, aspect, tier and biome.
 * Readers trust a decodable blob first and fall back to the separate keys. Writers require
 * ownership and, through CanUpdateModifiers, a blob that is absent or can be rewritten without
 * loss, and most migrate legacy keys before writing. Smaller helpers carry a one-shot sire record,
 * distance factors and devour bonuses.
 */
using System;
using System.Collections.Generic;
using ZalraRia.Wildblood.Stars;
using ZalraRia.Wildblood.Bosses;
using ZalraRia.Wildblood.Traits;

namespace ZalraRia.Wildblood.Adopted.Traits;

public static class TraitStore
{
    /// <summary>
    /// GetString default that lets an absent blob be told apart from a stored empty one.
    /// </summary>
    const string MissingBlob="\0";
    const string NativeLevelKeptKey = "wildblood.cm.native_level_kept";
    /// <summary>
    /// Falls through three flags in turn: the current key, then "wildblood.cm.LevelApplied", then
    /// "CreatureManager_LevelApplied"; a null ZDO gives false.
    /// </summary>
    internal static bool KeepsNativeLevel(ZDO zdo)=>zdo!=null&&zdo.GetBool(NativeLevelKeptKey,zdo.GetBool("wildblood.cm.LevelApplied",zdo.GetBool("CreatureManager_LevelApplied")));
    internal static void MigrateNativeLevel(ZDO zdo)
    {
        if(!CanUpdateModifiers(zdo))return;
        ZalraRia.Wildblood.AdoptedCm.CreatureModifierManager.MigrateOwnedKeys(zdo,LegacyLevelKeys,"wildblood.cm.level_imported");
        // With the applied flag the native level is kept, and an unresolved creature gets stars
        // from it, e.g. level 3 gives 2 and level 0 gives 0, keeping the blob's mutations and
        // taking the biome found at its position.
        if(!zdo.GetBool("wildblood.cm.LevelApplied"))return;
        zdo.Set(NativeLevelKeptKey,true);
        if(IsResolved(zdo))return;
        var existing=ReadSet(zdo);
        Save(zdo,new CreatureTraits(Math.Max(0,zdo.GetInt(ZDOVars.s_level,1)-1),existing.Mutations));
        SetBiome(zdo,Heightmap.FindBiome(zdo.GetPosition()));
    }
    /// <summary>
    /// Checks the legacy key too because Resolved is not among the keys MigrateAuxiliary copies.
    /// </summary>
    public static bool IsResolved(ZDO zdo)=>zdo is not null&&(zdo.GetBool(TraitKeys.Resolved)||zdo.GetBool(TraitKeys.Legacy(TraitKeys.Resolved)));

    public static TraitSet ReadSet(ZDO zdo)
    {
        var blob=zdo.GetString(TraitKeys.Blob,MissingBlob);
        if(blob!=MissingBlob&&TraitBlob.TryDecode(blob,out var exact))return exact;
        // Without a decodable blob, a set is built from the mask key, no modifiers and the biome
        // key.
        return new(TraitKeys.Int(zdo,TraitKeys.Mask),Array.Empty<Modifier>(),PortableBiome(GetBiome(zdo)));
    }

    public static CreatureTraits Load(ZDO zdo)
    {
        TraitKeys.MigrateAuxiliary(zdo);
        var set=ReadSet(zdo);
        // Resolved (current key only) or a kept native level makes stars s_level minus one,
        // clamped at 0; otherwise the Stars key is used. A non-None phantom, clone or echo link
        // sets the matching flag.
        return new(zdo.GetBool(TraitKeys.Resolved)||KeepsNativeLevel(zdo)?Math.Max(0,zdo.GetInt(ZDOVars.s_level,1)-1):TraitKeys.Int(zdo,TraitKeys.Stars),set.Mutations)
        {Aspect=(Aspect)TraitKeys.Int(zdo,TraitKeys.Aspect),ExtraAspects=TraitKeys.Int(zdo,TraitKeys.AspectExtra),
         PhantomCopy=TraitKeys.Id(zdo,TraitKeys.PhantomOf)!=ZDOID.None,Decoy=TraitKeys.Id(zdo,TraitKeys.CloneOf)!=ZDOID.None,Echo=TraitKeys.Id(zdo,TraitKeys.EchoOf)!=ZDOID.None,
         Tier=TraitKeys.Int(zdo,TraitKeys.Tier)};
    }
    public static void Save(ZDO zdo,CreatureTraits traits)
    {
        if(zdo is null||!zdo.IsOwner())return;
        TraitKeys.MigrateAuxiliary(zdo);
        // Migration above runs even when this check then blocks the save.
        if(!CanUpdateModifiers(zdo))return;
        var existing=ReadSet(zdo);
        // Existing modifiers and biome are carried over, so Save changes only the mask and the
        // separate keys.
        var next=new TraitSet(traits.Mask,existing.Modifiers,PortableBiome(GetBiome(zdo)));
        zdo.Set(TraitKeys.Blob,TraitBlob.Encode(next));
        zdo.Set(TraitKeys.Stars,traits.Stars);
        zdo.Set(TraitKeys.Mask,next.Mutations);
        zdo.Set(TraitKeys.Aspect,(int)traits.Aspect);
        zdo.Set(TraitKeys.AspectExtra,traits.ExtraAspects);
        zdo.Set(TraitKeys.Tier,traits.Tier);
        // Once set, Load takes stars from s_level rather than from the Stars key written above.
        zdo.Set(TraitKeys.Resolved,true);
    }
    internal static bool CanUpdateModifiers(ZDO zdo)
    {
        if(zdo is null||!zdo.IsOwner())return false;
        var blob=zdo.GetString(TraitKeys.Blob,MissingBlob);
        return blob==MissingBlob||CanRewriteBlob(blob);
    }
    static bool CanRewriteBlob(string current)
    {
        if(!TraitBlob.TryDecode(current,out var set))return false;
        // "ecr:" blobs pass once they decode; any other blob must re-encode to exactly the same
        // text, so content the encoder would not reproduce is never overwritten.
        if(current.StartsWith("ecr:",StringComparison.Ordinal))return true;
        try{return TraitBlob.Encode(set)==current;}
        catch(ArgumentException){return false;}
    }
    internal static bool TryUpdateModifiers(ZDO zdo,IEnumerable<Modifier> modifiers,int additionalMutations=0)
    {
        if(!CanUpdateModifiers(zdo))return false;
        var current=ReadSet(zdo);
        // Mutations are ORed in, e.g. 5 | 2 gives 7, while the modifier list is replaced whole and
        // the biome kept.
        var next=new TraitSet(current.Mutations|additionalMutations,modifiers,current.Biome);
        // Encoding comes before any write, so a rejected set leaves the ZDO unchanged.
        string encoded;try{encoded=TraitBlob.Encode(next);}
        catch(ArgumentException){return false;}
        TraitKeys.MigrateAuxiliary(zdo);
        zdo.Set(TraitKeys.Blob,encoded);zdo.Set(TraitKeys.Mask,next.Mutations);return true;
    }
    public static bool ApplyBlob(ZDO zdo,string blob)
    {
        if(zdo is null||!zdo.IsOwner()||!TraitBlob.TryDecode(blob,out var set))return false;
        // A live creature's current host is the authority for its portable state.
        if(!CanUpdateModifiers(zdo)||!CanRewriteBlob(blob))return false;
        TraitKeys.MigrateAuxiliary(zdo);
        zdo.Set(TraitKeys.Blob,TraitBlob.Encode(set));
        zdo.Set(TraitKeys.Mask,set.Mutations);zdo.Set(TraitKeys.Stars,Math.Max(0,zdo.GetInt(ZDOVars.s_level,1)-1));
        // A portable Other biome is replaced by the biome at the creature's position; any other
        // value is converted by name.
        var native=(set.Biome is Biome.Other)?Heightmap.FindBiome(zdo.GetPosition()):NativeBiome(set.Biome);
        zdo.Set(TraitKeys.Biome,(int)native);zdo.Set(TraitKeys.Source,(int)BiomeSource.Manual);zdo.Set(TraitKeys.Resolved,true);return true;
    }
    internal static Biome PortableBiome(Heightmap.Biome biome)=>TraitBlob.ParseBiome(biome.ToString());
    /// <summary>
    /// Both conversions go by enum name, case-insensitively on the way back; a name Heightmap.Biome
    /// lacks becomes None.
    /// </summary>
    internal static Heightmap.Biome NativeBiome(Biome biome)=>Enum.TryParse(biome.ToString(),true,out Heightmap.Biome native)?native:Heightmap.Biome.None;

    // Summoner-only CreatureStats transport. The receiving creature clears this one-shot key
    // when it takes the sire.
    public static void SetSire(ZDO zdo,CreatureTraits sire)
    {
        if(zdo is null||!zdo.IsOwner())return;
        TraitKeys.MigrateAuxiliary(zdo);
        // Stars are stored plus one so 0 means no sire: a zero-star sire is stored as 1, a
        // two-star sire as 3.
        zdo.Set(TraitKeys.SireStars,sire!=null?sire.Stars+1:0);
        zdo.Set(TraitKeys.SireMask,sire!=null?sire.Mask:0);
    }
    public static CreatureTraits TakeSire(ZDO zdo)
    {
        var stars=TraitKeys.Int(zdo,TraitKeys.SireStars);if(stars<=0)return null;
        // For the owner, SetSire(null) writes 0 to both keys, so a second call returns null.
        var sire=new CreatureTraits(stars-1,TraitKeys.Int(zdo,TraitKeys.SireMask));SetSire(zdo,null);return sire;
    }
    public static void SetBiome(ZDO zdo,Heightmap.Biome biome)
    {
        if(!CanUpdateModifiers(zdo))return;
        TraitKeys.MigrateAuxiliary(zdo);
        var blob=zdo.GetString(TraitKeys.Blob,MissingBlob);
        // Only an existing, decodable blob gets the new biome; the separate key is written
        // regardless, though GetBiome still prefers the blob.
        if(blob!=MissingBlob&&TraitBlob.TryDecode(blob,out var set))zdo.Set(TraitKeys.Blob,TraitBlob.Encode(new TraitSet(set.Mutations,set.Modifiers,PortableBiome(biome))));
        zdo.Set(TraitKeys.Biome,(int)biome);
    }
    public static Heightmap.Biome GetBiome(ZDO zdo)
    {
        var blob=zdo.GetString(TraitKeys.Blob);
        if(!string.IsNullOrEmpty(blob)&&TraitBlob.TryDecode(blob,out var decoded))return NativeBiome(decoded.Biome);
        return (Heightmap.Biome)TraitKeys.Int(zdo,TraitKeys.Biome);
    }

    public static void SetDistanceScaling(ZDO zdo,float damage,float health)
    {
        if(zdo is null||!zdo.IsOwner())return;
        zdo.Set(TraitKeys.DistanceDamage,damage);zdo.Set(TraitKeys.DistanceHealth,health);
    }
    public static float GetDistanceHealth(ZDO zdo)=>DistanceFactor(zdo,TraitKeys.DistanceHealth);
    public static float GetDistanceDamage(ZDO zdo)=>DistanceFactor(zdo,TraitKeys.DistanceDamage);
    static float DistanceFactor(ZDO zdo,string key)
    {
        if(zdo==null)return 1;
        var value=zdo.GetFloat(key,1);
        // Missing, NaN, infinite, zero or negative factors all come back as 1, a neutral
        // multiplier.
        return float.IsNaN(value)||float.IsInfinity(value)||value<=0?1:value;
    }
    public static float GetDevouredHealth(ZDO zdo)=>TraitKeys.Float(zdo,TraitKeys.DevouredHealth);
    public static float GetDevouredDamage(ZDO zdo)=>TraitKeys.Float(zdo,TraitKeys.DevouredDamage);
    /// <summary>
    /// Migration runs before the read so a legacy total is moved over first; amounts add to the
    /// stored totals, e.g. 10 health plus 5 gives 15.
    /// </summary>
    public static void AddDevoured(ZDO zdo,float health,float damage)
    {if(zdo!=null&&zdo.IsOwner()){TraitKeys.MigrateAuxiliary(zdo);zdo.Set(TraitKeys.DevouredHealth,GetDevouredHealth(zdo)+health);zdo.Set(TraitKeys.DevouredDamage,GetDevouredDamage(zdo)+damage);}}

    // Empty ZDOID means no devourer.
    public static ZDOID GetDevouredBy(ZDO zdo)=>TraitKeys.Id(zdo,TraitKeys.DevouredBy);
    public static void MarkDevouredBy(ZDO zdo,ZDOID devourer){if(zdo!=null&&zdo.IsOwner()){TraitKeys.MigrateAuxiliary(zdo);zdo.Set(TraitKeys.DevouredBy,devourer);}}

    public static long  GetDevourReadyAt(ZDO zdo)=>TraitKeys.Long(zdo,TraitKeys.DevourReadyAt);
    public static void  SetDevourReadyAt(ZDO zdo,long whenMs){if(zdo!=null&&zdo.IsOwner()){TraitKeys.MigrateAuxiliary(zdo);zdo.Set(TraitKeys.DevourReadyAt,whenMs);}}
    /// <summary>
    /// Passed to CreatureModifierManager.MigrateOwnedKeys by MigrateNativeLevel.
    /// </summary>
    static readonly string[] LegacyLevelKeys={"wildblood.cm.LevelApplied","wildblood.cm.LevelHealthApplied","wildblood.cm.LevelHealthMultiplier",
        "wildblood.cm.LevelDamageApplied","wildblood.cm.LevelDamageMultiplier","wildblood.cm.LevelDamageReplacesVanilla"};
}
