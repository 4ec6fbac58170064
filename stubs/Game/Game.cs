// Stands in for the game's session: Game (loads a world with its managers, spawns and respawns the
// local player, player-count difficulty, saves and logs out), PlayerProfile (the player's file with
// id, name, logout points and the Player.Save data), Utils and Localization.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

public static class Utils
{
    /// <summary>The prefab name of an instance: the name without "(Clone)" and what follows.</summary>
    public static string GetPrefabName(GameObject gameObject) => gameObject == null ? "" : GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    public static float DistanceXZ(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;
}

/// <summary>Turns "$key" tokens into text from its table (English names of the stand-in's content).</summary>
public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string GetSelectedLanguage() => "English";
    public void AddWord(string key, string text) => m_translations[key.TrimStart('$')] = text;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Groups[1].Value);
    }
}

public class PlayerProfile
{
    /// <summary>The folder profiles are saved under; the host sets it.</summary>
    public static string SaveRoot = Path.Combine("run", "characters_local");

    public string m_filename;
    public string m_playerName;
    public long m_playerID;
    public byte[] m_playerData;
    public Dictionary<long, Vector3> m_logoutPoints = new Dictionary<long, Vector3>();

    public PlayerProfile(string filename)
    {
        m_filename = filename;
        m_playerName = filename;
        m_playerID = new System.Random().NextInt64(1, long.MaxValue);
    }

    public string GetPath() => Path.Combine(SaveRoot, m_filename + ".fch");
    public long GetPlayerID() => m_playerID;
    public string GetName() => m_playerName;
    public void SetName(string name) => m_playerName = name;

    public bool Load()
    {
        if (!File.Exists(GetPath())) return false;
        var pkg = new ZPackage(File.ReadAllBytes(GetPath()));
        pkg.ReadInt();
        m_playerName = pkg.ReadString();
        m_playerID = pkg.ReadLong();
        m_logoutPoints.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_logoutPoints[pkg.ReadLong()] = pkg.ReadVector3();
        m_playerData = pkg.ReadBool() ? pkg.ReadByteArray() : null;
        return true;
    }

    public bool Save()
    {
        var pkg = new ZPackage();
        pkg.Write(1);
        pkg.Write(m_playerName);
        pkg.Write(m_playerID);
        pkg.Write(m_logoutPoints.Count);
        foreach (KeyValuePair<long, Vector3> point in m_logoutPoints) { pkg.Write(point.Key); pkg.Write(point.Value); }
        pkg.Write(m_playerData != null);
        if (m_playerData != null) pkg.Write(m_playerData);
        string path = GetPath(), temp = path + ".new";
        bool writeOK = false;
        try
        {
            Directory.CreateDirectory(SaveRoot);
            File.WriteAllBytes(temp, pkg.GetArray());
            writeOK = true;
        }
        catch (Exception e) { Debug.LogError("Profile save failed: " + e.Message); }
        SaveSystem.EndSave(temp, path, writeOK);
        return writeOK;
    }

    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    public void LoadPlayerData(Player player)
    {
        player.SetPlayerID(m_playerID, m_playerName);
        if (m_playerData != null) player.Load(new ZPackage(m_playerData));
    }

    public void SetLogoutPoint(Vector3 point) { if (ZNet.instance != null) m_logoutPoints[ZNet.instance.GetWorldUID()] = point; }
    public bool HaveLogoutPoint() => ZNet.instance != null && m_logoutPoints.ContainsKey(ZNet.instance.GetWorldUID());
    public Vector3 GetLogoutPoint() => HaveLogoutPoint() ? m_logoutPoints[ZNet.instance.GetWorldUID()] : Vector3.zero;
}

