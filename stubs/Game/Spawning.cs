// Stands in for the game's creature spawning: SpawnSystem (natural spawns around the local player:
// UpdateSpawnList -> IsSpawnPointGood -> Spawn, by biome, time of day, count and level-up chance),
// SpawnSystem.SpawnData, CreatureSpawner (a fixed spawn point that respawns its creature) and
// SpawnArea (a nest that spawns weighted creatures around itself). Spawns instantiate the prefab.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public float m_spawnDistance = 10f;
        public float m_spawnRadiusMin = 20f;
        public float m_spawnRadiusMax = 40f;
        public string m_requiredGlobalKey = "";
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public float m_groupRadius = 3f;
        public bool m_spawnAtNight = true;
        public bool m_spawnAtDay = true;
        public int m_minLevel = 1;
        public int m_maxLevel = 3;
        public float m_levelUpChance = 10f;
        public bool m_huntPlayer;

        public SpawnData Clone() => (SpawnData)MemberwiseClone();
    }

    public static SpawnSystem instance;
    /// <summary>Natural spawning can be switched off (the "spawns" command) so a scene stays as made.</summary>
    public static bool m_spawnsEnabled = true;

    public List<SpawnData> m_spawners = new List<SpawnData>();
    public float m_updateInterval = 4f;

    [NonSerialized] public float m_updateTimer;
    [NonSerialized] public Dictionary<string, DateTime> m_lastSpawn = new Dictionary<string, DateTime>();

    public void Awake()
    {
        instance = this;
        if (m_spawners.Count == 0) m_spawners.AddRange(GameData.SpawnList);
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    public void Update()
    {
        m_updateTimer += Time.deltaTime;
        if (m_updateTimer < m_updateInterval || !m_spawnsEnabled || Player.m_localPlayer == null) return;
        m_updateTimer = 0f;
        UpdateSpawnList(m_spawners, new DateTime(2000, 1, 1).AddSeconds(ZNet.instance.GetTimeSeconds()), false);
    }

    /// <summary>Spawns a group for each entry whose biome, time of day, interval, chance and count allow it.</summary>
    public void UpdateSpawnList(List<SpawnData> spawners, DateTime currentTime, bool eventSpawners)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        Heightmap.Biome biome = Heightmap.FindBiome(player.transform.position);
        foreach (SpawnData critter in spawners)
        {
            if (!critter.m_enabled || critter.m_prefab == null || (critter.m_biome & biome) == 0) continue;
            if (!string.IsNullOrEmpty(critter.m_requiredGlobalKey) && !ZoneSystem.instance.GetGlobalKey(critter.m_requiredGlobalKey)) continue;
            if (EnvMan.IsDay() ? !critter.m_spawnAtDay : !critter.m_spawnAtNight) continue;
            string key = critter.m_prefab.name + (eventSpawners ? "_e" : "");
            if (m_lastSpawn.TryGetValue(key, out DateTime last) && (currentTime - last).TotalSeconds < critter.m_spawnInterval) continue;
            m_lastSpawn[key] = currentTime;
            if (UnityEngine.Random.Range(0f, 100f) > critter.m_spawnChance) continue;
            int near = Character.GetAllCharacters().Count(c => c && Utils.GetPrefabName(c.gameObject) == critter.m_prefab.name &&
                                                          Vector3.Distance(c.transform.position, player.transform.position) < critter.m_spawnRadiusMax * 2f);
            if (near >= critter.m_maxSpawned) continue;
            Vector2 dir = UnityEngine.Random.insideUnitCircle.normalized;
            Vector3 center = player.transform.position + new Vector3(dir.x, 0f, dir.y) * UnityEngine.Random.Range(critter.m_spawnRadiusMin, critter.m_spawnRadiusMax);
            // IsSpawnPointGood here only keeps the spawn distance from every player. The game's
            // SpawnSystem also tests the point's altitude, ocean depth, ground tilt and other
            // terrain conditions before it spawns.
            if (!IsSpawnPointGood(critter, center)) continue;
            int group = Mathf.Min(UnityEngine.Random.Range(critter.m_groupSizeMin, critter.m_groupSizeMax + 1), critter.m_maxSpawned - near);
            for (int i = 0; i < group; i++)
            {
                Vector2 offset = UnityEngine.Random.insideUnitCircle * critter.m_groupRadius;
                Vector3 point = center + new Vector3(offset.x, 0f, offset.y);
                if (IsSpawnPointGood(critter, point)) Spawn(critter, point, eventSpawners);
            }
        }
    }

    /// <summary>Not too close to a player.</summary>
    public bool IsSpawnPointGood(SpawnData spawn, Vector3 spawnPoint)
        => Player.GetAllPlayers().All(p => Vector3.Distance(p.transform.position, spawnPoint) >= spawn.m_spawnDistance);

    public void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        GameObject go = Instantiate<GameObject>(critter.m_prefab, spawnPoint, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        if (critter.m_huntPlayer && go.GetComponent<MonsterAI>() is MonsterAI ai) ai.SetAlerted(true);
        Character character = go.GetComponent<Character>();
        if (character != null && critter.m_maxLevel > 1)
        {
            int level = RollLevel(critter.m_minLevel, critter.m_maxLevel, critter.m_levelUpChance);
            if (level > 1) character.SetLevel(level);
        }
    }

    /// <summary>From the minimum level, each level up is a roll against the chance (times the world's rate).</summary>
    public static int RollLevel(int minLevel, int maxLevel, float levelUpChance)
    {
        int level = Mathf.Max(1, minLevel);
        while (level < maxLevel && UnityEngine.Random.Range(0f, 100f) <= levelUpChance * Game.m_enemyLevelUpRate) level++;
        return level;
    }
}

