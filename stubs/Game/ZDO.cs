// Stands in for the game's world-object data: ZDOID, ZDO (typed values keyed by string hash),
// ZDOVars (common keys), ZDOMan (all ZDOs of the world, by id and by sector, saved with the world),
// SimulationDistance and the string hash (StringExtensionMethods).
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Stores each world object's data as typed values in separate dictionaries keyed by a string hash;
/// every change increases DataRevision, and a ZDOID is kept as two longs under the name plus "_u"
/// and "_i". ZDOMan hands out ids under its session id and indexes objects both by id and by a 64
/// by 64 sector grid, which SetPosition keeps current through UpdateSector. A ZDOMan must be
/// constructed before the others are used, because that sets the session id that IsOwner compares
/// against and the instance that sector updates go through. Saving takes two steps: PrepareSave
/// copies the persistent ZDOs by writing each one to a ZPackage and reading it back, then SaveAsync
/// writes that copy and clears it. Load reads the objects back and gives any that had an owner to
/// this session.
/// </summary>
public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every process (FNV-1a over the UTF-16 chars).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            // This is not the game's own string hash, so hashes made here, and the ZDO keys and
            // world files built on them, do not match the game's. A null string is hashed here as
            // an empty one, whereas the game's hash throws on null.
            foreach (char c in str ?? "") { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
    public static readonly int s_lovePoints = "lovePoints".GetStableHashCode();
    public static readonly int s_pregnant = "pregnant".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_item = "item".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
    public static readonly int s_worldLevel = "worldLevel".GetStableHashCode();
    public static readonly int s_durability = "durability".GetStableHashCode();
    public static readonly int s_spawnTime = "spawn_time".GetStableHashCode();
    public static readonly int s_aliveTime = "alive_time".GetStableHashCode();
    public static readonly int s_spawnPoint = "spawnpoint".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_crafterName = "crafterName".GetStableHashCode();
    public static readonly int s_grown = "GrowStart".GetStableHashCode();
}

public class SimulationDistance
{
    public int m_radius;
    public int m_distantArea;
    public bool m_includeDistant;

    public SimulationDistance(int radius, int distantArea, bool includeDistant)
    {
        m_radius = radius; m_distantArea = distantArea; m_includeDistant = includeDistant;
    }
}

public class ZDO
{
    public ZDOID m_uid;
    public bool m_valid = true;
    /// <summary>Only persistent objects are written to the world file (players are not).</summary>
    public bool Persistent = true;
    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    internal int m_sector = -1;
    public uint DataRevision { get; private set; }
    public uint OwnerRevision { get; private set; }

    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();

    public ZDO(ZDOID id, Vector3 position) { m_uid = id; m_position = position; }

