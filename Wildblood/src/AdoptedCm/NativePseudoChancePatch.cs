/*
 * Rewrites CharacterDrop.GenerateDropList so that its two star-level multiplications, drop chance
 * and drop amount, call NativePseudoChance instead of a plain multiply. The transpiler finds each
 * site by its exact IL shape around a load of Drop.m_levelMultiplier. It changes nothing unless
 * exactly one chance site and one amount site are found. Otherwise it returns the body untouched
 * and logs a single warning. Applied reports whether the rewrite took effect.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace ZalraRia.Wildblood.AdoptedCm;

[HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
internal static class NativePseudoChancePatch
{
    internal static bool Applied { get; private set; }
    private static readonly FieldInfo instructionLabels = AccessTools.Field(typeof(CodeInstruction), "labels");
    /// <summary>
    /// Keeps the mismatch warning to one per process, even if the transpiler runs again.
    /// </summary>
    private static bool mismatchWarningLogged;

    /// <summary>
    /// Runs after other transpilers, so the pattern match sees their changes rather than the
    /// unpatched body.
    /// </summary>
    [HarmonyPriority(Priority.Last), HarmonyAfter("asharppen.valheim.drop_that")]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        Applied = false;
        List<CodeInstruction> codes = [.. instructions];
        FieldInfo multiplier = AccessTools.Field(typeof(CharacterDrop.Drop), nameof(CharacterDrop.Drop.m_levelMultiplier));
        FieldInfo noAmount = AccessTools.Field(typeof(CharacterDrop.Drop), nameof(CharacterDrop.Drop.m_levelMultiplierNotAmount));
        FieldInfo character = AccessTools.Field(typeof(CharacterDrop), "m_character");
        MethodInfo chance = AccessTools.Method(typeof(NativePseudoChance), nameof(NativePseudoChance.ScaleChance));
        MethodInfo amount = AccessTools.Method(typeof(NativePseudoChance), nameof(NativePseudoChance.ScaleAmount));
        List<(int index, CodeInstruction load, MethodInfo scale)> matches = [];
        int loads = 0;
        // Starts at 1 because the drop load comes before the field load. The bound keeps the
        // unguarded amount pattern, which ends at i + 5, in range.
        for (int i = 1; i + 6 < codes.Count; i++)
        {
            if (!codes[i].LoadsField(multiplier)) continue;
            loads++;
            if (LoadLocalIndex(codes[i - 1]) < 0) continue;
            if (codes[i + 1].opcode != OpCodes.Brfalse && codes[i + 1].opcode != OpCodes.Brfalse_S) continue;
            if (LoadLocalIndex(codes[i + 2]) < 0) continue;
            int afterFirst = i + 2;
            // Chance shape: ldloc drop, ldfld m_levelMultiplier, brfalse L, ldloc drop, ldfld
            // m_levelMultiplierNotAmount, brtrue L, then ldloc x, ldloc y, conv.r4, mul, stloc x.
            // The amount shape has only the first guard and no conv.r4.
            bool bothMultiplierGuards = i + 8 < codes.Count &&
                codes[i + 3].LoadsField(noAmount) &&
                (codes[i + 4].opcode == OpCodes.Brtrue || codes[i + 4].opcode == OpCodes.Brtrue_S) &&
                BranchesToSameTarget(codes, codes[i + 1], codes[i + 4]) &&
                LoadLocalIndex(codes[i + 2]) == LoadLocalIndex(codes[i - 1]);
            if (bothMultiplierGuards) afterFirst += 3;
            if (LoadLocalIndex(codes[afterFirst]) < 0) continue;
            if (LoadLocalIndex(codes[afterFirst + 1]) < 0) continue;
            bool floatMultiplier = codes[afterFirst + 2].opcode == OpCodes.Conv_R4;
            // A guarded site must convert to float and an unguarded one must not; mixed shapes are
            // skipped.
            if (floatMultiplier != bothMultiplierGuards) continue;
            int mulIndex = afterFirst + (floatMultiplier ? 3 : 2);
            // The product must be stored back into the local it started from, as in x = x * y.
            if (codes[mulIndex].opcode != OpCodes.Mul || StoreLocalIndex(codes[mulIndex + 1]) != LoadLocalIndex(codes[afterFirst]))
                continue;
            matches.Add((mulIndex, codes[i - 1], floatMultiplier ? chance : amount));
        }
        // Requires two multiplier loads and exactly one site of each kind, or nothing is changed.
        if (character is null || noAmount is null || chance is null || amount is null ||
            loads != 2 || matches.Count != 2 ||
            matches.Count(match => match.scale == chance) != 1 ||
            matches.Count(match => match.scale == amount) != 1)
        {
            if (!mismatchWarningLogged)
            {
                mismatchWarningLogged = true;
                CreatureManagerPlugin.Log.LogWarning("Could not locate both CharacterDrop star multipliers; Wildblood stable pseudo-drop chance is unavailable; the existing drop calculation is preserved.");
            }
            return codes;
        }
        // Each rewrite turns one instruction into four and shifts everything after it, so going
        // from high index to low keeps the remaining recorded indices valid.
        foreach ((int index, CodeInstruction load, MethodInfo scale) in matches.OrderByDescending(match => match.index))
        {
            CodeInstruction multiply = codes[index];
            CodeInstruction clone = new(load.opcode, load.operand);
            // Labels and exception blocks move to the first replacement instruction, so jumps that
            // targeted the mul land at the start of the new sequence.
            multiply.MoveLabelsTo(clone);
            clone.blocks.AddRange(multiply.blocks);
            codes.RemoveAt(index);
            // The multiply's two operands stay on the stack, and the drop and this CharacterDrop's
            // m_character are pushed after them. The scale call takes all four, and its result
            // feeds the existing store.
            codes.InsertRange(index,
            [
                clone,
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldfld, character),
                new CodeInstruction(OpCodes.Call, scale)
            ]);
        }
        Applied = true;
        return codes;
    }

    /// <summary>
    /// True when both branch operands are labels attached to one instruction, read through the
    /// labels field by reflection.
    /// </summary>
    private static bool BranchesToSameTarget(List<CodeInstruction> codes, CodeInstruction first, CodeInstruction second)
        => first.operand != null && second.operand != null && instructionLabels is not null &&
            codes.Any(code => instructionLabels.GetValue(code) is IList labels && labels.Contains(first.operand) && labels.Contains(second.operand));

    /// <summary>
    /// Returns the local index a load reads, or -1 when the instruction is not a local load;
    /// operands may be LocalVariableInfo, byte, short or int.
    /// </summary>
    private static int LoadLocalIndex(CodeInstruction code)
    {
        if (code.opcode == OpCodes.Ldloc_0) return 0;
        if (code.opcode == OpCodes.Ldloc_1) return 1;
        if (code.opcode == OpCodes.Ldloc_2) return 2;
        if (code.opcode == OpCodes.Ldloc_3) return 3;
        return (code.opcode == OpCodes.Ldloc || code.opcode == OpCodes.Ldloc_S) ? OperandLocalIndex(code.operand) : -1;
    }

    private static int StoreLocalIndex(CodeInstruction code)
    {
        if (code.opcode == OpCodes.Stloc_0) return 0;
        if (code.opcode == OpCodes.Stloc_1) return 1;
        if (code.opcode == OpCodes.Stloc_2) return 2;
        if (code.opcode == OpCodes.Stloc_3) return 3;
        return (code.opcode == OpCodes.Stloc || code.opcode == OpCodes.Stloc_S) ? OperandLocalIndex(code.operand) : -1;
    }

    private static int OperandLocalIndex(object? operand)
        => operand is LocalVariableInfo local ? local.LocalIndex : operand is byte index ? index : operand is short shortIndex ? shortIndex : operand is int intIndex ? intIndex : -1;
}
