// Stands in for the game's world layout and state: ZoneSystem (zones and sectors, the world's global
// keys set through the "SetGlobalKey"/"RemoveGlobalKey" RPCs and saved with the world), GlobalKeys,
// Vector2i, Heightmap (biome by distance from the centre), EnvMan (day length, day fraction,
// environment) and EnvSetup.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

public struct Vector2i : IEquatable<Vector2i>
{
    public static readonly Vector2i zero = new Vector2i(0, 0);
    public int x;
    public int y;

    public Vector2i(int x, int y) { this.x = x; this.y = y; }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public enum GlobalKeys
{
    PlayerDamage, EnemyDamage, ResourceRate, StaminaRate, MoveStaminaRate, StaminaRegenRate, SkillGainRate, SkillReductionRate,
    EnemySpawnRate, EnemyLevelUpRate, WorldLevel, Preset, EnemySpeedSize, NoBuildCost, NoMap, NoPortals, NoBossPortals,
    DeathKeepEquip, DeathDeleteItems, DeathDeleteUnequipped, DeathSkillsReset, NoWorkbench, PlayerEvents, Fire, TeleportAll,
    PseudoCounterOff, activeBosses
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512, All = 895 }

    /// <summary>Rings around the world centre, 1000 m wide: Meadows, Black Forest, Swamp, Mountain, Plains, Mistlands.</summary>
    public static Biome FindBiome(Vector3 point)
    {
        // The biome here depends on distance alone, unlike the game, which asks its world
        // generator for the biome at the point.
        float distance = new Vector2(point.x, point.z).magnitude;
        if (distance < 1000f) return Biome.Meadows;
        if (distance < 2000f) return Biome.BlackForest;
        if (distance < 3000f) return Biome.Swamp;
        if (distance < 4000f) return Biome.Mountain;
        if (distance < 5000f) return Biome.Plains;
        if (distance < 6000f) return Biome.Mistlands;
        if (distance < 10000f) return point.z < 0f ? Biome.AshLands : Biome.DeepNorth;
        return Biome.Ocean;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public struct SectorIndex : IEquatable<SectorIndex>
    {
        public uint Value;
        public SectorIndex(uint value) => Value = value;
        public bool Equals(SectorIndex other) => Value == other.Value;
        public override bool Equals(object obj) => obj is SectorIndex other && Equals(other);
        public override int GetHashCode() => (int)Value;
    }

    public const float c_ZoneSize = 64f;
    public static ZoneSystem instance;

    [NonSerialized] public Dictionary<string, string> m_globalKeysValues = new Dictionary<string, string>();
    [NonSerialized] private List<string> m_saveKeys;

    public void Awake() => instance = this;

    public void Start()
    {
        ZRoutedRpc.instance.Register<string>("SetGlobalKey", RPC_SetGlobalKey);
        ZRoutedRpc.instance.Register<string>("RemoveGlobalKey", RPC_RemoveGlobalKey);
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    public static Vector2i GetZone(Vector3 point)
        => new Vector2i(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    public static Vector3 GetZonePos(Vector2i id) => new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);

    private static string KeyName(GlobalKeys key) => key.ToString().ToLowerInvariant();

    private static void Split(string text, out string name, out string value)
    {
        text = text.Trim();
        int space = text.IndexOf(' ');
        name = (space < 0 ? text : text.Substring(0, space)).ToLowerInvariant();
        value = space < 0 ? "" : text.Substring(space + 1).Trim();
    }

    public bool GetGlobalKey(string name) { Split(name, out string key, out _); return m_globalKeysValues.ContainsKey(key); }
    public bool GetGlobalKey(string name, out string value) { Split(name, out string key, out _); return m_globalKeysValues.TryGetValue(key, out value); }
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeysValues.ContainsKey(KeyName(key));
    public bool GetGlobalKey(GlobalKeys key, out string value) => m_globalKeysValues.TryGetValue(KeyName(key), out value);

    public bool GetGlobalKey(GlobalKeys key, out float value)
    {
        value = 0f;
        return m_globalKeysValues.TryGetValue(KeyName(key), out string text) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    public List<string> GetGlobalKeys() => m_globalKeysValues.Keys.ToList();

    /// <summary>"name" or "name value"; goes to the server, which stores it.</summary>
    public void SetGlobalKey(string name) => ZRoutedRpc.instance.InvokeRoutedRPC("SetGlobalKey", name);
    public void SetGlobalKey(string name, float value) => SetGlobalKey(name + " " + value.ToString(CultureInfo.InvariantCulture));
    public void SetGlobalKey(GlobalKeys key, float value) => SetGlobalKey(KeyName(key), value);
    public void SetGlobalKey(GlobalKeys key) => SetGlobalKey(KeyName(key));
    public void RemoveGlobalKey(string name) => ZRoutedRpc.instance.InvokeRoutedRPC("RemoveGlobalKey", name);
    public void RemoveGlobalKey(GlobalKeys key) => RemoveGlobalKey(KeyName(key));

    public void RPC_SetGlobalKey(long sender, string name)
    {
        Split(name, out string key, out string value);
        if (key.Length == 0) return;
        // Only this instance's dictionary changes here; the game's server also sends the updated
        // key list on to every peer, which this stub does not do.
        m_globalKeysValues[key] = value;
    }

    public void RPC_RemoveGlobalKey(long sender, string name)
    {
        Split(name, out string key, out _);
        m_globalKeysValues.Remove(key);
    }

    public void ResetGlobalKeys() => m_globalKeysValues.Clear();

    public void PrepareSave() => m_saveKeys = m_globalKeysValues.Select(p => p.Value.Length == 0 ? p.Key : p.Key + " " + p.Value).ToList();

    public void SaveASync(BinaryWriter writer)
    {
        List<string> keys = m_saveKeys ?? new List<string>();
        writer.Write(keys.Count);
        foreach (string key in keys) writer.Write(key);
        m_saveKeys = null;
    }

    public void Load(BinaryReader reader)
    {
        m_globalKeysValues.Clear();
        for (int n = reader.ReadInt32(); n > 0; n--)
        {
            Split(reader.ReadString(), out string key, out string value);
            m_globalKeysValues[key] = value;
        }
    }
}

[Serializable]
public class EnvSetup
{
    public string m_name = "";
    public bool m_default;
    public bool m_isWet;
    public bool m_isFreezing;
    public bool m_isFreezingAtNight;
    public bool m_isCold;
    public bool m_isColdAtNight = true;
    public bool m_alwaysDark;
    public Color m_ambColorNight = Color.black;
    public Color m_ambColorDay = Color.white;
    public float m_fogDensityNight = 0.01f;
    public float m_fogDensityDay = 0.001f;
    public float m_lightIntensityDay = 1.2f;
    public float m_lightIntensityNight;
    public float m_windMin;
    public float m_windMax = 1f;

    public EnvSetup Clone() => (EnvSetup)MemberwiseClone();
}

/// <summary>The day cycle over the world's net time and the current environment.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public long m_dayLengthSec = 1800L;
    public List<EnvSetup> m_environments = new List<EnvSetup>();

    [NonSerialized] public float m_smoothDayFraction;
    [NonSerialized] public EnvSetup m_currentEnv;
    [NonSerialized] public float m_shownDayFraction;
    [NonSerialized] public string m_debugEnv = "";

    public void Awake()
    {
        instance = this;
        if (m_environments.Count == 0) m_environments.Add(new EnvSetup { m_name = "Clear", m_default = true });
        m_currentEnv = m_environments[0];
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    public void Update()
    {
        float fraction = GetDayFraction();
        m_smoothDayFraction = fraction;
        if (!string.IsNullOrEmpty(m_debugEnv)) m_currentEnv = GetEnv(m_debugEnv) ?? m_currentEnv;
        float dayInt = fraction > 0.25f && fraction < 0.75f ? 1f : 0f;
        float morningInt = fraction > 0.2f && fraction <= 0.3f ? 1f : 0f;
        float eveningInt = fraction >= 0.7f && fraction < 0.8f ? 1f : 0f;
        SetEnv(m_currentEnv, dayInt, 1f - dayInt, morningInt, eveningInt, Time.deltaTime);
    }

    /// <summary>Applies the environment's light for the day fraction in m_smoothDayFraction.</summary>
    public void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        // Only the environment and the shown fraction are set here: the intensity arguments and dt
        // are ignored, and no ambient light, fog or sun changes, unlike the game's EnvMan, which
        // blends these from them.
        m_currentEnv = env ?? m_currentEnv;
        m_shownDayFraction = m_smoothDayFraction;
    }

    public EnvSetup GetEnv(string name) => m_environments.FirstOrDefault(e => e.m_name == name);
    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
    public void SetForceEnvironment(string name) => m_debugEnv = name ?? "";

    public float GetDayFraction()
        => ZNet.instance == null ? 0.5f : (float)(ZNet.instance.GetTimeSeconds() % m_dayLengthSec / m_dayLengthSec);

    public static bool IsDay() => instance == null || instance.m_smoothDayFraction > 0.25f && instance.m_smoothDayFraction < 0.75f;
    public static bool IsNight() => !IsDay();
    public static bool IsCold() => instance != null && instance.m_currentEnv != null && (instance.m_currentEnv.m_isCold || IsNight() && instance.m_currentEnv.m_isColdAtNight);
}
