/*
 * Per-frame driver that turns Wildblood's runtime subsystems on and off as the session and world
 * change. Tick first compares the session generation and wipes all per-world state when it
 * changes. It then runs the always-on ticks, works out which modules the current world allows, and
 * compares that with the flags from the previous Tick. When a module goes from active to inactive,
 * its RPC ownership is released once; while a module is active, its transports are re-ensured on
 * every Tick. Every subsystem call goes through Run, so a failure is logged and the remaining
 * steps still run. Shutdown settles live objects, resets everything and re-arms the generation
 * check.
 */
using System;
using System.Collections.Generic;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Wildblood.AdoptedCm;
using ZalraRia.Wildblood.AdoptedLuck;
using ZalraRia.Wildblood.Adopted.Aspects;
using ZalraRia.Wildblood.Adopted.Horde;
using ZalraRia.Wildblood.Adopted.Hints;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Tally;
using ZalraRia.Wildblood.Integration;
using ZalraRia.Wildblood.Luck;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Wildblood.Runtime;

internal static class NativeEngineLifecycle
{
  /// <summary>
  /// Starts at -1 so the first Tick with a different session generation runs ResetWorld. Shutdown
  /// sets it back to -1.
  /// </summary>
  static long generation = -1L;
  /// <summary>
  /// Part names that have already logged a warning, so each part warns at most once until Shutdown
  /// clears the set.
  /// </summary>
  static readonly HashSet<string> warned = new HashSet<string>(StringComparer.Ordinal);
  /// <summary>
  /// These flags record what the previous Tick enabled, so Tick can spot the active-to-inactive
  /// edge and release ownership only then.
  /// </summary>
  static bool modifiers;
  static bool pressure;
  static bool attributed;
  static bool bosses;
  /// <summary>
  /// Index in Character.GetAllCharacters at which the next RegisterCharacters pass resumes.
  /// </summary>
  static int characterCursor;
  static readonly NativeRpcOwner[] BossOwners =
  {
    NativeRpcOwner.BossCredit,
    NativeRpcOwner.BossBoard,
    NativeRpcOwner.BossRecall,
    NativeRpcOwner.BossHints
  };
  /// <summary>
  /// Catches every exception so one failing subsystem cannot stop the rest of Tick. Only the
  /// exception type name is logged.
  /// </summary>
  static void Run(string part, Action action)
  {
    try { action(); }
    catch (Exception exception)
    {
      if (warned.Add(part))
        Plugin.NativeLogger?.LogWarning($"Wildblood native {part}: {exception.GetType().Name}");
    }
  }
  /// <summary>
  /// Single-argument form of Run. RegisterCharacters uses it so a failure on one character does not
  /// end the scan.
  /// </summary>
  static void Run<T>(string part, Action<T> action, T argument)
  {
    try { action(argument); }
    catch (Exception exception)
    {
      if (warned.Add(part))
        Plugin.NativeLogger?.LogWarning($"Wildblood native {part}: {exception.GetType().Name}");
    }
  }
  /// <summary>
  /// Reports false when there is no ZRoutedRpc instance, so the transport helpers below then call
  /// EnsureRegistered.
  /// </summary>
  static bool OwnsRouted(NativeRpcOwner owner)
  {
    ZRoutedRpc instance = ZRoutedRpc.instance;
    return instance != null && NativeRpcOwnership.OwnsRouted(instance, owner);
  }
  /// <summary>
  /// Each boss transport helper registers its RPCs only when NativeRpcOwnership does not already
  /// report owning that routed owner.
  /// </summary>
  static void BossCreditTransport()
  {
    if (!OwnsRouted(NativeRpcOwner.BossCredit)) BossCredit.EnsureRegistered();
  }
  static void BossBoardTransport()
  {
    if (!OwnsRouted(NativeRpcOwner.BossBoard)) BossBoardRpc.EnsureRegistered();
  }
  static void BossRecallTransport()
  {
    if (!OwnsRouted(NativeRpcOwner.BossRecall)) BossBoardRecall.EnsureRegistered();
  }
  static void BossHintTransport()
  {
    if (!OwnsRouted(NativeRpcOwner.BossHints)) BossHintRpc.EnsureRegistered();
  }
  /// <summary>
  /// The per-view check mirrors the routed one, so modifier RPCs are registered on a character only
  /// when its view is not already owned.
  /// </summary>
  static void RegisterCharacter(Character character)
  {
    if (!NativeRpcOwnership.OwnsView(
      character.m_nview,
      NativeRpcOwner.CMModifierCharacter))
      CreatureModifierManager.RegisterCharacterRpcs(character);
  }
  internal static void Tick()
  {
    ZalraRia.Cyribex.Crucible.SessionSnapshot session =
      ZalraRia.Cyribex.Crucible.Plugin.Session;
    // Resets before any other step, so everything below runs against cleared state for the new
    // session.
    if (generation != session.Generation)
    {
      ResetWorld();
      generation = session.Generation;
    }
    // These two ticks run whether or not a world is ready.
    Run("loaded crossbow lifecycle", LoadedWeapons.Tick);
    Run("summon payment recovery", NativeSummonPayment.Tick);
    // A world counts only when rules and authority are ready and the live world UID matches a
    // nonzero session WorldId.
    bool world = Plugin.NativeRulesReady &&
      NativeModifierRules.Ready && session.AuthorityReady &&
      session.WorldId != 0L && ZNet.instance != null &&
      ZNet.m_world != null && ZNet.instance.GetWorldUID() == session.WorldId;
    Run("boss tamed pressure", NativeTamedPressure.Tick);
    if (world) Run("boss progression settlement", BossProgress.Tick);
    if (world) Run("abandoned summoned bosses", NativeBossAbandon.Tick);
    if (world) Run("summoned offering delivery", NativeSummonDelivery.Tick);
    bool wantModifiers = world &&
      WildbloodModules.Active(WildbloodModule.Traits);
    bool wantPressure = world &&
      WildbloodModules.Active(WildbloodModule.Pressure);
    // Attribution depends only on the storage mode, not on world readiness.
    bool wantAttribution =
      StorageManager.CurrentMode == LuckMode.Attributed;
    bool wantBosses = world && WildbloodModules.Active(WildbloodModule.Bosses);
    // On the falling edge the four boss owners are released and the board is forgotten; otherwise
    // the release is skipped.
    if (bosses && !wantBosses)
    {
      foreach (NativeRpcOwner owner in BossOwners)
        Run($"boss transport release {owner}",
          () => NativeRpcOwnership.Release(owner));
      Run("boss board clear", BossBoard.Forget);
    }
    bosses = wantBosses;
    // Transports are re-ensured on every active Tick, and due tallies are flushed against the
    // current Time.time.
    if (bosses)
    {
      Run("boss credit transport", BossCreditTransport);
      Run("boss board transport", BossBoardTransport);
      Run("boss recall transport", BossRecallTransport);
      Run("boss hint transport", BossHintTransport);
      Run("boss tally settlement", () =>
        DamageTally.FlushDue(Time.time));
    }
    if (modifiers && !wantModifiers)
    {
      Run("modifier effects release", () =>
        NativeRpcOwnership.Release(NativeRpcOwner.CMModifierEffects));
      Run("modifier characters release", () =>
        NativeRpcOwnership.Release(NativeRpcOwner.CMModifierCharacter));
    }
    if (pressure && !wantPressure)
    {
      // Pressure is saved before its ownership is released.
      Run("pressure save", NativePressurePersistence.Save);
      Run("pressure release", () =>
        NativeRpcOwnership.Release(NativeRpcOwner.CMKarma));
    }
    if (attributed && !wantAttribution)
      Run("Luck release", LuckAttributionRuntime.Reset);
    modifiers = wantModifiers;
    pressure = wantPressure;
    attributed = wantAttribution;
    if (modifiers)
    {
      Run("modifier transport",
        CreatureModifierManager.RegisterRpcs);
      Run("modifier character transport", RegisterCharacters);
    }
    else characterCursor = 0;
    if (pressure)
    {
      Run("pressure load", NativePressurePersistence.Tick);
      Run("pressure transport",
        CreatureKarmaManager.RegisterRpcs);
      Run("pressure summons",
        CreatureKarmaManager.UpdateSummons);
    }
    if (attributed)
      Run("Luck attribution", LuckAttributionRuntime.Tick);
  }
  /// <summary>
  /// Round-robin registration over at most 32 characters per Tick. For example, with 100 characters
  /// and the cursor at 90, it visits indices 90 to 99, wraps, visits 0 to 21 and leaves the cursor
  /// at 22. With 5 characters, each is visited once. The wrap check also covers a list that shrank
  /// below the cursor.
  /// </summary>
  static void RegisterCharacters()
  {
    List<Character> characters =
      Character.GetAllCharacters();
    if (characters.Count == 0)
    {
      characterCursor = 0;
      return;
    }
    int count = Math.Min(32, characters.Count);
    for (int scanned = 0; scanned < count; scanned++)
    {
      if (characterCursor >= characters.Count)
        characterCursor = 0;
      Character character = characters[characterCursor++];
      if (character == null || character.m_nview == null ||
        !character.m_nview.IsValid()) continue;
      Run("character registration",
        RegisterCharacter, character);
    }
  }
  /// <summary>
  /// Clears every per-world subsystem and releases every RPC owner whatever the flags say. It then
  /// zeroes the flags so the next Tick rebuilds from scratch.
  /// </summary>
  static void ResetWorld()
  {
    NativeTamedPressure.Reset();
    NativeBossAbandon.Reset();
    NativeSummonDelivery.Reset();
    LoadedWeapons.Reset();
    Run("AI targeting reset",
      CreatureTargeting.ResetRuntimeState);
    WildSpawn.End(false);
    Run("boss progression reset",
      BossProgress.Reset);
    Run("boss reward reset",
      BossMaterialRewards.Reset);
    foreach (NativeRpcOwner owner in BossOwners)
      Run($"boss transport reset {owner}",
        () => NativeRpcOwnership.Release(owner));
    Run("boss board reset",
      BossBoard.Forget);
    Run("boss tally reset", DamageTally.Reset);
    Run("Luck reset",
      LuckAttributionRuntime.Reset);
    NativeRpcOwner[] owners =
    {
      NativeRpcOwner.CMModifierEffects,
      NativeRpcOwner.CMModifierCharacter,
      NativeRpcOwner.CMKarma
    };
    foreach (NativeRpcOwner owner in owners)
      Run($"transport reset {owner}",
        () => NativeRpcOwnership.Release(owner));
    Run("modifier reset", CreatureModifierManager.ResetRuntimeState);
    Run("spawn reset", CreatureManagerSpawnLifecycle.ResetRuntimeState);
    Run("blocker reset", CreatureSpawnBlocker.ResetRuntimeState);
    modifiers = pressure = attributed = bosses = false;
    characterCursor = 0;
  }
  internal static void SavePersonal()
  {
    // Saves only when a local player and a world both exist, keyed by the current world UID.
    Run("Luck storage settlement", () =>
    {
      if (Player.m_localPlayer != null && ZNet.instance != null &&
        ZNet.m_world != null)
        StorageManager.SaveToCustomData(
          Player.m_localPlayer, ZNet.instance.GetWorldUID());
    });
  }
  internal static void Shutdown()
  {
    Run("controller enumeration", () =>
    {
      // ToArray iterates a copy, so changes to the character list during suspension do not affect
      // the loop. A failing controller warns under its own part name and the loop continues.
      foreach (Character character in
        Character.GetAllCharacters().ToArray())
      {
        if (character == null) continue;
        EliteController controller =
          character.GetComponent<EliteController>();
        if (controller != null)
          Run("controller settlement", controller.SuspendForShutdown);
      }
    });
    Run("altar enumeration", () =>
    {
      foreach (AltarAspect altar in
        UnityEngine.Object.FindObjectsByType<AltarAspect>(
          FindObjectsSortMode.None))
      {
        if (altar != null)
          Run("altar settlement", altar.SuspendForShutdown);
      }
    });
    Run("Luck storage reset", StorageManager.Clear);
    Run("pressure reset", CreatureKarmaManager.ResetRuntimeState);
    Run("pressure storage reset", NativePressurePersistence.Reset);
    // ResetWorld runs after the pressure and Luck storage resets. Restoring the generation and
    // clearing warnings lets the next session reset again and warn afresh.
    ResetWorld();
    generation = -1L;
    warned.Clear();
  }
}
