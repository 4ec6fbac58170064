/*
 * Runs around CharacterDrop.GenerateDropList to apply luck counters and weighted pity to creature
 * drops. Prefix opens a CounterScope, and Enter points CharacterDrop.s_pseudoCounter at that
 * scope's working dictionary. The transpiler inserts a call to Decide just before each native
 * chance roll. Postfix turns counter changes into LuckDelta records and undoes the swap. Finalizer
 * then sends or stores those records. Scopes nest through the thread-static current field and are
 * tied to StorageManager.Revision, so a scope stops acting once that revision moves on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using ZalraRia.Wildblood.AdoptedCm;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Luck;
using ZalraRia.Wildblood.Runtime;

namespace ZalraRia.Wildblood.AdoptedLuck

{
    /// <summary>
    /// Harmony finds Prefix, Postfix, Transpiler and Finalizer below by name, and all of them apply
    /// to GenerateDropList.
    /// </summary>
    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    internal static class CharacterDropPatch
    {
        /// <summary>
        /// Labels reads this field as an IList, and the transpiler leaves the method unpatched when
        /// the field is null.
        /// </summary>
        private static readonly FieldInfo labelsField =
            AccessTools.Field(typeof(CodeInstruction), "labels");
        /// <summary>
        /// Holds the state of one GenerateDropList call. The calls run in order: Enter, any number
        /// of Decide calls, Capture, Restore, then Complete.
        /// </summary>
        internal sealed class CounterScope
        {
            /// <summary>
            /// Nested scopes with the same revision share the parent's Process; otherwise Process
            /// is the counter dictionary that was installed when the scope was built.
            /// </summary>
            internal readonly Dictionary<int, int> Process;
            /// <summary>
            /// previous is the dictionary that Restore puts back; working is the dictionary that
            /// native code sees during the call.
            /// </summary>
            private readonly Dictionary<int, int> previous, working;
            private readonly CounterScope parent;
            /// <summary>
            /// Capture compares working against this snapshot to tell a plain decrement from a
            /// counter that was set anew.
            /// </summary>
            private readonly Dictionary<int, int> before;
            /// <summary>
            /// Shared with an ancestor that has a matching credit, so that weighted deltas from
            /// nested drops are reconciled together and sent once by the root scope.
            /// </summary>
            private readonly PityChain chain;
            private IReadOnlyList<PitySource> pityCatalog;
            private readonly CharacterDrop drop;
            private readonly LuckAttributionRuntime.Credit credit;
            /// <summary>
            /// Holds the original chances of rows that Enter forced to 1; Capture or Restore puts
            /// them back.
            /// </summary>
            private readonly List<(CharacterDrop.Drop, float)> heldChances = new();
            /// <summary>
            /// Rows that Decide already settled; Capture skips them so that their changes are not
            /// recorded twice.
            /// </summary>
            private readonly HashSet<CharacterDrop.Drop> weightedRows = new();
            private readonly List<LuckDelta> deltas = new();
            /// <summary>
            /// These flags make Capture and Restore run at most once each.
            /// </summary>
            private bool restored, captured;
            private readonly bool localPersisted, lucky;
            internal readonly long Revision;
            /// <summary>
            /// Stays true only while no other code has replaced s_pseudoCounter after Enter.
            /// </summary>
            internal bool OwnsCurrent => ReferenceEquals(CharacterDrop.s_pseudoCounter, working);
            internal CounterScope(CharacterDrop drop,
                LuckAttributionRuntime.Credit credit,
                bool lucky, bool localPersisted)
            {
                this.drop = drop;
                this.credit = credit;
                this.lucky = lucky;
                this.localPersisted = localPersisted;
                Revision = StorageManager.Revision;
                parent = current;
                previous = CharacterDrop.s_pseudoCounter;
                Process = parent?.Revision == Revision ? parent.Process : previous;
                // A credited scope uses the native counters of the credit's table. A lucky scope
                // gets a copy, so forced drops leave the shared counters untouched. Any other
                // scope writes straight into Process.
                working = credit != null ? LuckAttributionRuntime.NativeCounters(credit.Table)
                    : lucky ? new Dictionary<int, int>(Process) : Process;
                before = new Dictionary<int, int>(working);
                // A chain is built only when the IL rewrite succeeded and the credit supports
                // weighted pity.
                if (credit != null && credit.WeightedSupported &&
                    CharacterDropPatch.WeightedDecisionApplied)
                {
                    // Walks up through ancestors of the same revision; the first one with a chain
                    // for the same view, world, generation and owner supplies it.
                    for (CounterScope ancestor = parent;
                        ancestor != null && ancestor.Revision == Revision;
                        ancestor = ancestor.parent)
                    {
                        if (ancestor.chain != null && ancestor.credit != null &&
                            ReferenceEquals(ancestor.credit.View, credit.View) &&
                            ancestor.credit.World == credit.World &&
                            ancestor.credit.Generation == credit.Generation &&
                            ancestor.credit.Owner == credit.Owner)
                        {
                            chain = ancestor.chain;
                            break;
                        }
                    }
                    // When no ancestor matches, this scope becomes the chain's root and is the one
                    // that sends the chain's claims in Complete.
                    chain ??= new PityChain(this, credit.Table, credit.Decision != null);
                }
            }
            internal void Enter()
            {
                CharacterDrop.s_pseudoCounter = working;
                current = this;
                if (!lucky) return;
                // Lucky kills force every row whose chance lies in (0, BadLuckThreshold] to always
                // drop. Prefix calls Restore if this throws partway.
                foreach (var row in drop.m_drops)
                {
                    if (row == null || row.m_prefab == null ||
                        !(row.m_chance > 0f && row.m_chance <= Loot.LootMath.BadLuckThreshold)) continue;
                    heldChances.Add((row, row.m_chance));
                    row.m_chance = 1f;
                }
            }
            /// <summary>
            /// Returns -1 to let the native roll run, 0 to skip the row, or 1 to drop it. Any guard
            /// below that fails gives -1.
            /// </summary>
            internal int Decide(CharacterDrop source, CharacterDrop.Drop row, float effectiveChance)
            {
                if (lucky || captured || restored || Revision != StorageManager.Revision ||
                    !ReferenceEquals(source, drop) || !OwnsCurrent ||
                    drop.m_character == null || ZoneSystem.instance == null ||
                    ZoneSystem.instance.GetGlobalKey(GlobalKeys.PseudoCounterOff) ||
                    (Terminal.m_showTests && (Terminal.m_testList.ContainsKey("pseudo") ||
                        Terminal.m_testList.ContainsKey("pseudo2"))))
                    return -1;
                LuckTable table;
                if (credit != null)
                {
                    if (!credit.WeightedSupported || chain == null) return -1;
                    table = chain.Table;
                }
                else if (!localPersisted || !StorageManager.TryNativeNames(out table)) return -1;
                pityCatalog ??= NativeWeightedPity.Catalog();
                // The cap check keeps the int casts below from overflowing; for example, chance
                // 0.01 gives a range of 200.
                if (pityCatalog == null ||
                    !NativeWeightedPity.SafeSource(drop, row, pityCatalog) ||
                    !WeightedPity.TryWeight(credit?.Decision?.Grant.Request.Level ??
                        drop.m_character.GetLevel(), row.m_levelMultiplier, out int weight) ||
                    1f / row.m_chance * 2f > int.MaxValue)
                    return -1;
                string prefab = row.m_prefab.name;
                if (!NativeWeightedPity.KnownAliases(table, working, prefab, row.m_chance,
                        row.m_levelMultiplier) ||
                    !WeightedPity.TryMerge(table, pityCatalog, prefab, row.m_chance, out int? known))
                    return -1;
                // With no stored counter, raw is drawn from [0, 2/chance); for chance 0.05 that is
                // 0..39, and only 0 wins the bonus. With a stored counter, the bonus wins when the
                // counter is at or below weight.
                bool needsThreshold = known == null;
                int raw = known ?? UnityEngine.Random.Range(0, (int)(1f / row.m_chance * 2f));
                bool bonusWin = raw <= (needsThreshold ? 0 : weight);
                // At or under the bad-luck threshold only the pity bonus decides; above it, either
                // the normal roll or the bonus yields a drop.
                bool dropped = effectiveChance <= Loot.LootMath.BadLuckThreshold ? bonusWin :
                    UnityEngine.Random.value <= effectiveChance || bonusWin;
                // A drop sets a fresh counter in [0, 2/chance + 2), which is 0..41 for chance
                // 0.05. A miss on a known counter subtracts weight, with a floor of 0. A first
                // miss keeps raw.
                int next = dropped ? UnityEngine.Random.Range(0,
                    (int)(1f / row.m_chance * 2f) + 2) :
                    needsThreshold ? raw : Math.Max(0, raw - weight);
                // Follows the two forms that Capture builds: an amount to subtract with -1, or 0
                // with an absolute counter.
                var delta = new LuckDelta(prefab, row.m_chance,
                    dropped || needsThreshold ? 0 : weight,
                    dropped || needsThreshold ? next : -1, true);
                // This throws inside GenerateDropList, so Finalizer runs Complete with success
                // false and passes the exception on.
                if (!NativeWeightedPity.Apply(table, pityCatalog, delta))
                    throw new InvalidOperationException(
                        "Validated weighted-pity decision could not be stored");
                // Copies the stored counters for this prefab back into working buckets, so the
                // native code and Capture see the new values.
                foreach (var entry in table.Entries.Where(entry => entry.Prefab == prefab))
                    working[NativeLuckCounters.Bucket(
                        entry.Prefab.GetStableHashCode(), entry.Chance)] = entry.Counter;
                weightedRows.Add(row);
                // Credited deltas wait for Complete to send them; local-mode tables are saved at
                // once.
                if (credit != null)
                {
                    deltas.Add(delta);
                    credit.Decision?.Record(delta);
                }
                else StorageManager.StoreNativeNames(table);
                return dropped ? 1 : 0;
            }
            /// <summary>
            /// Puts back the held chances. For credited scopes it then derives deltas from counter
            /// changes on rows that Decide did not handle.
            /// </summary>
            internal void Capture(List<KeyValuePair<GameObject, int>> result)
            {
                if (captured || restored) return;
                captured = true;
                // Nothing is recorded for lucky scopes or when another dictionary has taken over
                // s_pseudoCounter.
                if (lucky || !ReferenceEquals(CharacterDrop.s_pseudoCounter, working)) return;
                foreach (var tuple in heldChances) tuple.Item1.m_chance = tuple.Item2;
                heldChances.Clear();
                if (credit == null) return;
                // Groups rows by bucket and counts them. A bucket shared by two different prefabs
                // is marked ambiguous and skipped.
                var rows = new Dictionary<int, (string Prefab, float Chance, int Count)>();
                var ambiguous = new HashSet<int>();
                foreach (CharacterDrop.Drop row in drop.m_drops)
                {
                    if (row == null || row.m_prefab == null || weightedRows.Contains(row)) continue;
                    string prefab = row.m_prefab.name;
                    float chance = CharacterDropPatch.EffectiveChance(drop, row);
                    if (!(chance > 0f && chance <= Loot.LootMath.BadLuckThreshold)) continue;
                    int bucket = NativeLuckCounters.Bucket(prefab.GetStableHashCode(), chance);
                    if (rows.TryGetValue(
                        bucket, out var aggregate))
                    {
                        if (aggregate.Prefab != prefab) ambiguous.Add(bucket);
                        rows[bucket] = (prefab, chance, aggregate.Count + 1);
                    }
                    else rows.Add(bucket, (prefab, chance, 1));
                }
                foreach (KeyValuePair<int, (string Prefab, float Chance, int Count)> row in rows)
                {
                    if (ambiguous.Contains(row.Key) ||
                        !working.TryGetValue(row.Key, out int next) || next < 0) continue;
                    bool hadBefore = before.TryGetValue(row.Key, out int previous);
                    if (hadBefore && previous == next) continue;
                    // For example, two rows in one bucket that go from 10 to 8 give a decrement of
                    // 2. Going from 10 to 15 gives an absolute 15. Going from 2 to 0 is absolute,
                    // because previous must exceed the count.
                    if (hadBefore && previous > row.Value.Count &&
                        next == previous - row.Value.Count)
                        deltas.Add(new LuckDelta(row.Value.Prefab,
                            row.Value.Chance, row.Value.Count, -1));
                    else
                        deltas.Add(new LuckDelta(row.Value.Prefab,
                            row.Value.Chance, 0, next));
                    // A credit with a Decision takes each delta into its own table right away.
                    if (credit.Decision != null)
                    {
                        LuckDelta delta = deltas[deltas.Count - 1];
                        credit.Decision.Table.Apply(delta);
                        credit.Decision.Record(delta);
                    }
                }
            }
            /// <summary>
            /// Each step checks that the state still belongs to this scope, so a newer revision or
            /// a later swap of s_pseudoCounter is not overwritten.
            /// </summary>
            internal void Restore()
            {
                if (restored) return;
                restored = true;
                foreach (var tuple in heldChances) tuple.Item1.m_chance = tuple.Item2;
                if (Revision == StorageManager.Revision &&
                    ReferenceEquals(CharacterDrop.s_pseudoCounter, working))
                    CharacterDrop.s_pseudoCounter = previous;
                // Pops current back to the parent, or to null when the parent belongs to an older
                // revision.
                if (ReferenceEquals(current, this)) current =
                    parent?.Revision == StorageManager.Revision ? parent : null;
            }
            /// <summary>
            /// Lucky scopes and credits with a Decision have nothing left to send, because a
            /// Decision already recorded its deltas.
            /// </summary>
            internal void Complete(bool success)
            {
                if (lucky) return;
                if (credit?.Decision != null) return;
                if (credit != null)
                {
                    // A failed or uncaptured call still sends weighted deltas, because Decide
                    // already stored them in the table.
                    var sendNow = success && captured ? deltas :
                        deltas.Where(delta => delta.Weighted).ToList();
                    if (chain != null)
                    {
                        if (sendNow.Count != 0)
                            chain.Claims.Add((credit, sendNow));
                        // Only the root sends. Non-root scopes just add their claim; a claim with
                        // no deltas is dropped.
                        if (!ReferenceEquals(chain.Root, this)) return;
                        var reconciled = WeightedPity.ReconcileChain(
                            chain.Claims.SelectMany(claim => claim.Item2).ToList(), chain.Table);
                        // Splits the reconciled list back in claim order; claims of 2 and 3 deltas
                        // get items 0–1 and 2–4.
                        int cursor = 0;
                        foreach (var claim in chain.Claims)
                        {
                            LuckAttributionRuntime.Send(claim.Item1,
                                reconciled.Skip(cursor).Take(claim.Item2.Count).ToList());
                            cursor += claim.Item2.Count;
                        }
                    }
                    else if (success && captured && sendNow.Count != 0)
                        LuckAttributionRuntime.Send(credit, sendNow);
                }
                else if (localPersisted && Player.m_localPlayer != null &&
                    ZNet.instance != null && ZNet.m_world != null)
                    StorageManager.UpdateMemoryCache(Player.m_localPlayer,
                        ZNet.instance.GetWorldUID());
            }
            /// <summary>
            /// An ordered chain uses the credit's table as is; otherwise it works on a copy made by
            /// writing and parsing the table.
            /// </summary>
            private sealed class PityChain(CounterScope root, LuckTable table, bool ordered)
            {
                internal readonly CounterScope Root = root;
                internal readonly LuckTable Table =
                    ordered ? table : LuckCodec.Parse(LuckCodec.Write(table));
                internal readonly List<(LuckAttributionRuntime.Credit,
                    List<LuckDelta>)> Claims = new();
            }
        }
        /// <summary>
        /// Innermost open scope on this thread, set by Enter and popped by Restore.
        /// </summary>
        [ThreadStatic]
        private static CounterScope current;
        /// <summary>
        /// True only after the transpiler has inserted the Decide call.
        /// </summary>
        internal static bool WeightedDecisionApplied { get; private set; }
        /// <summary>
        /// Gives null when no scope is open or when the storage revision has changed since the
        /// scope opened.
        /// </summary>
        internal static Dictionary<int, int> ProcessCounters =>
            current?.Revision == StorageManager.Revision ? current.Process : null;
        internal static bool OwnsCurrentCounters =>
            current?.Revision == StorageManager.Revision && current.OwnsCurrent;
        /// <summary>
        /// Static, so the mismatch warning is logged once per process.
        /// </summary>
        private static bool decisionMismatchLogged;
        /// <summary>
        /// The inserted IL calls this method; it gives -1, which keeps the native roll, when the
        /// rewrite is absent or no scope is open.
        /// </summary>
        private static int Decide(CharacterDrop drop, CharacterDrop.Drop row,
            float effectiveChance) =>
            WeightedDecisionApplied ? current?.Decide(drop, row, effectiveChance) ?? -1 : -1;

        /// <summary>
        /// Searches for one guard run (ldc.i4.0, stloc bool, ldloc bool, brfalse, ldc.i4.0, stloc,
        /// ldsfld s_pseudoCounter) and one roll run (Random.value, ldloc chance, bgt.un skip, ldloc
        /// drop, ldfld m_dontScale).
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, ILGenerator generator,
            MethodBase __originalMethod)
        {
            WeightedDecisionApplied = false;
            var codes = instructions.ToList();
            var locals = __originalMethod.GetMethodBody()?.LocalVariables;
            var quantity = AccessTools.Field(typeof(CharacterDrop.Drop), "m_dontScale");
            var counters = AccessTools.Field(typeof(CharacterDrop), "s_pseudoCounter");
            var random = AccessTools.PropertyGetter(typeof(UnityEngine.Random), nameof(UnityEngine.Random.value));
            var decide = AccessTools.Method(typeof(CharacterDropPatch),
                nameof(Decide));
            // The range starts at 1 so that index - 1, the drop local load, always exists.
            var quantityOpen = Enumerable.Range(1, Math.Max(0, codes.Count - 1))
                .Where(index => codes[index].LoadsField(quantity)).ToList();
            var guards = new List<int>();
            for (int guard = 0; guard + 6 < codes.Count; guard++)
                if (codes[guard].opcode == OpCodes.Ldc_I4_0 &&
                    Local(codes[guard + 1], false) >= 0 &&
                    Local(codes[guard + 2], true) >= 0 &&
                    (codes[guard + 3].opcode == OpCodes.Brfalse ||
                     codes[guard + 3].opcode == OpCodes.Brfalse_S) &&
                    codes[guard + 4].opcode == OpCodes.Ldc_I4_0 &&
                    Local(codes[guard + 5], false) >= 0 &&
                    codes[guard + 6].LoadsField(counters) &&
                    LocalHasType(Local(codes[guard + 1], false), typeof(bool)) &&
                    LocalHasType(Local(codes[guard + 2], true), typeof(bool)))
                    guards.Add(guard);
            // Each run must match exactly once; zero or several matches leave the method
            // unpatched.
            int quantityIndex = quantityOpen.Count == 1 ? quantityOpen[0] - 1 : -1;
            int guardIndex = guards.Count == 1 ? guards[0] : -1;
            int dropLocal = quantityIndex >= 0 ? Local(codes[quantityIndex], true) : -1;
            int chanceLocal = quantityIndex >= 3 ? Local(codes[quantityIndex - 2], true) : -1;
            // Checks the local types and operands, and that Random.value and m_dontScale each
            // appear only once.
            bool patternMatches = locals != null && guardIndex >= 0 &&
                quantityIndex > guardIndex + 6 && dropLocal >= 0 && chanceLocal >= 0 &&
                LocalHasType(dropLocal, typeof(CharacterDrop.Drop)) &&
                LocalHasType(chanceLocal, typeof(float)) &&
                codes[quantityIndex - 3].Calls(random) &&
                (codes[quantityIndex - 1].opcode == OpCodes.Bgt_Un ||
                 codes[quantityIndex - 1].opcode == OpCodes.Bgt_Un_S) &&
                codes[quantityIndex - 1].operand is Label && codes[guardIndex + 3].operand is Label &&
                labelsField != null && codes[guardIndex].blocks.Count == 0 &&
                codes.Count(code => code.Calls(random)) == 1 &&
                codes.Count(code => code.LoadsField(quantity)) == 1;
            // The skip target must lie after the roll, and the guard's branch must land between
            // the guard and the roll. No instruction from the guard to the skip target may sit in
            // an exception block.
            if (patternMatches)
            {
                var skip = (Label)codes[quantityIndex - 1].operand;
                int skipIndex = codes.FindIndex(code => Labels(code).Contains(skip));
                var nativeBranch = (Label)codes[guardIndex + 3].operand;
                int nativeBranchIndex = codes.FindIndex(code => Labels(code).Contains(nativeBranch));
                patternMatches = skipIndex > quantityIndex &&
                    nativeBranchIndex > guardIndex && nativeBranchIndex < quantityIndex - 3 &&
                    codes.Skip(guardIndex).Take(skipIndex - guardIndex + 1)
                        .All(code => code.blocks.Count == 0);
            }
            // With no match the code comes back unchanged and WeightedDecisionApplied stays false.
            if (!patternMatches)
            {
                if (!decisionMismatchLogged)
                {
                    decisionMismatchLogged = true;
                    Plugin.NativeLogger?.LogWarning(
                        "Weighted pity is unavailable: native drop decision pattern did not match; legacy drop behavior is retained.");
                }
                return codes;
            }
            var decisionLocal = generator.DeclareLocal(typeof(int));
            var take = generator.DefineLabel();
            var enter = generator.DefineLabel();
            // The drop path begins at the load of the drop local, so a result of 1 jumps there.
            Labels(codes[quantityIndex]).Add(enter);
            // A negative result falls to take at the original guard; 1 jumps to enter; 0 jumps to
            // the native skip label.
            var branch = new List<CodeInstruction> {
                new(OpCodes.Ldarg_0),
                new(codes[quantityIndex].opcode, codes[quantityIndex].operand),
                new(codes[quantityIndex - 2].opcode, codes[quantityIndex - 2].operand),
                new(OpCodes.Call, decide), new(OpCodes.Stloc, decisionLocal),
                new(OpCodes.Ldloc, decisionLocal), new(OpCodes.Ldc_I4_0), new(OpCodes.Blt, take),
                new(OpCodes.Ldloc, decisionLocal), new(OpCodes.Brtrue, enter),
                new(OpCodes.Br, codes[quantityIndex - 1].operand)
            };
            // Jumps that used to reach the guard now run the Decide call first.
            codes[guardIndex].MoveLabelsTo(branch[0]);
            Labels(codes[guardIndex]).Add(take);
            codes.InsertRange(guardIndex, branch);
            WeightedDecisionApplied = true;
            return codes;

            bool LocalHasType(int index, Type type) =>
                locals != null && index >= 0 && index < locals.Count &&
                locals[index].LocalType == type;
        }
        private static IList Labels(CodeInstruction code) =>
            (IList)labelsField.GetValue(code);
        /// <summary>
        /// Returns the local index loaded (when load is true) or stored, from the short forms or
        /// the operand, or -1 for other opcodes.
        /// </summary>
        private static int Local(CodeInstruction code, bool load)
        {
            if (code.opcode == (load ? OpCodes.Ldloc_0 : OpCodes.Stloc_0)) return 0;
            if (code.opcode == (load ? OpCodes.Ldloc_1 : OpCodes.Stloc_1)) return 1;
            if (code.opcode == (load ? OpCodes.Ldloc_2 : OpCodes.Stloc_2)) return 2;
            if (code.opcode == (load ? OpCodes.Ldloc_3 : OpCodes.Stloc_3)) return 3;
            if (code.opcode != (load ? OpCodes.Ldloc : OpCodes.Stloc) &&
                code.opcode != (load ? OpCodes.Ldloc_S : OpCodes.Stloc_S)) return -1;
            return code.operand switch {
                LocalBuilder local => local.LocalIndex,
                LocalVariableInfo local => local.LocalIndex,
                int index => index,
                short index => index,
                byte index => index,
                _ => -1
            };
        }
        /// <summary>
        /// The multiplier is 2^(level - 1), at least 1. At level 3, chance 0.05 becomes 0.2 unless
        /// NativePseudoChancePatch is applied.
        /// </summary>
        internal static float EffectiveChance(CharacterDrop drop, CharacterDrop.Drop row)
        {
            if (!row.m_levelMultiplier) return row.m_chance;
            var character = drop.m_character;
            float multiplier = character == null ? 1 :
                Mathf.Max(1, (int)Mathf.Pow(2f, character.GetLevel() - 1));
            return NativePseudoChancePatch.Applied
                ? NativePseudoChance.ScaleChance(
                    row.m_chance, multiplier, row, character)
                : row.m_chance * multiplier;
        }
        /// <summary>
        /// Only the owner of the character's network view opens a scope. Lucky kills apply only
        /// when there is no credit.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(CharacterDrop __instance, out CounterScope __state)
        {
            __state = null;
            LuckDeathAdmission.TryCurrent(
                __instance, out var credit);
            bool lucky = credit == null &&
                Plugin.Settings?.Get<bool>(WildbloodSettings.Cheats.LuckyKills) == true;
            if (__instance == null ||
                (credit == null && (StorageManager.CurrentMode == LuckMode.Off ||
                    (!lucky && !StorageManager.IsPersistenceEnabled)))) return;
            var character = __instance.m_character;
            if (character == null || character.m_nview == null || !character.m_nview.IsValid() || !character.m_nview.IsOwner()) return;
            if (Player.m_localPlayer != null && ZNet.instance != null && ZNet.m_world != null)
                StorageManager.EnsureLoaded(Player.m_localPlayer, ZNet.instance.GetWorldUID());
            // With no credit, no cheat and no enclosing scope, only LocalPersisted mode needs a scope.
            if (credit == null && !lucky && current == null &&
                StorageManager.CurrentMode != LuckMode.LocalPersisted) return;
            __state = new CounterScope(__instance, credit, lucky,
                StorageManager.CurrentMode == LuckMode.LocalPersisted);
            // If Enter fails partway, Restore undoes the swap and any forced chances before the
            // error propagates.
            try { __state.Enter(); } catch { __state.Restore(); throw; }
        }
        /// <summary>
        /// Restore runs in finally, so the swap is undone even if Capture throws.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Postfix(CounterScope __state,
            List<KeyValuePair<GameObject, int>> __result)
        {
            try
            {
                if (__state == null) return;
                __state.Capture(__result);
            }
            finally { __state?.Restore(); }
        }
        /// <summary>
        /// Restore does nothing the second time. Errors from Complete are logged by type name only
        /// and swallowed, while the original exception is returned so that Harmony rethrows it.
        /// </summary>
        private static Exception Finalizer(Exception __exception, CounterScope __state)
        {
            __state?.Restore();
            try { __state?.Complete(__exception == null); }
            catch (Exception exception)
            {
                Plugin.NativeLogger?.LogWarning(
                    $"Luck update refused: {exception.GetType().Name}");
            }
            return __exception;
        }
    }
}
