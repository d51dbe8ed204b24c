// Stand-in for Valheim's networking: ZDOs and their manager, ZNet with peers, routed RPCs on this machine, packages, net views and the scene.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same across runs and machines.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash1 = 5381, hash2 = hash1;
            for (int i = 0; i < text.Length && text[i] != '\0'; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ text[i];
                if (i == text.Length - 1 || text[i + 1] == '\0') break;
                hash2 = ((hash2 << 5) + hash2) ^ text[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }
}

public readonly struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_playerID = "playerID".GetStableHashCode(), s_health = "health".GetStableHashCode(),
        s_creator = "creator".GetStableHashCode(), s_enabled = "enabled".GetStableHashCode(), s_scaleHash = "scale".GetStableHashCode(),
        s_stack = "stack".GetStableHashCode(), s_level = "level".GetStableHashCode();
}

public static class ZDOExtraData
{
    public enum Type { Float, Vec3, Quat, Int, Long, String, ByteArray }

    public static IEnumerable<ZDOID> GetAllZDOIDsWithHash(Type type, int hash)
        => ZDOMan.instance == null ? Enumerable.Empty<ZDOID>() : ZDOMan.instance.All.Where(zdo => zdo.Has(type, hash)).Select(zdo => zdo.m_uid).ToArray();
}

