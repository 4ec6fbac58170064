/*
 * Exposes the AI module's switch and tuning values, using 10, 25 and 5 when Plugin.Settings is
 * null. It also provides two checks on a MonsterAI: whether its creature is in a priority state,
 * and whether a path reaches a player.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Wildblood.AdoptedCm;

internal static class TargetingSettings
{
    /// <summary>Non-backfilled optional module defaults to Off when this process has no Native settings.</summary>
    internal static bool Enabled => ZalraRia.Wildblood.Runtime.Plugin.NativeRulesReady &&
        ZalraRia.Wildblood.Runtime.WildbloodModules.Active(ZalraRia.Wildblood.Integration.WildbloodModule.AI);
    internal static float Interval => ZalraRia.Wildblood.Runtime.Plugin.Settings?.Get(ZalraRia.Wildblood.Config.WildbloodSettings.AI.Interval) ?? 10f;
    internal static int Chance => ZalraRia.Wildblood.Runtime.Plugin.Settings?.Get(ZalraRia.Wildblood.Config.WildbloodSettings.AI.Chance) ?? 25;
    internal static float Hold => ZalraRia.Wildblood.Runtime.Plugin.Settings?.Get(ZalraRia.Wildblood.Config.WildbloodSettings.AI.Hold) ?? 5f;
    /// <summary>Changes with every world session so instance marks never cross a reconnect or world change.</summary>
    internal static long Generation => ZalraRia.Cyribex.Crucible.Plugin.Session.Generation;

    /// <summary>
    /// Priority holds while RelentlessHunters reports hunting or the creature's Devourers behaviour
    /// is provoked; a creature with no such behaviour has no priority.
    /// </summary>
    internal static bool Priority(MonsterAI ai, Character creature)
    {
        if (ZalraRia.Wildblood.Adopted.Mutations.RelentlessHunters.IsHunting(ai)) return true;
        return ZalraRia.Wildblood.Adopted.Mutations.Devourers.BehaviourOf(creature)?.IsProvoked == true;
    }

    internal static bool HasPath(MonsterAI ai, Player player) => havePath(ai, player.transform.position);

    /// <summary>
    /// Bound once, at class initialisation, to BaseAI.HavePath(Vector3) found through AccessTools,
    /// so each HasPath call is a direct delegate invocation with the player's current position.
    /// </summary>
    private static readonly Func<BaseAI, Vector3, bool> havePath =
        AccessTools.MethodDelegate<Func<BaseAI, Vector3, bool>>(
            AccessTools.DeclaredMethod(typeof(BaseAI), "HavePath", [typeof(Vector3)]));
}