/// <summary>A fixed spawn point: keeps one creature alive, respawning it after the respawn time.</summary>
public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public float m_respawnTimeMinuts = 20f;
    public float m_triggerDistance = 60f;
    public int m_minLevel = 1;
    public int m_maxLevel = 1;
    public float m_levelupChance = 10f;
    public bool m_spawnAtNight = true;
    public bool m_spawnAtDay = true;

    [NonSerialized] public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        InvokeRepeating("UpdateSpawner", UnityEngine.Random.Range(1f, 2f), 2f);
    }

    /// <summary>True once the spawner has made its creature.</summary>
    public bool HasSpawned() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_aliveTime, 0L) != 0L;

    public void UpdateSpawner()
    {
        if (!m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        ZDOID spawned = zdo.GetZDOID("spawn_id");
        if (!spawned.IsNone() && ZDOMan.instance.GetZDO(spawned) != null) return;
        if (Player.m_localPlayer == null || Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) > m_triggerDistance) return;
        if (EnvMan.IsDay() ? !m_spawnAtDay : !m_spawnAtNight) return;
        long alive = zdo.GetLong(ZDOVars.s_aliveTime, 0L);
        long now = (long)(ZNet.instance.GetTimeSeconds() * 1000.0);
        if (alive != 0L && m_respawnTimeMinuts <= 0f) return;
        if (alive != 0L && now - alive < (long)(m_respawnTimeMinuts * 60000f)) return;
        Spawn();
    }

    public ZNetView Spawn()
    {
        GameObject go = Instantiate<GameObject>(m_creaturePrefab, transform.position, transform.rotation);
        ZNetView view = go.GetComponent<ZNetView>();
        Character character = go.GetComponent<Character>();
        if (character != null && m_maxLevel > 1)
        {
            int level = SpawnSystem.RollLevel(m_minLevel, m_maxLevel, m_levelupChance);
            if (level > 1) character.SetLevel(level);
        }
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("spawn_id", view.GetZDO().m_uid);
        zdo.Set(ZDOVars.s_aliveTime, (long)(ZNet.instance.GetTimeSeconds() * 1000.0) + 1L);
        return view;
    }
}

/// <summary>A nest that keeps spawning weighted creatures around itself while players are near.</summary>
public class SpawnArea : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public GameObject m_prefab;
        public float m_weight = 1f;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
    }

    public List<SpawnData> m_prefabs = new List<SpawnData>();
    public float m_levelupChance = 15f;
    public float m_spawnRadius = 2f;
    public float m_nearRadius = 10f;
    public float m_farRadius = 1000f;
    public int m_maxNear = 3;
    public int m_maxTotal = 20;
    public float m_spawnIntervalSec = 30f;
    public float m_triggerDistance = 60f;

    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public float m_spawnTimer;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        InvokeRepeating("UpdateSpawn", 2f, 2f);
    }

    public void UpdateSpawn()
    {
        if (!m_nview.IsOwner() || Player.m_localPlayer == null || Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) > m_triggerDistance) return;
        m_spawnTimer += 2f;
        if (m_spawnTimer < m_spawnIntervalSec) return;
        m_spawnTimer = 0f;
        int near = Character.GetAllCharacters().Count(c => c && Vector3.Distance(c.transform.position, transform.position) < m_nearRadius &&
                                                      m_prefabs.Any(p => p.m_prefab != null && p.m_prefab.name == Utils.GetPrefabName(c.gameObject)));
        if (near < m_maxNear) SpawnOne();
    }

    public SpawnData SelectWeightedPrefab()
    {
        float total = m_prefabs.Sum(p => p.m_weight), roll = UnityEngine.Random.Range(0f, total);
        foreach (SpawnData data in m_prefabs) { if (roll <= data.m_weight) return data; roll -= data.m_weight; }
        return m_prefabs.LastOrDefault();
    }

    public bool SpawnOne()
    {
        SpawnData data = SelectWeightedPrefab();
        if (data?.m_prefab == null || !FindSpawnPoint(data.m_prefab, out Vector3 point)) return false;
        GameObject go = Instantiate<GameObject>(data.m_prefab, point, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        Character character = go.GetComponent<Character>();
        if (character != null && data.m_maxLevel > 1)
        {
            int level = SpawnSystem.RollLevel(data.m_minLevel, data.m_maxLevel, m_levelupChance);
            if (level > 1) character.SetLevel(level);
        }
        return true;
    }

    public bool FindSpawnPoint(GameObject prefab, out Vector3 point)
    {
        Vector2 offset = UnityEngine.Random.insideUnitCircle * m_spawnRadius;
        // This stub never fails, and the point keeps the nest's own height. The game's SpawnArea
        // makes several tries, looks for the floor at each one, and returns false when none of
        // them gives a place.
        point = transform.position + new Vector3(offset.x, 0f, offset.y);
        return true;
    }
}
