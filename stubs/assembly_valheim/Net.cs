// Stand-in for Valheim's network layer (assembly_valheim): ZDO store, ZDOMan, ZNet, ZNetView, ZNetScene,
// ZPackage, ZRoutedRpc and their small helpers. One machine is server and client: RPCs are delivered in-process.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Keeps every networked object in memory on one machine. ZDOMan hands out ZDOs. ZNetView.Awake
/// adopts the ZDO that ZNetScene.CreateObject leaves in s_nextZDO, or creates a new one.
/// ZNetScene.Update spawns views for ZDOs that lack one and drops views whose ZDO was destroyed.
/// RPC handlers run at once, with their arguments converted by reflection to the parameter types
/// the handler declares.
/// </summary>
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        if (str == null) return 0;
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID o && Equals(o);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOExtraData
{
    public enum ConnectionType : byte { None = 0, Portal = 1, SyncTransform = 2, Spawned = 3, Target = 16 }
}

public partial class ZDO
{
    public enum ObjectType : sbyte { Default, Prioritized, Solid, Terrain }
    public ZDOID m_uid;
    public bool Persistent = true;
    public bool Distant;
    public ObjectType Type;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;
    internal bool m_valid = true;

    public bool IsValid() => m_valid;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    public Vector2s GetSector() => ZoneSystem.GetZone(m_position);
    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public bool HasOwner() => m_owner != 0;
    public void SetOwner(long uid) => m_owner = uid;
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID id) => m_connections[type] = id;
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => m_connections.TryGetValue(type, out var id) ? id : ZDOID.None;

    private T Get<T>(int hash, T def) => m_values.TryGetValue(hash, out var v) && v is T t ? t : def;
    private void Put(int hash, object value) => m_values[hash] = value;
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(int hash, int value, bool okForNotOwner = false) => Put(hash, value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(int hash, bool value) => Put(hash, value ? 1 : 0);
    public void Set(int hash, string value) => Put(hash, value);
    public void Set(int hash, Vector3 value) => Put(hash, value);
    public void Set(int hash, Quaternion value) => Put(hash, value);
    public void Set(int hash, byte[] value) => Put(hash, value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value, bool okForNotOwner = false) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID id) => Set(GetHashZDOID(name), id);
    public void Set(KeyValuePair<int, int> hashes, ZDOID id) { Put(hashes.Key, id.UserID); Put(hashes.Value, (long)id.ID); }
    public static KeyValuePair<int, int> GetHashZDOID(string name) => new KeyValuePair<int, int>((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => m_values.TryGetValue(hash, out var v) && v is int i ? i != 0 : defaultValue;
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Get(hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => GetZDOID(GetHashZDOID(name));
    public ZDOID GetZDOID(KeyValuePair<int, int> hashes) => new ZDOID(GetLong(hashes.Key), (uint)GetLong(hashes.Value));
    public bool RemoveInt(int hash) => m_values.Remove(hash);
    public bool RemoveLong(int hash) => m_values.Remove(hash);
    public bool RemoveFloat(int hash) => m_values.Remove(hash);
    public override string ToString() => "ZDO " + m_uid + " prefab " + m_prefab;
}

public partial class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public ZDOMan(long sessionID) { s_sessionID = sessionID; instance = this; }
    public static long GetSessionID() => s_sessionID;
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(s_sessionID, m_nextUid++) };
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out var z) ? z : null;
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null) return;
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_uid);
    }
    /// <summary>
    /// Does nothing in this stub, whereas the game's ZDOMan marks the ZDO to be sent to peers
    /// again.
    /// </summary>
    public void ForceSendZDO(ZDOID id) { }
    public List<ZDO> GetAllZDOs() => m_objectsByID.Values.ToList();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int area = distance.TotalSimulationDistance;
        foreach (var zdo in m_objectsByID.Values)
        {
            var s = zdo.GetSector();
            if (Math.Abs(s.x - sector.x) <= area && Math.Abs(s.y - sector.y) <= area)
                (zdo.Distant && distantSectorObjects != null ? distantSectorObjects : sectorObjects).Add(zdo);
        }
    }
    /// <summary>
    /// Returns every matching ZDO in one call and always returns true; any index above zero adds
    /// nothing. The game's version walks the sectors a few at a time over many calls and returns
    /// false until it is done.
    /// </summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        if (index > 0) return true;
        zdos.AddRange(m_objectsByID.Values.Where(z => z.GetPrefab() == hash));
        index = 1;
        return true;
    }
}

