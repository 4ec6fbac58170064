using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Mutations;

namespace ZalraRia.Wildblood.Adopted.Patches
{
    // The sleep call is refused while the creature counts as hunting.
    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.Sleep))]
    public static class RelentlessSleepPatch
    {
        /// <summary>
        /// Returning false skips the original Sleep, so a hunting creature stays awake.
        /// </summary>
        static bool Prefix(MonsterAI __instance)
            => !RelentlessHunters.IsHunting(__instance);
    }
}
