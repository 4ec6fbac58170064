/*
 * Declares three parse results, with Ok as the zero default.
 */
namespace ZalraRia.Wildblood.Raids
{
    public enum RaidStartParse { Ok, Usage, BadTier }
}