/// <summary>A networked object's data: typed values by key hash, owner, prefab, position and persistence.</summary>
public sealed class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }
    public ZDOID m_uid;
    public bool Persistent { get; set; }
    public bool Distant { get; set; }
    public ObjectType Type { get; set; }
    internal bool Destroyed;
    private long owner;
    private int prefab;
    private Vector3 position;
    private Quaternion rotation = Quaternion.identity;
    private readonly Dictionary<int, float> floats = new();
    private readonly Dictionary<int, Vector3> vecs = new();
    private readonly Dictionary<int, int> ints = new();
    private readonly Dictionary<int, long> longs = new();
    private readonly Dictionary<int, string> strings = new();

    internal ZDO(ZDOID id, Vector3 position) { m_uid = id; this.position = position; }

    internal bool Has(ZDOExtraData.Type type, int hash) => type switch
    {
        ZDOExtraData.Type.Float => floats.ContainsKey(hash), ZDOExtraData.Type.Vec3 => vecs.ContainsKey(hash), ZDOExtraData.Type.Int => ints.ContainsKey(hash),
        ZDOExtraData.Type.Long => longs.ContainsKey(hash), ZDOExtraData.Type.String => strings.ContainsKey(hash), _ => false
    };

    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    public bool IsOwner() => owner == ZDOMan.GetSessionID();
    public int GetPrefab() => prefab;
    public void SetPrefab(int hash) => prefab = hash;
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 value) => position = value;
    public Quaternion GetRotation() => rotation;
    public void SetRotation(Quaternion value) => rotation = value;

    /// <summary>
    /// These setters and SetOwner only store the value; unlike Valheim, no data or owner revision
    /// is raised, so nothing marks the change for sending to peers.
    /// </summary>
    public void Set(string key, string value) => strings[key.GetStableHashCode()] = value;
    public void Set(string key, int value) => ints[key.GetStableHashCode()] = value;
    public void Set(string key, long value) => longs[key.GetStableHashCode()] = value;
    public void Set(string key, float value) => floats[key.GetStableHashCode()] = value;
    public void Set(string key, bool value) => ints[key.GetStableHashCode()] = value ? 1 : 0;
    public void Set(string key, Vector3 value) => vecs[key.GetStableHashCode()] = value;
    public void Set(int hash, long value) => longs[hash] = value;
    public void Set(int hash, float value) => floats[hash] = value;
    public void Set(int hash, int value) => ints[hash] = value;
    public void Set(int hash, bool value) => ints[hash] = value ? 1 : 0;
    public void Set(int hash, Vector3 value) => vecs[hash] = value;
    public void Set(int hash, string value) => strings[hash] = value;

    public string GetString(string key, string defaultValue = "") => GetString(key.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => strings.TryGetValue(hash, out string value) ? value : defaultValue;
    public int GetInt(string key, int defaultValue = 0) => GetInt(key.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => ints.TryGetValue(hash, out int value) ? value : defaultValue;
    public long GetLong(string key, long defaultValue = 0) => GetLong(key.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0) => longs.TryGetValue(hash, out long value) ? value : defaultValue;
    public float GetFloat(string key, float defaultValue = 0f) => GetFloat(key.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => floats.TryGetValue(hash, out float value) ? value : defaultValue;
    public bool GetBool(string key, bool defaultValue = false) => GetBool(key.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => ints.TryGetValue(hash, out int value) ? value != 0 : defaultValue;
    public Vector3 GetVec3(string key, Vector3 defaultValue) => GetVec3(key.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => vecs.TryGetValue(hash, out Vector3 value) ? value : defaultValue;
}

public sealed class SimulationDistance
{
    public SimulationDistance(int nearArea, int distantArea, bool includeDistant) { NearArea = nearArea; DistantArea = distantArea; IncludeDistant = includeDistant; }
    public int NearArea { get; }
    public int DistantArea { get; }
    public bool IncludeDistant { get; }
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    private static long sessionID;
    private readonly Dictionary<ZDOID, ZDO> objects = new();
    private uint nextId;

    public ZDOMan(long session) { sessionID = session; instance = this; }
    public static long GetSessionID() => sessionID;
    public IEnumerable<ZDO> All => objects.Values.ToArray();

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(sessionID, ++nextId), position);
        zdo.SetOwner(sessionID);
        zdo.SetPrefab(prefabHash);
        objects.Add(zdo.m_uid, zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        // The removal stays on this machine; Valheim also queues the destroyed id to send to other
        // peers.
        if (zdo == null || !zdo.IsOwner()) return;
        objects.Remove(zdo.m_uid);
        zdo.Destroyed = true;
    }

    /// <summary>Objects in the zones around the given zone, within the area's reach.</summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        int reach = area.NearArea + (area.IncludeDistant ? area.DistantArea : 0);
        foreach (ZDO zdo in objects.Values)
        {
            Vector2s zone = ZoneSystem.GetZone(zdo.GetPosition());
            if (Math.Abs(zone.x - sector.x) > reach || Math.Abs(zone.y - sector.y) > reach) continue;
            if (zdo.Distant && distantSectorObjects != null) distantSectorObjects.Add(zdo);
            else sectorObjects.Add(zdo);
        }
    }
}

public sealed class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
    public string m_playerName;
    public bool m_ready = true;
    public bool IsReady() => m_ready;
}

public sealed class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true, m_dedicated;
    public long m_worldUID;
    public string m_worldName = "";
    public readonly List<ZNetPeer> m_peers = new();
    private static readonly DateTime Epoch = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_dedicated;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(peer => peer.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault();
    public long GetWorldUID() => m_worldUID;
    public string GetWorldName() => m_worldName;
    /// <summary>Server time, advancing with the game clock.</summary>
    public DateTime GetTime() => Epoch.AddSeconds(Time.time);
}

public sealed class ZPackage
{
    private readonly MemoryStream stream;
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage() : this(Array.Empty<byte>()) { }
    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }
    public ZPackage(byte[] data)
    {
        stream = new MemoryStream();
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public void Write(string value) => writer.Write(value);
    public void Write(int value) => writer.Write(value);
    public void Write(long value) => writer.Write(value);
    public void Write(float value) => writer.Write(value);
    public void Write(bool value) => writer.Write(value);
    public void Write(Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
    public string ReadString() => reader.ReadString();
    public int ReadInt() => reader.ReadInt32();
    public long ReadLong() => reader.ReadInt64();
    public float ReadSingle() => reader.ReadSingle();
    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public byte[] GetArray() => stream.ToArray();
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public int Size() => (int)stream.Length;
}

/// <summary>Routed RPCs: this machine's handlers get each call at once, with a fresh read position; calls to other peers go to their outbox.</summary>
public sealed class ZRoutedRpc
{
    public const long Everybody = 0;
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, ZPackage>> handlers = new();
    /// <summary>Calls addressed to other peers: target, method, package.</summary>
    public readonly List<(long Target, string Method, ZPackage Package)> Outbox = new();

    public ZRoutedRpc() => instance = this;

    public void Register<T>(string name, Action<long, T> handler) where T : class
        => handlers[name] = (sender, package) => handler(sender, package as T);

    public void InvokeRoutedRPC(string method, params object[] parameters)
        => InvokeRoutedRPC(ZNet.instance != null && ZNet.instance.IsServer() ? ZDOMan.GetSessionID() : ZNet.instance?.GetServerPeer()?.m_uid ?? 0, method, parameters);

    public void InvokeRoutedRPC(long target, string method, params object[] parameters)
    {
        // Only a ZPackage in the first position is carried; any other parameters are dropped and a
        // handler whose T is not ZPackage gets null, whereas Valheim serializes every parameter
        // and Register<T> deserializes them into T.
        var package = parameters.Length > 0 ? parameters[0] as ZPackage : null;
        if (target == ZDOMan.GetSessionID() || target == Everybody)
        {
            if (handlers.TryGetValue(method, out var handler)) handler(ZDOMan.GetSessionID(), package == null ? null : new ZPackage(package.GetArray()));
        }
        if (target != ZDOMan.GetSessionID()) Outbox.Add((target, method, package));
    }
}

public sealed class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    /// <summary>The ZDO the scene is loading into the next view that wakes.</summary>
    internal static ZDO m_initZDO;
    public bool m_persistent, m_distant, m_syncInitialScale;
    public ZDO.ObjectType m_type;
    private ZDO m_zdo;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        // The view is left in place with no ZDO, whereas Valheim's ZNetView destroys itself here,
        // and also when there is no ZDOMan.
        if (m_forceDisableInit) return;
        if (m_initZDO != null) { m_zdo = m_initZDO; m_initZDO = null; }
        else if (ZDOMan.instance != null)
        {
            int hash = GetPrefabName(gameObject.name).GetStableHashCode();
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, hash);
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.Distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
            if (m_syncInitialScale) m_zdo.Set(ZDOVars.s_scaleHash, transform.localScale);
        }
        if (m_zdo == null) return;
        Vector3 scale = m_zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
        if (scale != Vector3.zero) transform.localScale = scale;
        ZNetScene.instance?.Register(m_zdo, this);
    }

    private void LateUpdate()
    {
        // This method moves the object to follow its ZDO; in Valheim a ZNetView does not do this,
        // and the syncing is left to a separate ZSyncTransform component.
        if (m_zdo == null || m_zdo.Destroyed) return;
        if (m_zdo.IsOwner()) { m_zdo.SetPosition(transform.position); m_zdo.SetRotation(transform.rotation); }
        else transform.position = m_zdo.GetPosition();
    }

    private void OnDestroy() => ZNetScene.instance?.Unregister(m_zdo, this);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    public ZDO GetZDO() => m_zdo != null && m_zdo.Destroyed ? null : m_zdo;
    public bool IsOwner() => GetZDO()?.IsOwner() == true;
    public void SetLocalScale(Vector3 scale)
    {
        transform.localScale = scale;
        GetZDO()?.Set(ZDOVars.s_scaleHash, scale);
    }
}

