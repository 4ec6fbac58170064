/*
 * Capture returns an empty string for a null character, and restore returns false for a null
 * character or a blank string; otherwise both calls pass through to CreatureModifierManager.
 */
namespace ZalraRia.Wildblood.AdoptedCm
{
    public static class CreatureManagerModifierApi
    {
        public static string CaptureModifierState(global::Character character)
        {
            return character == null ? string.Empty : CreatureModifierManager.CaptureModifierState(character);
        }

        public static bool RestoreModifierState(global::Character character, string serializedState)
        {
            return character != null
                && !string.IsNullOrWhiteSpace(serializedState)
                && CreatureModifierManager.RestoreModifierState(character, serializedState);
        }
    }
}
