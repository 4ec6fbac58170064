/*
 * Names the feature areas that can each be switched on or off on their own, one value per area.
 */
namespace ZalraRia.Wildblood.Integration
{
    public enum WildbloodModule
    {
        /// <summary>
        /// Independently switchable feature areas.
        /// </summary>
        Stars,
        Traits,
        Bosses,
        Loot,
        Luck,
        Pressure,
        Display,
        Recap,
        Horde,
        AI,
        StarBadge,
        StarDsp,
    }
}