    public bool IsValid() => m_valid;
    public void IncreaseDataRevision() => DataRevision++;

    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) { if (m_owner == uid) return; m_owner = uid; OwnerRevision++; }

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) { m_prefab = prefab; IncreaseDataRevision(); }
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) { m_position = pos; ZDOMan.instance?.UpdateSector(this); }
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    public Vector2i GetSector() => ZoneSystem.GetZone(m_position);

    public static KeyValuePair<int, int> GetHashZDOID(string name)
        => new KeyValuePair<int, int>((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());

    private void Put<T>(Dictionary<int, T> map, int hash, T value) { map[hash] = value; IncreaseDataRevision(); }

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => Put(m_floats, hash, value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, Vector3 value) => Put(m_vec3, hash, value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, int value) => Put(m_ints, hash, value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value ? 1 : 0);
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, long value) => Put(m_longs, hash, value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, string value) => Put(m_strings, hash, value ?? "");
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, byte[] value) => Put(m_byteArrays, hash, value);
    public void Set(string name, ZDOID id) => Set(GetHashZDOID(name), id);
    public void Set(KeyValuePair<int, int> hashPair, ZDOID id) { Set(hashPair.Key, id.UserID); Set(hashPair.Value, (long)id.ID); }

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => m_byteArrays.TryGetValue(hash, out byte[] v) ? v : defaultValue;
    public ZDOID GetZDOID(string name) => GetZDOID(GetHashZDOID(name));
    public ZDOID GetZDOID(KeyValuePair<int, int> hashPair)
    {
        long user = GetLong(hashPair.Key, 0L);
        uint id = (uint)GetLong(hashPair.Value, 0L);
        return user == 0L || id == 0u ? ZDOID.None : new ZDOID(user, id);
    }

    public bool RemoveFloat(int hash) { bool removed = m_floats.Remove(hash); if (removed) IncreaseDataRevision(); return removed; }
    public bool RemoveInt(int hash) { bool removed = m_ints.Remove(hash); if (removed) IncreaseDataRevision(); return removed; }
    public bool RemoveLong(int hash) { bool removed = m_longs.Remove(hash); if (removed) IncreaseDataRevision(); return removed; }
    public bool RemoveVec3(int hash) { bool removed = m_vec3.Remove(hash); if (removed) IncreaseDataRevision(); return removed; }

    /// <summary>Writes the whole object for the world file.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_uid); pkg.Write(m_owner); pkg.Write(m_prefab); pkg.Write(m_position); pkg.Write(m_rotation);
        pkg.Write(m_floats.Count); foreach (var kv in m_floats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_vec3.Count); foreach (var kv in m_vec3) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_ints.Count); foreach (var kv in m_ints) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_longs.Count); foreach (var kv in m_longs) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_strings.Count); foreach (var kv in m_strings) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_byteArrays.Count); foreach (var kv in m_byteArrays) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
    }

    public static ZDO Load(ZPackage pkg)
    {
        ZDOID id = pkg.ReadZDOID();
        long owner = pkg.ReadLong();
        var zdo = new ZDO(id, Vector3.zero) { m_owner = owner };
        zdo.m_prefab = pkg.ReadInt(); zdo.m_position = pkg.ReadVector3(); zdo.m_rotation = pkg.ReadQuaternion();
        for (int n = pkg.ReadInt(); n > 0; n--) zdo.m_floats[pkg.ReadInt()] = pkg.ReadSingle();
        for (int n = pkg.ReadInt(); n > 0; n--) zdo.m_vec3[pkg.ReadInt()] = pkg.ReadVector3();
        for (int n = pkg.ReadInt(); n > 0; n--) zdo.m_ints[pkg.ReadInt()] = pkg.ReadInt();
        for (int n = pkg.ReadInt(); n > 0; n--) zdo.m_longs[pkg.ReadInt()] = pkg.ReadLong();
        for (int n = pkg.ReadInt(); n > 0; n--) zdo.m_strings[pkg.ReadInt()] = pkg.ReadString();
        for (int n = pkg.ReadInt(); n > 0; n--) zdo.m_byteArrays[pkg.ReadInt()] = pkg.ReadByteArray();
        return zdo;
    }
}

