namespace ZalraRia.Wildblood.AdoptedCm
{
    /// <summary>
    /// Where a creature came from, as the adopted Creature Manager source key stores it. Values
    /// are persisted as ints, so Unknown stays 0 and the members keep their order.
    /// </summary>
    internal enum CreatureSpawnSourceKind
    {
        Unknown = 0,
        Command,
        PlayerSummon,
        Breeding,
        Egg,
        Growup,
        TamedRestore,
        Managed
    }
}
