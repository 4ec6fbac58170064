namespace ZalraRia.Wildblood.Adopted.Traits;

/// <summary>
/// The links between a boss and the creatures its Aspects made: its twin, its tether partner, and
/// for a phantom or echo the boss it came from. Each is a ZDOID on the creature's own ZDO, None
/// when unset.
/// </summary>
public static class AspectStore
{
    public static ZDOID GetTwin(ZDO zdo) => TraitKeys.Id(zdo, TraitKeys.TwinPartner);
    public static ZDOID GetTether(ZDO zdo) => TraitKeys.Id(zdo, TraitKeys.TetherPartner);
    public static ZDOID GetPhantomOf(ZDO zdo) => TraitKeys.Id(zdo, TraitKeys.PhantomOf);
    public static ZDOID GetEchoOf(ZDO zdo) => TraitKeys.Id(zdo, TraitKeys.EchoOf);

    public static void SetTwin(ZDO zdo, ZDOID partner) => Set(zdo, TraitKeys.TwinPartner, partner);
    public static void SetTether(ZDO zdo, ZDOID partner) => Set(zdo, TraitKeys.TetherPartner, partner);
    public static void SetPhantomOf(ZDO zdo, ZDOID boss) => Set(zdo, TraitKeys.PhantomOf, boss);
    public static void SetEchoOf(ZDO zdo, ZDOID boss) => Set(zdo, TraitKeys.EchoOf, boss);

    /// <summary>
    /// Only the owner writes. Legacy values are carried over first, so a link written here is
    /// never shadowed by an older one.
    /// </summary>
    private static void Set(ZDO zdo, string key, ZDOID id)
    {
        if (zdo == null || !zdo.IsOwner()) return;
        TraitKeys.MigrateAuxiliary(zdo);
        zdo.Set(key, id);
    }
}