/// <summary>Holds every ZDO of the loaded world; this process is the server, so it owns them.</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    /// <summary>Sectors per side of the world grid kept in m_objectsBySector.</summary>
    public const int SectorWidth = 64;

    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public Dictionary<ZDOID, long> m_deadZDOs = new Dictionary<ZDOID, long>();
    public List<ZDO>[] m_objectsBySector = new List<ZDO>[SectorWidth * SectorWidth];
    private readonly Dictionary<ZoneSystem.SectorIndex, List<ZDO>> m_portalObjects = new Dictionary<ZoneSystem.SectorIndex, List<ZDO>>();
    private uint m_nextUid = 1;
    private List<ZDO> m_saveData;
    private uint m_saveNextUid;

    public ZDOMan(long sessionID) { s_sessionID = sessionID; instance = this; }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var id = new ZDOID(s_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(id)) id = new ZDOID(s_sessionID, m_nextUid++);
        var zdo = new ZDO(id, position);
        zdo.SetOwner(s_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[id] = zdo;
        UpdateSector(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id != ZDOID.None && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    internal void UpdateSector(ZDO zdo)
    {
        if (!m_objectsByID.ContainsKey(zdo.m_uid)) return;
        int index = SectorIndexOf(ZoneSystem.GetZone(zdo.GetPosition()));
        if (index == zdo.m_sector) return;
        if (zdo.m_sector >= 0) m_objectsBySector[zdo.m_sector]?.Remove(zdo);
        zdo.m_sector = index;
        (m_objectsBySector[index] ??= new List<ZDO>()).Add(zdo);
    }

    /// <summary>
    /// Sectors outside the grid are clamped to its edge cells here, so far-away objects pile up in
    /// the border sectors and are returned for them. The game instead keeps objects outside its
    /// grid in a separate collection.
    /// </summary>
    private static int SectorIndexOf(Vector2i sector)
    {
        int half = SectorWidth / 2;
        int x = Math.Clamp(sector.x + half, 0, SectorWidth - 1), y = Math.Clamp(sector.y + half, 0, SectorWidth - 1);
        return y * SectorWidth + x;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objectsByID.Remove(zdo.m_uid)) return;
        if (zdo.m_sector >= 0) m_objectsBySector[zdo.m_sector]?.Remove(zdo);
        zdo.m_valid = false;
        m_deadZDOs[zdo.m_uid] = (long)(ZNet.instance != null ? ZNet.instance.GetTimeSeconds() * 1000.0 : 0.0);
    }

    /// <summary>Peers would be sent this object at once; with no remote peers nothing is sent.</summary>
    public void ForceSendZDO(ZDOID id) { }
    public void SendDestroyed() { }
    /// <summary>
    /// Nothing in this stub ever adds to this dictionary, so it is always empty, whereas the game
    /// keeps track of its portal objects.
    /// </summary>
    public Dictionary<ZoneSystem.SectorIndex, List<ZDO>> GetPortals() => m_portalObjects;

    /// <summary>
    /// Only the square of sectors within m_radius is gathered, with a radius of 1 when distance is
    /// null. m_distantArea and m_includeDistant are ignored and distantSectorObjects is never
    /// filled, unlike the game, which also collects objects from the distant area.
    /// </summary>
    public void FindSectorObjects(Vector2i sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int radius = distance?.m_radius ?? 1;
        var seen = new HashSet<int>();
        for (int y = sector.y - radius; y <= sector.y + radius; y++)
            for (int x = sector.x - radius; x <= sector.x + radius; x++)
            {
                int index = SectorIndexOf(new Vector2i(x, y));
                if (seen.Add(index) && m_objectsBySector[index] != null) sectorObjects.AddRange(m_objectsBySector[index]);
            }
    }

    /// <summary>Takes the copy of every ZDO that the world save writes.</summary>
    public void PrepareSave()
    {
        m_saveData = new List<ZDO>();
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (!zdo.Persistent) continue;
            var pkg = new ZPackage(); zdo.Save(pkg);
            m_saveData.Add(ZDO.Load(new ZPackage(pkg.GetArray())));
        }
        m_saveNextUid = m_nextUid;
    }

    public void SaveAsync(BinaryWriter writer)
    {
        List<ZDO> data = m_saveData ?? new List<ZDO>();
        writer.Write(s_sessionID); writer.Write(m_saveNextUid); writer.Write(data.Count);
        foreach (ZDO zdo in data) { var pkg = new ZPackage(); zdo.Save(pkg); byte[] bytes = pkg.GetArray(); writer.Write(bytes.Length); writer.Write(bytes); }
        m_saveData = null;
    }

    /// <summary>Reads the ZDOs of a world file; objects are then created for them by ZNetScene.</summary>
    public void Load(BinaryReader reader)
    {
        reader.ReadInt64();
        m_nextUid = Math.Max(m_nextUid, reader.ReadUInt32());
        for (int n = reader.ReadInt32(); n > 0; n--)
        {
            ZDO zdo = ZDO.Load(new ZPackage(reader.ReadBytes(reader.ReadInt32())));
            if (zdo.HasOwner()) zdo.SetOwner(s_sessionID);
            m_objectsByID[zdo.m_uid] = zdo;
            UpdateSector(zdo);
        }
    }
}