/// <summary>
/// The running game. StartWorld builds the world's managers on one object (their Awake runs when it
/// turns active), reads the world file, and the first frames spawn the local player from the profile.
/// </summary>
public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static float m_enemyLevelUpRate = 1f;
    public static float m_playerDamageRate = 1f;
    public static float m_enemyDamageRate = 1f;
    public static float m_resourceRate = 1f;

    public float m_healthScalePerPlayer = 0.3f;
    public float m_damageScalePerPlayer = 0.04f;
    public int m_difficultyScaleMaxPlayers = 5;
    public float m_difficultyScaleRange = 200f;

    [NonSerialized] public PlayerProfile m_playerProfile;
    [NonSerialized] public bool m_requestRespawn = true;
    [NonSerialized] public float m_respawnAt;
    [NonSerialized] public Vector3 m_spawnPoint = Vector3.zero;

    /// <summary>
    /// Loads (or creates) the world and the player's profile and builds the managers. Run a frame or
    /// two after it: the first frame starts the managers and spawns Player.m_localPlayer.
    /// </summary>
    public static Game StartWorld(string worldName, string playerName)
    {
        GameData.Build();
        var main = new GameObject("_GameMain");
        main.SetActive(false);
        ObjectDB db = main.AddComponent<ObjectDB>();
        ZNet net = main.AddComponent<ZNet>();
        ZNetScene scene = main.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(GameData.NetPrefabs);
        scene.m_nonNetViewPrefabs.AddRange(GameData.EffectPrefabs);
        main.AddComponent<ZoneSystem>();
        main.AddComponent<EnvMan>();
        main.AddComponent<SpawnSystem>();
        Game game = main.AddComponent<Game>();
        main.AddComponent<Console>();
        main.AddComponent<MessageHud>();
        main.AddComponent<Hud>();
        main.AddComponent<EnemyHud>();
        main.AddComponent<Minimap>();
        main.AddComponent<InventoryGui>();
        ZNet.m_world = World.GetCreateWorld(worldName);
        game.m_playerProfile = new PlayerProfile(playerName);
        game.m_playerProfile.Load();
        main.SetActive(true);
        db.CopyOtherDB(GameData.ObjectDB);
        bool loaded = net.LoadWorld();
        GameData.AnnounceReady();
        if (!loaded) GameData.PlaceStartLocations();
        return game;
    }

    public void Awake() => instance = this;

    public void OnDestroy() { if (instance == this) instance = null; }

    public void Update()
    {
        if (m_requestRespawn && Time.time >= m_respawnAt && ZoneSystem.instance != null)
        {
            m_requestRespawn = false;
            SpawnPlayer(m_playerProfile.HaveLogoutPoint() ? m_playerProfile.GetLogoutPoint() : m_spawnPoint);
        }
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        if (Player.m_localPlayer != null && !Player.m_localPlayer.IsDead()) return Player.m_localPlayer;
        if (Player.m_localPlayer != null) ZNetScene.instance.Destroy(Player.m_localPlayer.gameObject);
        GameObject go = Instantiate<GameObject>(ZNetScene.instance.GetPrefab("Player"), spawnPoint, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        player.SetLocalPlayer();
        m_playerProfile.LoadPlayerData(player);
        player.OnSpawned(false);
        return player;
    }

    /// <summary>The dead player's profile keeps what is left; a new player spawns at the spawn point.</summary>
    public void OnLocalPlayerDied(Player player)
    {
        m_playerProfile.SavePlayerData(player);
        m_playerProfile.m_logoutPoints.Remove(ZNet.instance.GetWorldUID());
        m_playerProfile.Save();
        m_respawnAt = Time.time + 2f;
        m_requestRespawn = true;
    }

    /// <summary>The number of players near a point, 1 up to m_difficultyScaleMaxPlayers.</summary>
    public int GetPlayerDifficulty(Vector3 pos)
        => Mathf.Clamp(Player.GetPlayersInRangeXZ(pos, m_difficultyScaleRange), 1, Mathf.Max(1, m_difficultyScaleMaxPlayers));

    public void SavePlayerProfile(bool setLogoutPoint)
    {
        Player player = Player.m_localPlayer;
        if (player != null && !player.IsDead())
        {
            m_playerProfile.SavePlayerData(player);
            if (setLogoutPoint) m_playerProfile.SetLogoutPoint(player.transform.position);
        }
        m_playerProfile.Save();
    }

    /// <summary>Saves the profile and the world.</summary>
    public void SaveAll()
    {
        SavePlayerProfile(true);
        ZNet.instance?.Save(true, true, false);
    }

    /// <summary>Saves, unloads the world's objects and removes the managers (the frame's end destroys them).</summary>
    public void Logout()
    {
        SaveAll();
        ZNetScene.instance?.Shutdown();
        Player.m_localPlayer = null;
        UnityEngine.Object.Destroy(gameObject);
        Engine.FlushDestroyed();
    }
}
