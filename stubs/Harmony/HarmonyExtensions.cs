// Stand-in for HarmonyX's Harmony.UnpatchSelf(), which Lib.Harmony lacks: it hands on to UnpatchAll(Id),
// removing every patch this Harmony instance's id applied.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
