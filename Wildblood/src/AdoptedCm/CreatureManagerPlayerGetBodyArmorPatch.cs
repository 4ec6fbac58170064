using HarmonyLib;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.AdoptedCm
{
    /// <summary>Armor Piercing: the armor a player's hit is weighed against, while it lands.</summary>
    [HarmonyPatch(typeof(global::Player), nameof(global::Player.GetBodyArmor))]
    internal static class CreatureManagerPlayerGetBodyArmorPatch
    {
        static void Postfix(global::Player __instance, ref float __result)
        {
            float armor = __result;
            Guard.Run("Player.GetBodyArmor armor piercing", () => CreatureModifierManager.ApplyArmorPiercing(__instance, ref armor));
            __result = armor;
        }
    }
}
