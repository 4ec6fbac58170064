namespace ZalraRia.Wildblood
{
    /// <summary>
    /// Pure control flow for the Harmony bridge on the game's modelled Hordes target
    /// SpawnMonsters(SpawnList)/SpawnCount. A skipped original still drains the same queue as a
    /// mechanical no-op and increments no spawn telemetry. Live integer SummonRate remains
    /// authoritative eligibility, and HordeMultiplier scales only that count.
    /// </summary>
    public static class SpawnListPass
    {
        /// <summary>
        /// The only barrier skip condition currently authored: a blocked base area not already
        /// accepted as a bounded event exception. Monster ownership is not proven here.
        /// </summary>
        public static bool SkipOriginal(bool eventSpawns, bool areaBlocked) =>
            !eventSpawns && areaBlocked;

        /// <summary>
        /// A list that has already been skipped never grows, so the two passes cannot both act on
        /// the same call. Event spawns are also left unscaled, and a multiplier of 1 or less means
        /// no growth.
        /// </summary>
        public static bool HordeGrows(
            bool eventSpawns,
            bool hasSpawners,
            bool enabled,
            float multiplier,
            bool listSkipped) =>
            !listSkipped && !eventSpawns && hasSpawners && enabled && multiplier > 1f;
    }
}
