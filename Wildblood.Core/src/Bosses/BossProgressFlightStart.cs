/*
 * Declares three start outcomes: Started, Existing and Full, numbered from zero.
 */
namespace ZalraRia.Wildblood.Bosses
{
    public enum BossProgressFlightStart { Started, Existing, Full }
}
