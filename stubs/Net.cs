// A stand-in for Valheim's network and saved objects, not the game's own: one machine, solo/host or client, whose
// messages to other peers are kept where a test or the example can read them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            var hash = 5381;
            // This makes a single multiply-and-xor pass over every character. The game's hash
            // works through odd and even characters apart and mixes the two, so hashes here do not
            // match the ones the game stores.
            foreach (var c in text) hash = hash * 33 ^ c;
            return hash;
        }
    }
}

public sealed class ZNetPeer
{
    public long m_uid;
    public Vector3 m_refPos;
    public bool m_ready = true;
    public bool IsReady() { return m_ready; }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    double m_netTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        // The session IDs are fixed: one for the server and one for a client. The game generates
        // its session ID at random.
        ZDOMan.instance = new ZDOMan(m_isServer ? 1001L : 2002L);
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnDestroy()
    {
        if (instance == this) instance = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
    }

    void Update() { m_netTime += Time.deltaTime; }

    public bool IsServer() { return m_isServer; }
    public List<ZNetPeer> GetPeers() { return m_peers; }
    public double GetTimeSeconds() { return m_netTime; }
}

/// Messages by name. A call to this peer or to everybody runs here; one to anybody else is kept in m_sent.
public sealed class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    readonly Dictionary<string, Action<long, ZPackage>> handlers = new Dictionary<string, Action<long, ZPackage>>();
    public readonly List<(long target, string method, ZPackage package)> m_sent = new List<(long, string, ZPackage)>();

    public void Register<T>(string name, Action<long, T> f) { handlers[name] = (sender, package) => f(sender, (T)(object)package); }

    public void InvokeRoutedRPC(string methodName, params object[] parameters) { InvokeRoutedRPC(Everybody, methodName, parameters); }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // Only a ZPackage in the first parameter is taken, and any further parameters are dropped.
        // The game serializes each parameter into the message.
        var package = (ZPackage)parameters[0];
        var me = ZDOMan.GetSessionID();
        // Nothing leaves this machine. A message for another peer or for everybody is copied into
        // m_sent, and only delivery here takes place, where the game sends it over the network.
        if (targetPeerID != me) m_sent.Add((targetPeerID, methodName, new ZPackage(package.GetArray())));
        if (targetPeerID == Everybody || targetPeerID == me) Deliver(me, methodName, package);
    }

    /// A message that has come from a peer, handed to its handler.
    public void Deliver(long sender, string methodName, ZPackage package)
    {
        if (handlers.TryGetValue(methodName, out var handler)) handler(sender, new ZPackage(package.GetArray()));
    }
}

public sealed class ZPackage
{
    readonly MemoryStream stream = new MemoryStream();
    readonly BinaryWriter writer;
    readonly BinaryReader reader;

    public ZPackage() { writer = new BinaryWriter(stream); reader = new BinaryReader(stream); }
    public ZPackage(byte[] data) : this() { stream.Write(data, 0, data.Length); stream.Position = 0; }

    public byte[] GetArray() { return stream.ToArray(); }
    public void SetPos(int pos) { stream.Position = pos; }
    public void Write(int v) { writer.Write(v); }
    public void Write(long v) { writer.Write(v); }
    public void Write(float v) { writer.Write(v); }
    public void Write(bool v) { writer.Write(v); }
    public void Write(byte v) { writer.Write(v); }
    public void Write(ushort v) { writer.Write(v); }
    public void Write(Vector3 v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
    public int ReadInt() { return reader.ReadInt32(); }
    public long ReadLong() { return reader.ReadInt64(); }
    public float ReadSingle() { return reader.ReadSingle(); }
    public bool ReadBool() { return reader.ReadBoolean(); }
    public byte ReadByte() { return reader.ReadByte(); }
    public ushort ReadUShort() { return reader.ReadUInt16(); }
    public Vector3 ReadVector3() { return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()); }
}

public struct ZDOID
{
    public long UserID;
    public uint ID;
}

public static class ZDOVars
{
    public static readonly int s_plantTime = "plantTime".GetStableHashCode();
}

