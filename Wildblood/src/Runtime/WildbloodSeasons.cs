#nullable disable
using System.Collections.Generic;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Wildblood.Integration;
using Jotunn.Managers;
using Jotunn.Utils;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Wildblood.Runtime;

/// <summary>
/// Seasons publishes drop-rate facts from the host. The session envelope below
/// binds the facts to THIS world and THIS session (never a previous session).
/// </summary>
internal static class WildbloodSeasons {
  static BepInEx.Configuration.ConfigEntry<string> facts;
  static ZalraRia.Wildblood.Integration.SeasonDropRates reading;
  static SeasonSyncReceipt receipt = new SeasonSyncReceipt();
  static long generation = -1;
  static float nextRead;
  static bool bound;

  internal static ZalraRia.Wildblood.Integration.SeasonDropRates Current => reading;
  internal static float Meat(bool enabled) => enabled && reading.MeatActive ? reading.Meat : 1f;
  internal static float Wood(bool enabled) => enabled && reading.WoodActive ? reading.Wood : 1f;

  internal static void Initialize(BepInEx.Configuration.ConfigFile file) {
    if (bound) return;
    facts = file.BindHidden<string>("Seasons", "Effective Facts", "",
      "Managed by Wildblood: optional season facts from the host. Do not edit.",
      ConfigScope.World);
    SynchronizationManager.OnConfigurationSynchronized += Synchronized;
    bound = true;
  }

  static void Synchronized(object sender, ConfigurationSynchronizationEventArgs args) {
    if (Names(args.UpdatedPluginGUIDs)) receipt.Observe();
    nextRead = 0f;
  }

  internal static void Tick() {
    if (!CruciblePlugin.IsReady || ZNet.instance == null || !CruciblePlugin.Session.AuthorityReady ||
        CruciblePlugin.Session.WorldId == 0 || string.IsNullOrEmpty(CruciblePlugin.Session.SessionId)) {
      reading = default;
      generation = -1;
      nextRead = 0f;
      return;
    }
    var session = CruciblePlugin.Session;
    if (generation != session.Generation) {
      // Old facts never cross a load/list/session boundary.
      reading = default;
      generation = session.Generation;
      nextRead = 0f;
    }

    if (UnityEngine.Time.unscaledTime < nextRead) return;
    nextRead = UnityEngine.Time.unscaledTime + 0.25f;

    if (session.IsAuthority && ZNet.instance.IsServer()) {
      string raw = "";
      try {
        if (CruciblePlugin.Services.Capabilities.TryResolve<System.Func<string>>(
              "cyribex.seasons.facts", SeasonDrops.Version, out var reader) &&
            reader != null)
          raw = reader() ?? "";
      } catch (System.Exception) {
        raw = "";
      }
      if (!SeasonDrops.TryParse(raw, out reading)) {
        // An absent or corrupt fact leaves gameplay unchanged (rate 1.0) and
        // retracts any previously published envelope.
        raw = "";
        reading = default;
      }
      string published = raw.Length == 0
        ? "" : SeasonDrops.Wrap(session.WorldId, session.SessionId, raw);
      if (facts != null && facts.Value != published)
        CyribexConfig.Amend(facts, "com.cyribex.wildblood", ConfigScope.World, published, null, true);
      return;
    }

    // Receiver: facts are adopted only for the current connection generation.
    string validated;
    if (!SeasonDrops.TryUnwrap(
          receipt.CurrentGeneration == session.Generation && facts != null
            ? CyribexConfig.Effective(facts, "com.cyribex.wildblood", ConfigScope.World, "", true)
            : "",
          session.WorldId, session.SessionId, out validated) ||
        !SeasonDrops.TryParse(validated, out reading))
      reading = default;
  }

  internal static void Shutdown() {
    if (bound) SynchronizationManager.OnConfigurationSynchronized -= Synchronized;
    bound = false;
    facts = null;
    receipt = new SeasonSyncReceipt();
    reading = default;
    generation = -1;
    nextRead = 0f;
  }

  static bool Names(System.Collections.Generic.IEnumerable<string> ids) {
    if (ids == null) return false;
    foreach (string id in ids) if (id == "com.cyribex.wildblood") return true;
    return false;
  }
}

/// <summary>Ties observed client facts to one connection and session, so a
/// reconnect or restart never keeps old state.</summary>
internal sealed class SeasonSyncReceipt {
  string epoch = "";
  long world;
  global::ZNet network;
  global::ZRpc server;

  internal void Observe() {
    network = global::ZNet.instance;
    server = network != null && !network.IsServer() ? network.GetServerRPC() : null;
    epoch = "";
    world = 0;
    if (server != null && server.IsConnected() && CruciblePlugin.IsReady) {
      var s = CruciblePlugin.Session;
      if (s.Role == SessionRole.Client && !string.IsNullOrEmpty(s.SessionId)) {
        epoch = s.SessionId;
        world = s.WorldId;
      }
    }
  }

  internal long CurrentGeneration {
    get {
      if (!CruciblePlugin.IsReady || network == null || server == null ||
          !server.IsConnected() || !object.ReferenceEquals(network, global::ZNet.instance) ||
          network.IsServer() || !object.ReferenceEquals(server, network.GetServerRPC()))
        return -1;
      var s = CruciblePlugin.Session;
      if (s.Role != SessionRole.Client || !s.AuthorityReady || s.WorldId == 0 ||
          string.IsNullOrEmpty(s.SessionId))
        return -1;
      if (epoch.Length == 0) { epoch = s.SessionId; world = s.WorldId; }
      return epoch == s.SessionId && world == s.WorldId ? s.Generation : -1;
    }
  }
}
