/*
 * Declares two icon layouts; FixedCategorySlots is zero, the default.
 */
namespace ZalraRia.Wildblood.Config
{
    public enum IconLayout {
        FixedCategorySlots,
        RightPacked
    }
}
