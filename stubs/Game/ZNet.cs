// Stands in for the game's networking in one process that is both the server and the local client:
// ZNet (session, world, net time, world save: Save -> ZDOMan.PrepareSave -> SaveWorldThread ->
// SaveSystem.EndSave), World, ZNetPeer/ZRpc (no remote peers), ZRoutedRpc and ZNetView (RPCs
// registered by name hash; every call is serialized into a ZPackage and delivered to the local
// handlers at once), and ZNetScene (prefabs by name/hash, instances by ZDO, create/destroy).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>A saved world: its name, id and the folder its files live in.</summary>
public class World
{
    /// <summary>The folder worlds are saved under; the host sets it.</summary>
    public static string SaveRoot = Path.Combine("run", "worlds_local");

    public string m_name = "";
    public string m_seedName = "";
    public long m_uid;

    public World(string name, long uid) { m_name = name; m_seedName = name; m_uid = uid; }

    public string GetDBPath() => Path.Combine(SaveRoot, m_name + ".db");
    public string GetMetaPath() => Path.Combine(SaveRoot, m_name + ".fwl");

    /// <summary>The world of this name from its meta file, or a new one.</summary>
    public static World GetCreateWorld(string name)
    {
        string meta = Path.Combine(SaveRoot, name + ".fwl");
        if (File.Exists(meta))
        {
            var pkg = new ZPackage(File.ReadAllBytes(meta));
            pkg.ReadInt();
            string stored = pkg.ReadString();
            return new World(stored, pkg.ReadLong());
        }
        var world = new World(name, new System.Random().NextInt64(1, long.MaxValue));
        Directory.CreateDirectory(SaveRoot);
        var head = new ZPackage(); head.Write(1); head.Write(world.m_name); head.Write(world.m_uid);
        File.WriteAllBytes(meta, head.GetArray());
        return world;
    }
}

public class ZRpc
{
    /// <summary>
    /// Always false in this stub, unlike the game's ZRpc, which reports whether its connection is
    /// up, so ZNetPeer.IsReady is false for every peer here.
    /// </summary>
    public bool IsConnected() => false;
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public long m_playerID;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;
    public bool IsReady() => m_rpc != null && m_rpc.IsConnected();
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static World m_world;

    /// <summary>World time in seconds; a new world starts in the morning.</summary>
    [NonSerialized] public double m_netTime = 540.0;
    [NonSerialized] public bool m_saving;
    [NonSerialized] public Vector3 m_referencePosition;
    [NonSerialized] public List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public void Awake()
    {
        instance = this;
        if (ZDOMan.instance == null) new ZDOMan(new System.Random().NextInt64(1, long.MaxValue));
        if (ZRoutedRpc.instance == null) new ZRoutedRpc(true);
    }

    public void Update() => m_netTime += Time.deltaTime;

    public void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        m_world = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
    }

    public static long GetUID() => ZDOMan.GetSessionID();
    public long GetWorldUID() => m_world?.m_uid ?? 0L;
    public string GetWorldName() => m_world?.m_name ?? "";
    /// <summary>
    /// Fixed in this stub: the process is always the server and never dedicated, unlike the game,
    /// where both depend on how the session was started.
    /// </summary>
    public bool IsServer() => true;
    public bool IsDedicated() => false;
    public double GetTimeSeconds() => m_netTime;
    public float GetWrappedDayTimeSeconds() => EnvMan.instance != null ? (float)(m_netTime % EnvMan.instance.m_dayLengthSec) : 0f;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    /// <summary>
    /// Always empty in this stub, because no ZRpc here ever reports a connection; the game returns
    /// the peers that are connected.
    /// </summary>
    public List<ZNetPeer> GetConnectedPeers() => m_peers.Where(p => p.IsReady()).ToList();
    public ZRpc GetServerRPC() => null;
    public bool IsSaving() => m_saving;
    public int GetNrOfPlayers() => Math.Max(1, Player.GetAllPlayers().Count);
    public void SetReferencePosition(Vector3 pos) => m_referencePosition = pos;
    public Vector3 GetReferencePosition() => m_referencePosition;

    /// <summary>Saves the world: the ZDOs are copied first, then written (at once, on this thread).</summary>
    public void Save(bool sync, bool saveOtherPlayerProfiles = false, bool waitForNextFrame = false)
    {
        // The sync, saveOtherPlayerProfiles and waitForNextFrame arguments are ignored in this
        // stub, unlike the game's ZNet.Save, which uses them to shape how and when the save runs.
        if (m_saving || !IsServer() || m_world == null) return;
        m_saving = true;
        try
        {
            ZDOMan.instance.PrepareSave();
            ZoneSystem.instance?.PrepareSave();
            SaveWorldThread();
        }
        finally { m_saving = false; }
    }

    public void SaveWorldThread()
    {
        string path = m_world.GetDBPath();
        string temp = path + ".new";
        bool writeOK = false;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (var writer = new BinaryWriter(File.Create(temp)))
            {
                writer.Write(1);
                writer.Write(m_netTime);
                ZDOMan.instance.SaveAsync(writer);
                ZoneSystem.instance?.SaveASync(writer);
            }
            writeOK = true;
        }
        catch (Exception e) { Debug.LogError("World save failed: " + e.Message); }
        SaveSystem.EndSave(temp, path, writeOK);
    }

    /// <summary>Reads the world file, if there is one, into the ZDOs, global keys and net time.</summary>
    public bool LoadWorld()
    {
        string path = m_world.GetDBPath();
        if (!File.Exists(path)) return false;
        using var reader = new BinaryReader(File.OpenRead(path));
        reader.ReadInt32();
        m_netTime = reader.ReadDouble();
        ZDOMan.instance.Load(reader);
        ZoneSystem.instance?.Load(reader);
        return true;
    }
}