public struct Vector2s : IEquatable<Vector2s>
{
    public short x, y;
    public static readonly Vector2s zero = default;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public bool Equals(Vector2s o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2s v && Equals(v);
    public override int GetHashCode() => x * 73856093 ^ y;
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public static implicit operator Vector2i(Vector2s v) => new Vector2i(v.x, v.y);
    public static implicit operator Vector2s(Vector2i v) => new Vector2s(v.x, v.y);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public struct SimulationDistance
{
    public static SimulationDistance OriginalDistance = new SimulationDistance(2, 0, true);
    public int NearSimulationDistance;
    public int DistantSimulationDistance;
    public bool IsClassic;
    public int TotalSimulationDistance => NearSimulationDistance + DistantSimulationDistance;
    public SimulationDistance(int near, int distant, bool isClassic) { NearSimulationDistance = near; DistantSimulationDistance = distant; IsClassic = isClassic; }
}

public partial class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID;
    public Vector3 m_refPos;
    public ISocket m_socket;
    public ZRpc m_rpc;
}

public class SyncedList
{
    private readonly List<string> m_list = new List<string>();
    public List<string> GetList() => m_list;
    public bool Contains(string s) => m_list.Contains(s);
    public void Add(string s) { if (!m_list.Contains(s)) m_list.Add(s); }
    public void Remove(string s) => m_list.Remove(s);
}

public interface ISocket { string GetHostName(); bool IsConnected(); }
public class ZRpc { }

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static bool m_loadError;
    public static World World { get; set; }
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly SyncedList m_adminList = new SyncedList();
    public double m_netTime = 2040.0;
    private static long m_uid = 1234567L;
    public static long WorldUID = 7;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        if (ZDOMan.instance == null) new ZDOMan(m_uid);
        new ZRoutedRpc(IsServer());
        if (World == null) World = new World("StandInWorld", "standin");
    }
    private void Update() => m_netTime += Time.deltaTime;
    /// <summary>
    /// Fixed at true here, so this machine always acts as server; the game's ZNet reports whether
    /// it is actually hosting.
    /// </summary>
    public bool IsServer() => true;
    /// <summary>
    /// Always false in this stub; the game's ZNet reports whether it runs as a dedicated server.
    /// </summary>
    public bool IsDedicated() => false;
    public bool IsConnected(long uid) => uid == m_uid || GetPeer(uid) != null;
    public static long GetUID() => m_uid;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => null;
    public long GetWorldUID() => WorldUID;
    public string GetWorldName() => World?.m_name ?? "";
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public double GetTimeSeconds() => m_netTime;
    public void SetNetTime(double t) => m_netTime = t;
    public Vector3 GetReferencePosition() => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
    // The players' own data (this machine is the server and its one client).
    public List<ZDO> GetAllCharacterZDOS() => Player.GetAllPlayers().Select(p => p.GetComponent<ZNetView>()).Where(v => v != null && v.GetZDO() != null).Select(v => v.GetZDO()).ToList();
    public List<string> GetAdminList() => m_adminList.GetList();
    /// <summary>
    /// Ignores hostName and always grants admin, unlike the game's ZNet, which checks the admin
    /// list.
    /// </summary>
    public bool IsAdmin(string hostName) => true;
    private bool ListContainsId(SyncedList list, string id) => list.Contains(id);
    /// <summary>
    /// Always true here; the game checks whether the local player is the host or on the admin list.
    /// </summary>
    public bool LocalPlayerIsAdminOrHost() => true;
    public SimulationDistance GetSyncedSimulationDistance() => SimulationDistance.OriginalDistance;
    /// <summary>
    /// Empty in this stub, so nothing is written to disk; the game's ZNet saves the world and
    /// profiles.
    /// </summary>
    public void Save(bool sync, bool saveOtherPlayerProfiles = false, bool waitForNextFrame = false) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ServerLoadWorld() { }
    internal void LoadWorld() => ServerLoadWorld();
}

