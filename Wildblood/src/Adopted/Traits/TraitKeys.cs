/*
 * Names every ZDO key the creature traits use and reads them with a fallback to an older key
 * scheme. Each "wildblood." key has a legacy twin built by Legacy. The Int, Float, Long and Id
 * readers prefer the current key and consult the legacy one only until the ZDO carries the
 * imported flag. MigrateAuxiliary, run by the owner, copies the listed legacy values into absent
 * current keys and then sets that flag.
 */
using System;

namespace ZalraRia.Wildblood.Adopted.Traits;

public static class TraitKeys
{
    /// <summary>
    /// The values are hashed with GetStableHashCode on every read and write, so editing a string
    /// makes data already stored under it unreachable.
    /// </summary>
    public const string Resolved="wildblood.resolved", Stars="wildblood.stars", Mask="wildblood.mask", Biome="wildblood.biome", Tier="wildblood.tier",
        SireStars="wildblood.sire_stars", SireMask="wildblood.sire_mask", EggTraits="wildblood.egg", DevouredHealth="wildblood.dev_hp",
        DevouredDamage="wildblood.dev_dmg", Generation="wildblood.gen", CascadeRoot="wildblood.root", MiasmaTrail="wildblood.miasma",
        MiasmaSeq="wildblood.miasma_seq", DevourReadyAt="wildblood.dev_ready", LootFilledAt="wildblood.loot_at", DevouredBy="wildblood.devoured_by",
        DevouredMeals="wildblood.dev_meals", Pouch="wildblood.stolen", PouchDrops="wildblood.stolen.drops", TheftOutcomes="wildblood.stolen.outcomes", Aspect="wildblood.aspect",
        AspectExtra="wildblood.aspect_extra", AltarExtra="wildblood.altar_extra", AltarAspect="wildblood.altar_aspect", AltarShiftAt="wildblood.altar_shift",
        AltarStars="wildblood.altar_stars", TwinPartner="wildblood.twin", PhantomOf="wildblood.phantom_of", PhantomSplits="wildblood.phantom_splits",
        PhantomOrder="wildblood.phantom_order", SummonWaves="wildblood.waves", BossDamage="wildblood.boss_dmg", Adapted="wildblood.adaptive", Fixated="wildblood.fixated",
        FixatedAt="wildblood.fixated_at", BlinkedAt="wildblood.blink_at", StormAt="wildblood.storm_at",
        StormCircles="wildblood.storm", Quarry="wildblood.quarry", GravityAt="wildblood.gravity_at",
        CorpseScale="wildblood.corpse_scale", CorpseStars="wildblood.corpse_stars",
        TetherPartner="wildblood.tether", PortalAt="wildblood.portal_at", PortalSpot="wildblood.portal_spot", ShriekAt="wildblood.shriek_at",
        FrostTrail="wildblood.frost_trail", FrostTrailSeq="wildblood.frost_trail_seq",
        MudTrail="wildblood.mud_trail", MudTrailSeq="wildblood.mud_trail_seq", FireTrail="wildblood.fire_trail",
        FireTrailSeq="wildblood.fire_trail_seq", Howled="wildblood.howled",
        EchoOf="wildblood.echo_of", CloneDecoy="wildblood.clone_decoy", CloneOf="wildblood.clone_of", Clones="wildblood.clones", CloneAt="wildblood.clone_at",
        TornadoAt="wildblood.tornado_at", TornadoWave="wildblood.tornado", TornadoTrack="wildblood.tornado_track",
        DistanceHealth="wildblood.dist_health", DistanceDamage="wildblood.dist_damage", Blob="wildblood.traits", Source = "wildblood.source";
    /// <summary>
    /// Per-ZDO flag set at the end of MigrateAuxiliary; once true, the readers below stop
    /// consulting legacy keys.
    /// </summary>
    const string LegacyImported="wildblood.imported.ecr_aux";
    /// <summary>
    /// Swaps the ten-character "wildblood." prefix for "ecr_", e.g. "wildblood.stars" becomes
    /// "ecr_stars" and "wildblood.stolen.drops" becomes "ecr_stolen.drops"; keys without the prefix
    /// come back unchanged.
    /// </summary>
    public static string Legacy(string key) => key.StartsWith("wildblood.", StringComparison.Ordinal) ? "ecr_"+key[10..] : key;
    internal static bool Imported(ZDO zdo)=>zdo.GetBool(LegacyImported);
    /// <summary>
    /// The legacy value is the default for the current key, so a stored current value always wins;
    /// after import the plain fallback is the default instead.
    /// </summary>
    internal static int Int(ZDO zdo,string key,int fallback=0)=>zdo.GetInt(key.GetStableHashCode(),Imported(zdo)?fallback:zdo.GetInt(Legacy(key).GetStableHashCode(),fallback));
    internal static float Float(ZDO zdo,string key,float fallback=0f)=>zdo.GetFloat(key.GetStableHashCode(),Imported(zdo)?fallback:zdo.GetFloat(Legacy(key).GetStableHashCode(),fallback));
    internal static long Long(ZDO zdo,string key)=>zdo.GetLong(key.GetStableHashCode(),Imported(zdo)?0:zdo.GetLong(Legacy(key).GetStableHashCode()));
    /// <summary>
    /// ZDOID.None counts as absent: the current id is returned when it is set or the ZDO is already
    /// imported, otherwise the legacy id, which may itself be None.
    /// </summary>
    internal static ZDOID Id(ZDO zdo,string key)=>zdo.GetZDOID(ZDO.GetHashZDOID(key))is var value&&value!=ZDOID.None||Imported(zdo)?value:zdo.GetZDOID(ZDO.GetHashZDOID(Legacy(key)));
    internal static void MigrateAuxiliary(ZDO zdo)
    {
        // Only the owner writes, and the imported flag turns every later call into an early exit.
        if(!zdo.IsOwner()||Imported(zdo))return;
        foreach(var key in new[]{Stars,Mask,Biome,Tier,SireStars,SireMask,Generation,MiasmaSeq,Aspect,AspectExtra,AltarExtra,AltarAspect,AltarStars,PhantomSplits,SummonWaves,Adapted,CorpseStars,FrostTrailSeq,MudTrailSeq,Clones})
        {const int Missing=int.MinValue;var current=zdo.GetInt(key.GetStableHashCode(),Missing);var legacy=zdo.GetInt(Legacy(key).GetStableHashCode(),Missing);if(current==Missing&&legacy!=Missing)zdo.Set(key,legacy);}
        foreach(var key in new[]{DevourReadyAt,LootFilledAt,AltarShiftAt,FixatedAt,BlinkedAt,StormAt,GravityAt,PortalAt,ShriekAt,CloneAt,TornadoAt})
        {const long Missing=long.MinValue;var current=zdo.GetLong(key.GetStableHashCode(),Missing);var legacy=zdo.GetLong(Legacy(key).GetStableHashCode(),Missing);if(current==Missing&&legacy!=Missing)zdo.Set(key,legacy);}
        // The loops that follow keep the same copy-only-if-missing rule, using NaN for floats,
        // null for strings and byte arrays, and ZDOID.None for ids as the absent marker.
        foreach(var key in new[]{DevouredHealth,DevouredDamage,PhantomOrder,CorpseScale})
        {var current=zdo.GetFloat(key.GetStableHashCode(),float.NaN);var legacy=zdo.GetFloat(Legacy(key).GetStableHashCode(),float.NaN);if(float.IsNaN(current)&&!float.IsNaN(legacy))zdo.Set(key,legacy);}
        foreach(var key in new[]{CascadeRoot})
        {var current=zdo.GetString(key.GetStableHashCode(),null);var legacy=zdo.GetString(Legacy(key).GetStableHashCode(),null);if(current==null&&legacy!=null)zdo.Set(key,legacy);}
        foreach(var key in new[]{MiasmaTrail,DevouredMeals,Pouch,BossDamage,StormCircles,FrostTrail,MudTrail,TornadoWave,TornadoTrack})
        {var current=zdo.GetByteArray(key.GetStableHashCode());var legacy=zdo.GetByteArray(Legacy(key).GetStableHashCode());if(current==null&&legacy!=null)zdo.Set(key,legacy);}
        foreach(var key in new[]{DevouredBy,TwinPartner,PhantomOf,Fixated,Quarry,TetherPartner,EchoOf,CloneDecoy,CloneOf})
        {var current=zdo.GetZDOID(ZDO.GetHashZDOID(key));var legacy=zdo.GetZDOID(ZDO.GetHashZDOID(Legacy(key)));if(current==ZDOID.None&&legacy!=ZDOID.None)zdo.Set(key,legacy);}
        // A NaN vector marks an absent portal spot; the default sets all three components, so
        // testing x alone is enough.
        var missing=new UnityEngine.Vector3(float.NaN,float.NaN,float.NaN);
        var currentSpot=zdo.GetVec3(PortalSpot.GetStableHashCode(),missing);
        var legacySpot=zdo.GetVec3(Legacy(PortalSpot).GetStableHashCode(),missing);
        if(float.IsNaN(currentSpot.x)&&!float.IsNaN(legacySpot.x))zdo.Set(PortalSpot,legacySpot);
        // Set even when nothing was copied, so from here on Int, Float, Long and Id ignore legacy
        // keys, including keys missing from these lists.
        zdo.Set(LegacyImported,true);
    }
}
