/*
 * Lets the owning instance of a creature sometimes swap the player the game picked as its target
 * for another player. A transpiler inserts a call to SelectTarget right after the single FindEnemy
 * call in MonsterAI.UpdateTarget, so the game's choice passes through it and the returned
 * character becomes the target. Per-creature state, keyed by instance id, tracks when the next
 * switch roll is due and which player is held, and until when. This state is rebuilt when the
 * settings generation or the interval changes. A Character.OnDestroy prefix clears per-character
 * data here, in the spawn blocker and in the modifier manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Wildblood.AdoptedCm
{
    /// <summary>
    /// Player target switching: now and then a creature that found a player turns to another
    /// hostile player it can sense and reach, and keeps that one for the hold time. Hunting or
    /// provoked creatures keep their own choice; only the creature's owner decides.
    /// </summary>
    internal static class CreatureTargeting
    {
        private sealed class State
        {
            /// <summary>
            /// The settings generation this state was built for; a mismatch makes SelectTarget
            /// build a new state.
            /// </summary>
            internal long Generation;
            /// <summary>
            /// The earliest Time.time at which the next switch roll may happen.
            /// </summary>
            internal float NextAttempt;
            internal Player Held;
            internal float HoldUntil;
        }

        private static readonly Dictionary<int, State> states = new Dictionary<int, State>();
        /// <summary>
        /// NaN equals no interval, so the first call after start or reset takes up the current
        /// interval.
        /// </summary>
        private static float interval = float.NaN;

        internal static Character SelectTarget(Character found, MonsterAI self, Character character, ZNetView nview)
        {
            // Non-owners and priority cases get the game's choice back unchanged, and no state is
            // touched.
            if (!TargetingSettings.Enabled || self == null || character == null || nview == null ||
                !nview.IsValid() || !nview.IsOwner() || TargetingSettings.Priority(self, character))
                return found;
            float now = Time.time;
            float every = TargetingSettings.Interval;
            // A changed interval restarts every pending attempt.
            if (every != interval)
            {
                interval = every;
                states.Clear();
            }
            long generation = TargetingSettings.Generation;
            int id = character.GetInstanceID();
            // A new state waits a full interval: a creature seen at time 100 with an interval of
            // 10 has its first roll at 110.
            if (!states.TryGetValue(id, out State state) || state.Generation != generation)
                states[id] = state = new State { Generation = generation, NextAttempt = now + every };
            if (state.Held != null)
            {
                // The game dropping its target ends the hold too.
                if (found != null && now < state.HoldUntil && !state.Held.IsDead() && Senses(self, character, state.Held))
                    return state.Held;
                // If any of those conditions fails, the hold is cleared, and this same call may
                // then roll a new switch.
                state.Held = null;
            }
            // Only a player target can be switched, and only once the wait is over.
            if (!(found is Player current) || now < state.NextAttempt) return found;
            // Failed and unreachable selections still wait the whole interval.
            state.NextAttempt = now + every;
            // Range(0, 100) gives 0 to 99, so a Chance of 25 switches on 25 of the 100 values; 0
            // never switches and 100 always does.
            if (UnityEngine.Random.Range(0, 100) >= TargetingSettings.Chance) return found;
            // Candidates are the other living players this creature counts as enemies and that lie
            // within its view range.
            List<Player> others = Player.GetAllPlayers()
                .Where(player => player != current && !player.IsDead() && Senses(self, character, player)).ToList();
            if (others.Count == 0) return found;
            // Range(0, Count) excludes the upper bound, so each candidate is equally likely.
            Player chosen = others[UnityEngine.Random.Range(0, others.Count)];
            // Only the chosen player is path-checked; if unreachable, the creature keeps its
            // target until the next interval.
            if (!TargetingSettings.HasPath(self, chosen)) return found;
            // With no positive hold, the switch lasts only for this call, and the next update may
            // go back to the game's own pick.
            if (TargetingSettings.Hold > 0f)
            {
                state.Held = chosen;
                state.HoldUntil = now + TargetingSettings.Hold;
            }
            return chosen;
        }

        /// <summary>
        /// Tests distance only; line of sight is not checked here.
        /// </summary>
        private static bool Senses(MonsterAI self, Character character, Player player) =>
            BaseAI.IsEnemy(character, player) &&
            Vector3.Distance(player.transform.position, character.transform.position) <= self.m_viewRange;

        internal static void ForgetCharacter(Character character)
        {
            // Keyed by instance id, so entries for destroyed creatures are removed instead of
            // piling up.
            if (character != null) states.Remove(character.GetInstanceID());
        }

        internal static void ResetRuntimeState()
        {
            states.Clear();
            // Reset to NaN so the next call takes up the configured interval again.
            interval = float.NaN;
        }
    }

    [HarmonyPatch]
    static class CreatureTargetingPatch
    {
        /// <summary>
        /// Selects the exact overload by its Humanoid and float parameters and its two by-reference
        /// bool parameters.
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
            // A missing or repeated call leaves the insertion point unclear, so the method stays
            // unchanged and switching does nothing.
            if (find == null || character == null || view == null
                || System.Linq.Enumerable.Count(code, instruction => instruction.Calls(find)) != 1)
            {
                ZalraRia.Wildblood.Runtime.Plugin.NativeLogger?.LogWarning("Unique MonsterAI.UpdateTarget enemy-search anchor unavailable; player target switching inactive.");
                return code;
            }
            int index = code.FindIndex(instruction => instruction.Calls(find));
            // Inserted after the call, so FindEnemy's result stays on the stack as the first
            // argument, followed by this, m_character and m_nview in SelectTarget's parameter
            // order; the returned character then takes the place of the original result.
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
        static void Prefix(global::Character __instance)
        {
            // Clears this character's entries in all three caches when it is destroyed.
            CreatureTargeting.ForgetCharacter(__instance);
            CreatureSpawnBlocker.ForgetCharacter(__instance);
            CreatureModifierManager.ForgetCreatureCaches(__instance);
        }
    }
}
