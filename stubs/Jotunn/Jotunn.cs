// Stand-in for Jotunn, the mod library: its GUID (Main.ModGuid), the NetworkCompatibility attribute and
// its enums, SynchronizationManager's configuration-synchronized event, PrefabManager and PieceManager
// as registries that the game stand-in and the host fill and raise.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Minor }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}

namespace Jotunn.Extensions
{
    /// <summary>Jotunn's extension methods; the plug-in imports the namespace and calls none.</summary>
    public static class GameObjectExtensions { }
}

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string PieceTable { get; set; } = "";
        public bool Enabled { get; set; } = true;
        public bool AllowedInDungeons { get; set; }
    }
}

namespace Jotunn.Entities
{
    /// <summary>A mod's building piece: its prefab and where and whether it is offered.</summary>
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Configs.PieceConfig Config { get; }
        public CustomPiece(GameObject piecePrefab, bool fixReference, Configs.PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Config = pieceConfig ?? new Configs.PieceConfig();
        }
    }
}

namespace Jotunn.Managers
{
    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public HashSet<string> UpdatedPluginGUIDs { get; set; } = new();
    }

    public class SynchronizationManager
    {
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;
        /// <summary>Host/game: the server's configuration of these plug-ins has arrived.</summary>
        public static void RaiseConfigurationSynchronized(IEnumerable<string> pluginGuids) =>
            OnConfigurationSynchronized?.Invoke(null, new ConfigurationSynchronizationEventArgs { UpdatedPluginGUIDs = new HashSet<string>(pluginGuids) });
    }

    /// <summary>
    /// Prefabs by name: the game stand-in adds its own (AddPrefab) and raises OnVanillaPrefabsAvailable
    /// once they are all there; CreateClonedPrefab copies one into an inactive holder and registers it.
    /// </summary>
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new();
        public static event Action OnVanillaPrefabsAvailable;
        private readonly Dictionary<string, GameObject> prefabs = new();
        private GameObject container;

        /// <summary>Game: all vanilla prefabs are registered.</summary>
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        /// <summary>An inactive holder, so registered clones wake only when instantiated.</summary>
        private GameObject PrefabContainer
        {
            get
            {
                if (!container) { container = new GameObject("Prefabs"); container.SetActive(false); }
                return container;
            }
        }

        public IReadOnlyDictionary<string, GameObject> Prefabs => prefabs;
        public void AddPrefab(GameObject prefab) { if (prefab) prefabs[prefab.name] = prefab; }
        public GameObject GetPrefab(string name) => prefabs.TryGetValue(name, out GameObject prefab) && prefab ? prefab : null;
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (!baseObject || string.IsNullOrEmpty(name) || GetPrefab(name)) return null;
            GameObject clone = UnityEngine.Object.Instantiate(baseObject, PrefabContainer.transform);
            clone.name = name;
            AddPrefab(clone);
            return clone;
        }
    }

    /// <summary>Building pieces added by mods, by prefab name, for the game stand-in's piece tables.</summary>
    public class PieceManager
    {
        public static PieceManager Instance { get; } = new();
        private readonly Dictionary<string, Entities.CustomPiece> pieces = new();
        public IReadOnlyDictionary<string, Entities.CustomPiece> Pieces => pieces;
        public bool AddPiece(Entities.CustomPiece customPiece)
        {
            if (customPiece?.PiecePrefab == null || pieces.ContainsKey(customPiece.PiecePrefab.name)) return false;
            pieces[customPiece.PiecePrefab.name] = customPiece;
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            return true;
        }
    }
}