/// <summary>Finishes a file save: the written temp file replaces the old one, kept as .old.</summary>
public static class SaveSystem
{
    public static void EndSave(string tempFile, string file, bool writeOK)
    {
        if (!writeOK) { if (File.Exists(tempFile)) File.Delete(tempFile); return; }
        if (File.Exists(file)) File.Copy(file, file + ".old", true);
        File.Move(tempFile, file, true);
    }
}

/// <summary>One registered RPC: the handler delegate (m_action) and how to read its arguments.</summary>
public abstract class RoutedMethodBase
{
    public abstract Delegate Action { get; }
    public abstract Type[] ArgumentTypes { get; }

    public void Invoke(long sender, ZPackage pkg)
    {
        Type[] types = ArgumentTypes;
        var args = new object[types.Length + 1];
        args[0] = sender;
        for (int i = 0; i < types.Length; i++) args[i + 1] = ZPackage.Deserialize(types[i], pkg);
        try { Action?.DynamicInvoke(args); }
        catch (System.Reflection.TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
    }
}

public class RoutedMethod : RoutedMethodBase
{
    public Action<long> m_action;
    public RoutedMethod(Action<long> action) => m_action = action;
    public override Delegate Action => m_action;
    public override Type[] ArgumentTypes => Type.EmptyTypes;
}

public class RoutedMethod<T> : RoutedMethodBase
{
    public Action<long, T> m_action;
    public RoutedMethod(Action<long, T> action) => m_action = action;
    public override Delegate Action => m_action;
    public override Type[] ArgumentTypes => new[] { typeof(T) };
}

public class RoutedMethod<T, U> : RoutedMethodBase
{
    public Action<long, T, U> m_action;
    public RoutedMethod(Action<long, T, U> action) => m_action = action;
    public override Delegate Action => m_action;
    public override Type[] ArgumentTypes => new[] { typeof(T), typeof(U) };
}

public class RoutedMethod<T, U, V> : RoutedMethodBase
{
    public Action<long, T, U, V> m_action;
    public RoutedMethod(Action<long, T, U, V> action) => m_action = action;
    public override Delegate Action => m_action;
    public override Type[] ArgumentTypes => new[] { typeof(T), typeof(U), typeof(V) };
}

public class RoutedMethod<T, U, V, B> : RoutedMethodBase
{
    public Action<long, T, U, V, B> m_action;
    public RoutedMethod(Action<long, T, U, V, B> action) => m_action = action;
    public override Delegate Action => m_action;
    public override Type[] ArgumentTypes => new[] { typeof(T), typeof(U), typeof(V), typeof(B) };
}

public class ZRoutedRpc
{
    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();
    }

    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    public Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();
    private readonly bool m_server;
    private long m_rpcMsgID = 1;

    public ZRoutedRpc(bool server) { m_server = server; instance = this; }