/// <summary>Holds the prefabs and keeps a GameObject for each ZDO near the local player.</summary>
public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public float m_activeRange = 192f;
    public readonly List<GameObject> m_prefabs = new();
    private readonly Dictionary<int, GameObject> named = new();
    private readonly Dictionary<ZDO, ZNetView> instances = new();

    private void Awake() => instance = this;

    public void AddPrefab(GameObject prefab)
    {
        m_prefabs.Add(prefab);
        named[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => named.TryGetValue(hash, out GameObject prefab) && prefab != null ? prefab : null;

    internal void Register(ZDO zdo, ZNetView view) => instances[zdo] = view;
    internal void Unregister(ZDO zdo, ZNetView view)
    {
        if (zdo != null && instances.TryGetValue(zdo, out ZNetView known) && ReferenceEquals(known, view)) instances.Remove(zdo);
    }

    public GameObject FindInstance(ZDO zdo) => zdo != null && instances.TryGetValue(zdo, out ZNetView view) && view != null ? view.gameObject : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view == null ? null : view.GetZDO();
        if (zdo != null && zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        UnityEngine.Object.Destroy(go);
    }

    private void Update()
    {
        if (ZDOMan.instance == null) return;
        Vector3 center = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        foreach (ZDO zdo in ZDOMan.instance.All)
        {
            if (instances.ContainsKey(zdo) || Range(center, zdo.GetPosition()) > m_activeRange) continue;
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (prefab == null || prefab.GetComponent<ZNetView>() == null) continue;
            ZNetView.m_initZDO = zdo;
            UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            ZNetView.m_initZDO = null;
        }
        foreach (var pair in instances.ToArray())
        {
            if (pair.Value == null) { instances.Remove(pair.Key); continue; }
            if (pair.Key.Destroyed || Range(center, pair.Key.GetPosition()) > m_activeRange + 16f)
            {
                instances.Remove(pair.Key);
                UnityEngine.Object.Destroy(pair.Value.gameObject);
            }
        }
    }

    private static float Range(Vector3 a, Vector3 b) => Mathf.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));
}
