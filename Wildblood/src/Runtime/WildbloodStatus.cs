/*
 * Builds a world-tier line and a karma line, caches them as one immutable tuple during Tick, and
 * hands them to other products through the capability that Register adds. Tick records the local
 * player, network instance, session generation, world id, session id and player id. Current
 * compares those recorded values with the live ones, so a cached tuple is never served across a
 * player change, reconnect or new session. ReadHud filters the cached pair by the current
 * settings, and RefreshHud passes the karma line on to TierHud.
 */
#nullable disable
using System;
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Wildblood.Adopted.Display;
using ZalraRia.Wildblood.Adopted.Patches;
using ZalraRia.Wildblood.AdoptedCm;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Integration;
using UnityEngine;
using UnityEngine.SceneManagement;
using BepInEx.Logging;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Wildblood.Runtime;

/// <summary>
/// Publishes the passive world-tier and karma HUD lines through the Crucible
/// capability registry. Empty strings mean there is nothing to show.
/// </summary>
internal static class WildbloodStatus {
  static readonly System.Version Version = new System.Version(1, 0);
  /// <summary>
  /// Limits how often the karma line is recomputed to once per 0.25 seconds of unscaled time. Tick
  /// resets it whenever the karma line is hidden.
  /// </summary>
  static readonly ZalraRia.Wildblood.Integration.RefreshInterval karmaRefresh =
    new ZalraRia.Wildblood.Integration.RefreshInterval(0.25f);
  static readonly Tuple<string, string> EmptyHud = Tuple.Create("", "");
  static Tuple<string, string> hud = EmptyHud;

  static Player actor;
  static ZNet network;
  static long generation = -1, world, profile;
  static string session = "";
  static bool warnedHud;
  /// <summary>
  /// The tier cache starts from values meant not to match, so the first TierLine call formats the
  /// line. Reset restores only tierShown, which is enough to force a reformat.
  /// </summary>
  static int tierShown = int.MinValue;
  static int tierLanguage = -1;
  static long tierRevision = -1;
  static string tierLine = "";

  internal static void Register(ProductRegistration registration) {
    registration.AddCapability<System.Func<Tuple<string, string>>>(
      "cyribex.wildblood.hud", Version, ReadHud);
  }

  static bool Available => EnemyHudPatch.Available && CrucibleUiPlugin.Active &&
    Player.m_localPlayer != null && Player.m_localPlayer.m_nview != null &&
    Player.m_localPlayer.m_nview.IsValid() && Player.m_localPlayer.m_nview.IsOwner();
  static bool Current => Available && actor == Player.m_localPlayer &&
    ReferenceEquals(network, ZNet.instance) && generation == CruciblePlugin.Session.Generation &&
    world == CruciblePlugin.Session.WorldId && session == CruciblePlugin.Session.SessionId &&
    profile == Player.m_localPlayer.GetPlayerID();
  static bool TierEnabled =>
    WildbloodModules.Active(WildbloodModule.Stars) &&
    Plugin.Settings.Get<bool>(WildbloodSettings.WorldTier.Enabled);
  static bool KarmaVisible => Current && !Hud.IsUserHidden() && !Minimap.IsOpen() &&
    !InventoryGui.IsVisible() && !KitWindows.HudBlocked &&
    Plugin.Settings.Get<bool>(WildbloodSettings.Display.ShowKarmaUnderMinimap);

  /// <summary>
  /// Returns an empty string when the text is longer than max or contains control characters or
  /// Unicode line or paragraph separators, which keeps each HUD line to one line of bounded length.
  /// For example, "a\nb" becomes "".
  /// </summary>
  static string Bounded(string text, int max) {
    if (text.Length > max) return "";
    foreach (char c in text)
      if (char.IsControl(c) || c == '\u2028' || c == '\u2029') return "";
    return text;
  }