public partial class World
{
    public string m_name, m_fileName, m_seedName = "standin";
    public bool m_menu;
    public int m_seed = 1;
    public long m_uid = 7;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;
    public World(string name, string seed) { m_name = name; m_fileName = name; m_seedName = seed; m_seed = seed.GetStableHashCode(); }
    public string GetMetaPath() => Path.Combine(Utils.GetSaveDataPath(m_fileSource), "worlds", m_fileName + ".fwl");
    public string GetDBPath() => Path.Combine(Utils.GetSaveDataPath(m_fileSource), "worlds", m_fileName + ".db");
}

public partial class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_forceDisableInit;
    public bool m_persistent = true;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;
    internal ZDO m_zdo;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    private static bool s_ghostInit;
    internal static ZDO s_nextZDO;

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = s_nextZDO;
        s_nextZDO = null;
        if (m_zdo == null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Distant = m_distant;
            m_zdo.Type = m_type;
            m_zdo.SetRotation(transform.rotation);
            if (m_syncInitialScale) m_zdo.Set(ZDOVars.s_scaleHash, transform.localScale);
        }
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }
    private void OnDestroy() { if (ZNetScene.instance != null && m_zdo != null) ZNetScene.instance.RemoveInstance(m_zdo); }
    private void LateUpdate() { if (m_zdo != null && m_zdo.IsValid() && m_zdo.IsOwner() && !(m_still ??= GetComponent<Piece>() && !GetComponent<Rigidbody>())) { m_zdo.SetPosition(transform.position); m_zdo.SetRotation(transform.rotation); } }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public bool HasOwner() => m_zdo != null && m_zdo.HasOwner();
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void ResetZDO() => m_zdo = null;
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);
    public void SetLocalScale(Vector3 scale) { transform.localScale = scale; m_zdo?.Set(ZDOVars.s_scaleHash, scale); }
    public static void StartGhostInit() => s_ghostInit = true;
    public static void FinishGhostInit() => s_ghostInit = false;
    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = f;
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());
    /// <summary>
    /// targetID is ignored and the handler registered on this view runs at once, in the same call.
    /// The game routes the call to the chosen peers over the network.
    /// </summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters) => Deliver(method, parameters);
    public void InvokeRPC(string method, params object[] parameters) => Deliver(method, parameters);
    private void Deliver(string method, object[] parameters)
    {
        if (!m_functions.TryGetValue(method.GetStableHashCode(), out var f)) return;
        var args = new object[parameters.Length + 1];
        args[0] = ZDOMan.GetSessionID();
        Array.Copy(parameters, 0, args, 1, parameters.Length);
        ZRoutedRpc.Invoke(f, args);
    }
}

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (var p in m_prefabs) if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
        foreach (var p in m_nonNetViewPrefabs) if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() { if (instance == this) instance = null; }
    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var p) ? p : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public int GetPrefabHash(GameObject go) => go.name.GetStableHashCode();
    public bool HasPrefab(int hash) => m_namedPrefabs.ContainsKey(hash);
    public List<string> GetPrefabNames() => m_namedPrefabs.Values.Select(p => p.name).ToList();
    public void AddPrefab(GameObject prefab) { if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab); m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab; }
    public GameObject FindInstance(ZDOID id) { var z = ZDOMan.instance?.GetZDO(id); return z == null ? null : FindInstance(z)?.gameObject; }
    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var v) && v != null ? v : null;
    /// <summary>
    /// Always true in this stub; the game's ZNetScene checks that the zones around the point are
    /// loaded.
    /// </summary>
    public bool IsAreaReady(Vector3 point) => true;
    public static bool InActiveArea(Vector3 point, Vector2s refCenterZone) => InActiveArea(ZoneSystem.GetZone(point), refCenterZone, SimulationDistance.OriginalDistance.TotalSimulationDistance);
    public static bool InActiveArea(Vector2s zone, Vector2s refCenterZone, int area) => Math.Abs(zone.x - refCenterZone.x) <= area && Math.Abs(zone.y - refCenterZone.y) <= area;
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        var view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null) { var z = view.GetZDO(); m_instances.Remove(z); ZDOMan.instance.DestroyZDO(z); view.ResetZDO(); }
        UnityEngine.Object.Destroy(go);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        var prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.s_nextZDO = zdo;
        var go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        if (!go.activeSelf) go.SetActive(true);
        ZNetView.s_nextZDO = null;
        return go;
    }
    public Dictionary<ZDO, ZNetView> Instances => m_instances;
    // As the game's Update → CreateObjects/RemoveObjects (no sectors here): every ZDO of a known net prefab without an
    // instance gets one; an object whose ZDO was destroyed goes.
    private void Update()
    {
        if (ZDOMan.instance == null) return;
        // As ZDOMan.ReleaseNearbyZDOS: a persistent object with no owner in this peer's active area is taken by it.
        Vector2s here = ZoneSystem.GetZone(Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero);
        foreach (var zdo in ZDOMan.instance.GetAllZDOs())
        {
            if (zdo.Persistent && zdo.GetOwner() == 0L && InActiveArea(zdo.GetPosition(), here)) zdo.SetOwner(ZDOMan.GetSessionID());
            if (!m_instances.ContainsKey(zdo) && GetPrefab(zdo.GetPrefab())?.GetComponent<ZNetView>() != null) CreateObject(zdo);
        }
        foreach (var kv in m_instances.Where(kv => !kv.Key.IsValid()).ToList()) { m_instances.Remove(kv.Key); if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value.gameObject); }
    }
}