/// A saved object: its data by hash, and a revision that each change raises.
public sealed class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    public bool Persistent;
    public uint DataRevision;
    internal bool valid = true;
    int prefab;
    long owner;
    Vector3 position;
    ObjectType type;
    readonly Dictionary<int, object> data = new Dictionary<int, object>();

    internal ZDO(ZDOID uid, Vector3 position, long owner) { m_uid = uid; this.position = position; this.owner = owner; }

    public bool IsValid() { return valid; }
    public int GetPrefab() { return prefab; }
    public void SetPrefab(int hash) { prefab = hash; }
    public void SetType(ObjectType value) { type = value; }
    public Vector3 GetPosition() { return position; }
    public long GetOwner() { return owner; }
    public void SetOwner(long uid) { owner = uid; }

    void Put(int hash, object value) { data[hash] = value; DataRevision++; }
    public void Set(int hash, int value, bool okForNotOwner = false) { Put(hash, value); }
    public void Set(int hash, long value) { Put(hash, value); }
    public void Set(int hash, byte[] value) { Put(hash, value); }
    public int GetInt(int hash, int defaultValue = 0) { return data.TryGetValue(hash, out var v) && v is int i ? i : defaultValue; }
    public long GetLong(int hash, long defaultValue = 0) { return data.TryGetValue(hash, out var v) && v is long l ? l : defaultValue; }
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) { return data.TryGetValue(hash, out var v) && v is byte[] b ? b : defaultValue; }
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    static long s_sessionID;
    uint nextId;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID) { s_sessionID = sessionID; }

    public static long GetSessionID() { return s_sessionID; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID { UserID = s_sessionID, ID = ++nextId }, position, s_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public void DestroyZDO(ZDO zdo)
    {
        zdo.valid = false;
        m_objectsByID.Remove(zdo.m_uid);
    }
}

public class ZNetView : MonoBehaviour
{
    /// The ZDO that ZNetScene hands to the object it makes for it; else the object makes its own.
    internal static ZDO s_initZDO;
    public bool m_persistent;
    public ZDO.ObjectType m_type;
    ZDO m_zdo;

    void Awake()
    {
        m_zdo = s_initZDO ?? ZDOMan.instance?.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        s_initZDO = null;
        if (m_zdo == null) return;
        m_zdo.Persistent = m_persistent;
        if (ZNetScene.instance != null) ZNetScene.instance.m_instances[m_zdo] = this;
    }

    public bool IsValid() { return m_zdo != null && m_zdo.IsValid(); }
    public ZDO GetZDO() { return m_zdo; }
    public bool IsOwner() { return IsValid() && m_zdo.GetOwner() == ZDOMan.GetSessionID(); }
    public void ClaimOwnership() { m_zdo?.SetOwner(ZDOMan.GetSessionID()); }

    public void Destroy()
    {
        if (IsValid()) ZDOMan.instance.DestroyZDO(m_zdo);
        UnityEngine.Object.Destroy(gameObject);
    }
}

/// Holds the prefabs by hash; makes an object for each saved object whose prefab it knows, and destroys it with it.
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(int hash) { return m_namedPrefabs.TryGetValue(hash, out var prefab) ? prefab : null; }

    void Update()
    {
        if (ZDOMan.instance == null) return;
        // Every saved object with a known prefab gets an object at once, wherever it lies. The
        // game makes objects only for saved objects in loaded zones near a peer.
        foreach (var zdo in new List<ZDO>(ZDOMan.instance.m_objectsByID.Values))
            if (!m_instances.ContainsKey(zdo) && GetPrefab(zdo.GetPrefab()) is GameObject prefab)
            {
                ZNetView.s_initZDO = zdo;
                Instantiate(prefab, zdo.GetPosition(), Quaternion.identity);
                ZNetView.s_initZDO = null;
            }
        foreach (var pair in new List<KeyValuePair<ZDO, ZNetView>>(m_instances))
            if (!pair.Key.IsValid() || pair.Value == null)
            {
                m_instances.Remove(pair.Key);
                if (pair.Value != null) Destroy(pair.Value.gameObject);
            }
    }
}
