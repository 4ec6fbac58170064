using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Mutations;

namespace ZalraRia.Wildblood.Adopted.Patches
{
    // A creature that counts as hunting does not despawn in daylight; once it
    // stops hunting the game's own verdict applies again.
    [HarmonyPatch(typeof(MonsterAI), "DespawnInDay")]
    public static class RelentlessDayPatch
    {
        static void Postfix(MonsterAI __instance, ref bool __result)
        {
            // Only a true verdict is overridden; a false one stays false whether the creature
            // hunts or not.
            if (__result && RelentlessHunters.IsHunting(__instance))
                __result = false;
        }
    }
}
