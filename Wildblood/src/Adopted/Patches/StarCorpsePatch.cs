/*
 * Three postfixes route ragdoll events to StarCorpse, each through Guard.Run with its own context
 * label, so a failure is reported under that label rather than breaking the game's method. Both
 * OnRagdollCreated patches pass the dying creature and its ragdoll to Made.
 */
using HarmonyLib;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Adopted.Visuals;

namespace ZalraRia.Wildblood.Adopted.Patches
{
    // The star look is handed to the ragdoll when it is created, and
    // Ragdoll.Awake picks up any corpse reached without that handoff.
    [HarmonyPatch(typeof(Character), nameof(Character.OnRagdollCreated))]
    public static class StarCorpseMadePatch
    {
        static void Postfix(Character __instance, Ragdoll ragdoll)
            => Guard.Run<Character, Ragdoll>(
                "Character.OnRagdollCreated (star look)", StarCorpse.Made, __instance, ragdoll);
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.OnRagdollCreated))]
    public static class StarCorpseMadeHumanoidPatch
    {
        static void Postfix(Humanoid __instance, Ragdoll ragdoll)
            => Guard.Run<Humanoid, Ragdoll>(
                "Humanoid.OnRagdollCreated (star look)", StarCorpse.Made, __instance, ragdoll);
    }

    [HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.Awake))]
    public static class StarCorpseWakePatch
    {
        /// <summary>
        /// Wake gets only the ragdoll; no creature is passed.
        /// </summary>
        static void Postfix(Ragdoll __instance)
            => Guard.Run<Ragdoll>("Ragdoll.Awake (star look)", StarCorpse.Wake, __instance);
    }
}