public partial class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    public long m_id;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    public ZRoutedRpc(bool server) { instance = this; m_id = ZDOMan.GetSessionID(); }
    public long GetServerPeerID() => m_id;
    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B, K>(string name, Action<long, T, U, V, B, K> f) => m_functions[name.GetStableHashCode()] = f;
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());
    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);
    /// <summary>
    /// targetPeerID is ignored and every call runs on this machine before returning. With a target
    /// ZDO, the call goes to that object's view, if one exists; otherwise it goes to the handler
    /// registered here.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        if (!targetZDO.IsNone())
        {
            var view = ZNetScene.instance?.FindInstance(ZDOMan.instance.GetZDO(targetZDO));
            view?.InvokeRPC(methodName, parameters);
            return;
        }
        if (!m_functions.TryGetValue(methodName.GetStableHashCode(), out var f)) return;
        var args = new object[parameters.Length + 1];
        args[0] = m_id;
        Array.Copy(parameters, 0, args, 1, parameters.Length);
        Invoke(f, args);
    }
    internal static void Invoke(Delegate f, object[] args)
    {
        var want = f.GetType().GetMethod("Invoke").GetParameters();
        for (int i = 0; i < args.Length && i < want.Length; i++)
        {
            var t = want[i].ParameterType;
            // A ZPackage argument is handed over as a fresh copy built from its bytes, so the
            // handler reads from the start and cannot disturb the caller's position. Other
            // arguments, such as an int passed where a handler takes a long, are converted to the
            // declared type.
            if (args[i] is ZPackage pkg) args[i] = new ZPackage(pkg.GetArray());
            else if (args[i] != null && !t.IsInstanceOfType(args[i]) && args[i] is IConvertible) args[i] = Convert.ChangeType(args[i], t);
        }
        f.DynamicInvoke(args);
    }
}

public partial class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;
    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { Load(data); }
    public ZPackage(string base64) : this() { if (!string.IsNullOrEmpty(base64)) Load(Convert.FromBase64String(base64)); }
    public void Load(byte[] data) { Clear(); m_stream.Write(data, 0, data.Length); m_stream.Position = 0; }
    public void Clear() { m_writer.Flush(); m_stream.SetLength(0); m_stream.Position = 0; }
    public void Write(ZPackage pkg) { var d = pkg.GetArray(); m_writer.Write(d.Length); m_writer.Write(d); }
    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(byte data) => m_writer.Write(data);
    public void Write(sbyte data) => m_writer.Write(data);
    public void Write(char data) => m_writer.Write(data);
    public void Write(ushort data) => m_writer.Write(data);
    public void Write(short data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ulong data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Vector2i v) { m_writer.Write(v.x); m_writer.Write(v.y); }
    public void Write(Vector2s v) { m_writer.Write(v.x); m_writer.Write(v.y); }
    public void Write(Quaternion v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); m_writer.Write(v.w); }
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public byte ReadByte() => m_reader.ReadByte();
    public sbyte ReadSByte() => m_reader.ReadSByte();
    public char ReadChar() => m_reader.ReadChar();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public short ReadShort() => m_reader.ReadInt16();
    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public Vector2i ReadVector2i() => new Vector2i(m_reader.ReadInt32(), m_reader.ReadInt32());
    public Vector2s ReadVector2s() => new Vector2s(m_reader.ReadInt16(), m_reader.ReadInt16());
    public Quaternion ReadQuaternion() => new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public void SetPos(int pos) => m_stream.Position = pos;
    public int GetPos() => (int)m_stream.Position;
    public int Size() { m_writer.Flush(); return (int)m_stream.Length; }
    public void SetReader(ZPackage pkg) => Load(pkg.GetArray());
}

