/*
 * Declares four import sources and four import note kinds, both numbered from zero.
 */
namespace ZalraRia.Wildblood.Conversion
{
    public enum ImportSource { EliteCreaturesRebornConfig, EliteCreaturesRebornRules, CreatureManagerConfig, SaveYourLuckBruhConfig }
    public enum ImportNoteKind { Skipped, Unknown, Clamped, Fallback }
}
