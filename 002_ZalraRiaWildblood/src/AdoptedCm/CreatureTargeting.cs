using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Wildblood.AdoptedCm
{
    [HarmonyPatch]
    static class CreatureTargetingPatch
    {
        /// <summary>
        /// Picks the overload by its exact signature, including the two by-ref bool parameters.
        /// </summary>
        static System.Reflection.MethodBase TargetMethod() =>
            AccessTools.DeclaredMethod(
                typeof(global::MonsterAI),
                "UpdateTarget",
                new[] { typeof(Humanoid), typeof(float), typeof(bool).MakeByRefType(), typeof(bool).MakeByRefType() });

        internal static IEnumerable<HarmonyLib.CodeInstruction> Transpiler(IEnumerable<HarmonyLib.CodeInstruction> instructions)
        {
            var code = new System.Collections.Generic.List<HarmonyLib.CodeInstruction>(instructions);
            var find = AccessTools.DeclaredMethod(typeof(global::BaseAI), "FindEnemy", Type.EmptyTypes);
            var character = AccessTools.DeclaredField(typeof(global::BaseAI), "m_character");
            var view = AccessTools.DeclaredField(typeof(global::BaseAI), "m_nview");
            // Patches only when exactly one FindEnemy call exists; otherwise the method is left
            // unchanged.
            if (find == null || character == null || view == null
                || System.Linq.Enumerable.Count(code, instruction => instruction.Calls(find)) != 1)
            {
                ZalraRia.Wildblood.Runtime.Plugin.NativeLogger?.LogWarning("Unique MonsterAI.UpdateTarget enemy-search anchor unavailable; player target switching inactive.");
                return code;
            }
            int index = code.FindIndex(instruction => instruction.Calls(find));
            // After FindEnemy's result, this pushes this, m_character and m_nview, so SelectTarget
            // receives all four and its return replaces the search result.
            code.InsertRange(index + 1, new[]
            {
                new HarmonyLib.CodeInstruction(OpCodes.Ldarg_0),
                new HarmonyLib.CodeInstruction(OpCodes.Ldarg_0),
                new HarmonyLib.CodeInstruction(OpCodes.Ldfld, character),
                new HarmonyLib.CodeInstruction(OpCodes.Ldarg_0),
                new HarmonyLib.CodeInstruction(OpCodes.Ldfld, view),
                new HarmonyLib.CodeInstruction(OpCodes.Call, AccessTools.DeclaredMethod(typeof(CreatureTargeting), "SelectTarget"))
            });
            return code;
        }
    }

    [HarmonyPatch(typeof(global::Character), "OnDestroy")]
    static class CreatureTargetingDestroyPatch
    {
        /// <summary>
        /// A prefix, so per-creature entries in all three stores are dropped before the character
        /// is destroyed.
        /// </summary>
        static void Prefix(global::Character __instance)
        {
            CreatureTargeting.ForgetCharacter(__instance);
            CreatureSpawnBlocker.ForgetCharacter(__instance);
            CreatureModifierManager.ForgetCreatureCaches(__instance);
        }
    }
}