  /// <summary>
  /// Reformats only when the tier, the language version or the catalog revision has changed;
  /// otherwise it returns the cached string without formatting again.
  /// </summary>
  static string TierLine() {
    int tier = WorldTierReader.Current();
    if (tier != tierShown || WildbloodText.LanguageVersion != tierLanguage ||
        WildbloodText.TextRevision != tierRevision) {
      tierLine = Bounded(WildbloodText.Format("world_tier_label", tier), 256);
      tierShown = tier;
      tierLanguage = WildbloodText.LanguageVersion;
      tierRevision = WildbloodText.TextRevision;
    }
    return tierLine;
  }

  // Reading exposes the tuple cached by Tick, filtered by current visibility.
  internal static Tuple<string, string> ReadHud() {
    if (!Current) return EmptyHud;
    string tier = TierEnabled ? hud.Item1 : "";
    string karma = KarmaVisible && WildbloodModules.Active(WildbloodModule.Pressure)
      ? hud.Item2 : "";
    // Returns the cached instance when neither line was filtered out, and builds a new tuple only
    // when visibility blanked a line.
    return tier == hud.Item1 && karma == hud.Item2 ? hud : Tuple.Create(tier, karma);
  }

  // Cache strings here once per tick: a consumer that reads repeatedly
  // receives the same immutable tuple.
  internal static void Tick() {
    if (!Available) { Reset(); return; }
    // A changed identity discards the previous hud before capturing the new actor and session, so
    // lines from the old state are never reused.
    if (!Current) {
      Reset();
      actor = Player.m_localPlayer; network = ZNet.instance;
      generation = CruciblePlugin.Session.Generation; world = CruciblePlugin.Session.WorldId;
      session = CruciblePlugin.Session.SessionId; profile = actor.GetPlayerID();
    }
    string tier = TierEnabled ? TierLine() : "";
    string karma;
    // While karma is hidden or the Pressure module is off, the line is empty and the throttle
    // restarts.
    if (!KarmaVisible || !WildbloodModules.Active(WildbloodModule.Pressure)) {
      karma = "";
      karmaRefresh.Reset();
    } else if (karmaRefresh.Due(UnityEngine.Time.unscaledTime)) {
      karma = Bounded(CreatureKarmaManager.GetMinimapStatus(
        actor.transform.position), 256);
    } else {
      // Between refreshes, the previous karma text is carried forward.
      karma = hud.Item2;
    }
    // The tuple is replaced only when a line actually changed, so repeated readers keep receiving
    // the same object.
    if (tier != hud.Item1 || karma != hud.Item2)
      hud = Tuple.Create(tier, karma);
    RefreshHud();
  }

  internal static void RefreshHud() {
    Tuple<string, string> values = ReadHud();
    // Only the karma line is passed to TierHud; the flag is true only when that line is non-empty
    // and the "cyribex.hud.lines" consumer accepts it.
    TierHud.Draw(values.Item2, values.Item2.Length != 0 &&
      Consumed("cyribex.hud.lines", ref warnedHud));
  }

  /// <summary>
  /// Resolves a Func&lt;string,bool&gt; capability by id at version 1.0 and asks it about this
  /// product. An exception is treated as not consumed and logged once until Reset clears the flag.
  /// </summary>
  static bool Consumed(string id, ref bool warned) {
    if (!Current) return false;
    try {
      return CruciblePlugin.Services.Capabilities.TryResolve<System.Func<string, bool>>(
               id, Version, out var p) &&
             p != null && p("com.cyribex.wildblood");
    } catch (Exception exception) {
      if (!warned) Plugin.NativeLogger?.LogWarning(
        "Wildblood optional display unavailable: " + exception.GetType().Name);
      warned = true;
      return false;
    }
  }

  internal static void Reset() {
    hud = EmptyHud; actor = null; network = null; generation = -1;
    world = profile = 0; session = ""; TierHud.Reset(); warnedHud = false;
    tierShown = int.MinValue; tierLine = ""; karmaRefresh.Reset();
  }
}