public static partial class ZDOVars
{
    public static readonly int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_haveSaddleHash = "HaveSaddle".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_lastTime = "lastTime".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_location = "location".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_patrol = "patrol".GetStableHashCode();
    public static readonly int s_patrolPoint = "patrolPoint".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_preSnow = "preSnow".GetStableHashCode();
    public static readonly int s_product = "product".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
    public static readonly int s_seed = "seed".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_user = "user".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_tamedName = "TamedName".GetStableHashCode();
    public static readonly int s_spawnPoint = "spawnpoint".GetStableHashCode();
    public static readonly int s_aiTarget = "AIAlerted".GetStableHashCode();
}

public partial class ZSyncAnimation : MonoBehaviour
{
    private readonly Dictionary<int, object> m_params = new Dictionary<int, object>();
    public static int GetHash(string name) => name.GetStableHashCode();
    public void SetTrigger(string name) => m_params[GetHash(name)] = true;
    public void SetTrigger(int hash) => m_params[hash] = true;
    public void SetBool(string name, bool value) => m_params[GetHash(name)] = value;
    public void SetBool(int hash, bool value) => m_params[hash] = value;
    public void SetFloat(string name, float value) => m_params[GetHash(name)] = value;
    public void SetFloat(int hash, float value) => m_params[hash] = value;
    public void SetInt(string name, int value) => m_params[GetHash(name)] = value;
    /// <summary>
    /// Empty in this stub; the game's ZSyncAnimation sets the animator speed.
    /// </summary>
    public void SetSpeed(float speed) { }
}

public partial class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_syncScale;
    public bool m_syncBodyVelocity;
    public bool m_characterParentSync;
}

public partial class ZSFX : MonoBehaviour
{
    private float m_volumeModifier = 1f, m_pitchModifier = 1f;
    public float GetVolumeModifier() => m_volumeModifier;
    public void SetVolumeModifier(float v) => m_volumeModifier = v;
    public float GetPitchModifier() => m_pitchModifier;
    public void SetPitchModifier(float p) => m_pitchModifier = p;
}

public partial class ZInput
{
    public static ZInput instance;
    public static HashSet<string> PressedButtons = new HashSet<string>();
    public static HashSet<KeyCode> PressedKeys = new HashSet<KeyCode>();
    public static bool GetButtonDown(string name) => PressedButtons.Contains(name);
    public static bool GetButton(string name) => PressedButtons.Contains(name);
    /// <summary>
    /// Always false, as are the mouse and stick readers below, while the game's ZInput reports real
    /// input state. Only PressedButtons and PressedKeys, which tests fill in, make the other checks
    /// true.
    /// </summary>
    public static bool GetButtonUp(string name) => false;
    public static bool GetKey(KeyCode key, bool logWarning = true) => PressedKeys.Contains(key);
    /// <summary>
    /// Returns true for as long as the key stays in PressedKeys, not only on the frame it went down
    /// as in the game.
    /// </summary>
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => PressedKeys.Contains(key);
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => false;
    public static bool GetMouseButton(int button) => false;
    public static bool GetMouseButtonDown(int button) => false;
    public static float GetJoyLeftStickX(bool smooth = false) => 0f;
    public static float GetJoyLeftStickY(bool smooth = true) => 0f;
    public static float GetJoyRightStickX(bool smooth = false) => 0f;
    public static float GetJoyRightStickY(bool smooth = true) => 0f;
    public static bool IsGamepadActive() => false;
    public static bool IsExclusiveGamepadActive() => false;
    public static void ResetButtonStatus(string name) => PressedButtons.Remove(name);
}