    public long GetServerPeerID() => ZDOMan.GetSessionID();

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T>(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U>(f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U, V>(f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U, V, B>(f);
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    /// <summary>Sends to the server.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
        => InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
        => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    /// <summary>Every peer here is this process, so the call is handled locally at once.</summary>
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var data = new RoutedRPCData
        {
            m_msgID = m_rpcMsgID++,
            m_senderPeerID = ZDOMan.GetSessionID(),
            m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO,
            m_methodHash = methodName.GetStableHashCode()
        };
        ZPackage.Serialize(data.m_parameters, parameters);
        data.m_parameters.SetPos(0);
        if (targetPeerID == Everybody || targetPeerID == ZDOMan.GetSessionID() || m_server) HandleRoutedRPC(data);
    }

    public void HandleRoutedRPC(RoutedRPCData data)
    {
        if (!data.m_targetZDO.IsNone())
        {
            ZDO zdo = ZDOMan.instance?.GetZDO(data.m_targetZDO);
            ZNetView view = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            if (view != null) view.HandleRoutedRPC(data);
            return;
        }
        if (m_functions.TryGetValue(data.m_methodHash, out RoutedMethodBase method)) method.Invoke(data.m_senderPeerID, data.m_parameters);
    }
}

public class ZNetView : MonoBehaviour
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    public const long Everybody = 0L;
    public static ZDO m_initZDO;
    public static bool m_useInitZDO;

    public bool m_persistent = true;
    public bool m_distant;
    public ObjectType m_type;
    public bool m_syncInitialScale;

    [NonSerialized] public ZDO m_zdo;
    [NonSerialized] public Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();

    /// <summary>Binds the object to the ZDO it was created for, or to a new one for a new object.</summary>
    public void Awake()
    {
        if (ZDOMan.instance == null || ZNetScene.instance == null) return;
        if (m_useInitZDO && m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            m_useInitZDO = false;
            transform.position = m_zdo.GetPosition();
            transform.rotation = m_zdo.GetRotation();
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.SetRotation(transform.rotation);
        }
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    public void LateUpdate()
    {
        if (m_zdo != null && m_zdo.IsValid() && m_zdo.IsOwner() && transform.position != m_zdo.GetPosition()) m_zdo.SetPosition(transform.position);
    }

    public void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();
    public void ClaimOwnership() { if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void ResetZDO() => m_zdo = null;
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T>(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U>(f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U, V>(f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U, V, B>(f);
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    /// <summary>Calls the RPC on the object's owner.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid()) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid()) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    public void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData data)
    {
        if (m_functions.TryGetValue(data.m_methodHash, out RoutedMethodBase method)) method.Invoke(data.m_senderPeerID, data.m_parameters);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();

    [NonSerialized] public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    [NonSerialized] public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    [NonSerialized] private readonly HashSet<int> m_missingPrefabs = new HashSet<int>();

    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs.Concat(m_nonNetViewPrefabs)) if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Objects whose ZDO has no instance yet (a loaded world, a ZDO made by code) are created.</summary>
    public void Update() => CreateObjects();

    /// <summary>
    /// Creates an object for every valid ZDO, however far away, unlike the game's ZNetScene, which
    /// creates and destroys objects only for zones near the reference position.
    /// </summary>
    public void CreateObjects()
    {
        if (ZDOMan.instance == null) return;
        foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values.ToList())
            if (zdo.IsValid() && !m_instances.ContainsKey(zdo) && !m_missingPrefabs.Contains(zdo.GetPrefab())) CreateObject(zdo);
    }

    public void AddPrefab(GameObject prefab)
    {
        if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    public int GetPrefabHash(GameObject go) => Utils.GetPrefabName(go).GetStableHashCode();

    public void AddInstance(ZDO zdo, ZNetView nview) => m_instances[zdo] = nview;

    public void RemoveInstance(ZDO zdo, ZNetView nview)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView current) && ReferenceEquals(current, nview)) m_instances.Remove(zdo);
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view ? view : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        ZNetView view = FindInstance(zdo);
        return view ? view.gameObject : null;
    }

    /// <summary>Instantiates the prefab of a ZDO bound to that ZDO.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) { m_missingPrefabs.Add(zdo.GetPrefab()); return null; }
        ZNetView.m_initZDO = zdo;
        ZNetView.m_useInitZDO = true;
        try { return Instantiate<GameObject>(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.m_useInitZDO = false; ZNetView.m_initZDO = null; }
    }

    /// <summary>Removes a networked object: its ZDO is destroyed (by its owner) and the object goes.</summary>
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>Unloads every networked object (their ZDOs stay for the save).</summary>
    public void Shutdown()
    {
        foreach (ZNetView view in m_instances.Values.ToList())
        {
            if (!view) continue;
            view.ResetZDO();
            UnityEngine.Object.Destroy(view.gameObject);
        }
        m_instances.Clear();
        enabled = false;
    }

    /// <summary>
    /// Always true in this stub, unlike the game, which reports whether the zones around the point
    /// are loaded.
    /// </summary>
    public bool IsAreaReady(Vector3 point) => true;
}
