using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Mutations;

namespace ZalraRia.Wildblood.Adopted.Patches
{
    // A tamed creature with an unsummon distance is not unsummoned while it
    // counts as hunting.
    [HarmonyPatch(typeof(Tameable), "UpdateSummon")]
    public static class RelentlessSummonPatch
    {
        static bool Prefix(Tameable __instance)
        {
            // With no unsummon distance there is nothing to hold back, so the original runs.
            if (__instance.m_unsummonDistance <= 0f)
                return true;
            var ai = __instance.m_monsterAI;
            // Without an AI there is no hunting check, and the update runs as usual.
            return ai == null || !RelentlessHunters.IsHunting(ai);
        }
    }
}
