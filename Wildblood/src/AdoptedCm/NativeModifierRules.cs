/*
 * Holds the most recently committed modifier rules and ties them to the session generation in
 * which they were committed. Ready is true only after Commit in the current generation while the
 * plugin reports native rules ready. Invalidate empties the level definitions and enforcer
 * modifiers again.
 */
using System;
using System.Collections.Generic;
using static ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Wildblood.AdoptedCm;

internal static class NativeModifierRules
{
    static bool committed;
    /// <summary>
    /// Invalidate restores -1 together with committed = false.
    /// </summary>
    static long generation = -1;

    internal static bool Ready =>
        committed &&
        generation == Session.Generation &&
        Runtime.Plugin.NativeRulesReady;

    internal static Dictionary<string, ModifierDefinition> EnforcerModifiers
    {
        get; private set;
    } = new(StringComparer.OrdinalIgnoreCase);

    internal static bool EnforcerModifiersCleared
    {
        get; private set;
    }

    /// <summary>
    /// Level definitions load first and committed is set last.
    /// </summary>
    internal static void Commit(NativeModifierRuleAuthority.Snapshot snapshot)
    {
        CreatureLevelManager.Load(snapshot.Definitions);
        EnforcerModifiers = snapshot.EnforcerModifiers;
        EnforcerModifiersCleared = snapshot.EnforcerModifiersCleared;
        generation = Session.Generation;
        committed = true;
    }

    internal static void Invalidate()
    {
        committed = false;
        generation = -1;
        CreatureLevelManager.Load(new List<LevelDefinition>());
        EnforcerModifiers = new Dictionary<string, ModifierDefinition>(
            StringComparer.OrdinalIgnoreCase);
        EnforcerModifiersCleared = false;
    }
}
