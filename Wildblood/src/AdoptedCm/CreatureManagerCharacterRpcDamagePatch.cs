using System;
using HarmonyLib;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.AdoptedCm
{
    /// <summary>
    /// A hit at its victim's owner: the attacker's and the victim's modifiers and the player's
    /// afflictions change it before it lands; what it really took drives Reflection, Vampiric and
    /// the afflictions it leaves.
    /// </summary>
    [HarmonyPatch(typeof(global::Character), nameof(global::Character.RPC_Damage))]
    internal static class CreatureManagerCharacterRpcDamagePatch
    {
        static void Prefix(global::Character __instance, global::HitData hit, out CreatureModifierManager.HitScope __state)
        {
            CreatureModifierManager.HitScope scope = null;
            Guard.Run("Character.RPC_Damage modifiers", () => scope = CreatureModifierManager.BeginHit(__instance, hit));
            __state = scope;
        }

        static Exception Finalizer(Exception __exception, CreatureModifierManager.HitScope __state)
        {
            // Always closes the scope; the after-hit effects only follow a hit that went through.
            Guard.Run("Character.RPC_Damage modifiers landed", () => CreatureModifierManager.EndHit(__state, __exception == null));
            return __exception;
        }
    }
}
