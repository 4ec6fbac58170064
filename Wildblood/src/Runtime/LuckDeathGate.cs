/*
 * Harmony hooks that let a luck decision hold back a character's death and bracket its death
 * handling. CheckDeath runs only when LuckDeathAdmission.ReadyForDeath allows it. OnDeath opens a
 * DeathScope before other prefixes and closes it in a finalizer that runs last.
 */
using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Runtime;

namespace ZalraRia.Wildblood.Runtime
{
    [HarmonyPatch(typeof(Character), nameof(Character.CheckDeath))]
    internal static class LuckDeathGate
    {
        [HarmonyPriority(Priority.First)]
        static bool Prefix(Character __instance) => LuckDeathAdmission.ReadyForDeath(__instance);
    }

    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    internal static class LuckDeathScope
    {
        [HarmonyPriority(Priority.First)]
        static void Prefix(Character __instance, out LuckDeathAdmission.DeathScope __state)
            => __state = LuckDeathAdmission.BeginDeath(__instance);

        [HarmonyPriority(Priority.Last)]
        static System.Exception Finalizer(System.Exception __exception, LuckDeathAdmission.DeathScope __state)
        {
            LuckDeathAdmission.EndDeath(__state, __exception);
            // Returning the exception unchanged lets Harmony rethrow it. Returning null would
            // swallow it.
            return __exception;
        }
    }
}
