// Stand-in for the game's networking types (ZDO, ZDOID, ZDOMan, ZDOExtraData, ZNet, ZNetPeer,
// ZNetView, ZNetScene, ZPackage, ZDOVars, StringExtensionMethods, ZSyncTransform,
// ZSyncAnimation). One process plays every peer: a ZDO keeps what is set on it, ZNet says
// server, dedicated or client as the host sets it, and an RPC is delivered to the handler
// registered on the view. Not the game's network code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same across runs (string.GetHashCode does not).</summary>
    public static int GetStableHashCode(this string str)
    {
        int hash1 = 5381;
        int hash2 = hash1;
        for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
        {
            hash1 = ((hash1 << 5) + hash1) ^ str[i];
            if (i == str.Length - 1 || str[i + 1] == '\0') break;
            hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
        }
        return hash1 + hash2 * 1566083941;
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone() { return UserID == 0L && ID == 0u; }

    public static bool operator ==(ZDOID a, ZDOID b) { return a.UserID == b.UserID && a.ID == b.ID; }
    public static bool operator !=(ZDOID a, ZDOID b) { return !(a == b); }
    public bool Equals(ZDOID other) { return this == other; }
    public override bool Equals(object obj) { return obj is ZDOID other && this == other; }
    public override int GetHashCode() { return UserID.GetHashCode() ^ (int)ID; }
    public override string ToString() { return UserID + ":" + ID; }
}

/// <summary>Per-object value tables, keyed by the object's id and then by the stable hash
/// of the field name.</summary>
public static class ZDOExtraData
{
    public static Dictionary<ZDOID, Dictionary<int, float>> s_floats = new Dictionary<ZDOID, Dictionary<int, float>>();
    public static Dictionary<ZDOID, Dictionary<int, Vector3>> s_vec3 = new Dictionary<ZDOID, Dictionary<int, Vector3>>();
    public static Dictionary<ZDOID, Dictionary<int, Quaternion>> s_quats = new Dictionary<ZDOID, Dictionary<int, Quaternion>>();
    public static Dictionary<ZDOID, Dictionary<int, int>> s_ints = new Dictionary<ZDOID, Dictionary<int, int>>();
    public static Dictionary<ZDOID, Dictionary<int, long>> s_longs = new Dictionary<ZDOID, Dictionary<int, long>>();
    public static Dictionary<ZDOID, Dictionary<int, string>> s_strings = new Dictionary<ZDOID, Dictionary<int, string>>();
    public static Dictionary<ZDOID, Dictionary<int, byte[]>> s_byteArrays = new Dictionary<ZDOID, Dictionary<int, byte[]>>();

    internal static void Put<T>(Dictionary<ZDOID, Dictionary<int, T>> table, ZDOID id, int hash, T value)
    {
        if (!table.TryGetValue(id, out Dictionary<int, T> by)) table[id] = by = new Dictionary<int, T>();
        by[hash] = value;
    }

    internal static T Get<T>(Dictionary<ZDOID, Dictionary<int, T>> table, ZDOID id, int hash, T defaultValue)
    {
        return table.TryGetValue(id, out Dictionary<int, T> by) && by.TryGetValue(hash, out T value) ? value : defaultValue;
    }

    internal static void Release(ZDOID id)
    {
        s_floats.Remove(id); s_vec3.Remove(id); s_quats.Remove(id); s_ints.Remove(id);
        s_longs.Remove(id); s_strings.Remove(id); s_byteArrays.Remove(id);
    }
}

public static class ZDOVars
{
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_rightItem = "RightItem".GetStableHashCode();
}

public class ZDO
{
    public ZDOID m_uid;
    private long _owner;
    private int _prefab;
    private Vector3 _position;
    private Quaternion _rotation = Quaternion.identity;

    public uint DataRevision { get; set; }
    public uint OwnerRevision { get; set; }

    public bool Persistent { get; set; } = true;
    internal bool Destroyed;

    public ZDOID GetZDOID() { return m_uid; }
    public bool IsValid() { return !Destroyed; }
    public int GetPrefab() { return _prefab; }
    public void SetPrefab(int prefab) { _prefab = prefab; }

    public long GetOwner() { return _owner; }
    public bool HasOwner() { return _owner != 0L; }
    public bool IsOwner() { return _owner == ZDOMan.GetSessionID(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOwner(long uid)
    {
        if (_owner == uid) return;
        _owner = uid;
        OwnerRevision++;
    }

    public Vector3 GetPosition() { return _position; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPosition(Vector3 pos) { _position = pos; }
    public Quaternion GetRotation() { return _rotation; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRotation(Quaternion rot) { _rotation = rot; }

    public void Destroy() { ZDOMan.instance?.DestroyZDO(this); }

    private void Changed() { DataRevision++; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(string name, string value) { Set(name.GetStableHashCode(), value); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(string name, int value) { Set(name.GetStableHashCode(), value); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(string name, float value) { Set(name.GetStableHashCode(), value); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(string name, bool value) { Set(name.GetStableHashCode(), value); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(string name, long value) { Set(name.GetStableHashCode(), value); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(string name, Vector3 value) { Set(name.GetStableHashCode(), value); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(string name, byte[] value) { Set(name.GetStableHashCode(), value); }

    /// <summary>A ZDOID is kept as two longs under name+"_u" and name+"_i".</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(string name, ZDOID id)
    {
        Set((name + "_u").GetStableHashCode(), id.UserID);
        Set((name + "_i").GetStableHashCode(), (long)id.ID);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(int hash, string value) { ZDOExtraData.Put(ZDOExtraData.s_strings, m_uid, hash, value); Changed(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(int hash, int value, bool okForNotOwner = false) { ZDOExtraData.Put(ZDOExtraData.s_ints, m_uid, hash, value); Changed(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(int hash, float value) { ZDOExtraData.Put(ZDOExtraData.s_floats, m_uid, hash, value); Changed(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(int hash, bool value) { Set(hash, value ? 1 : 0); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(int hash, long value) { ZDOExtraData.Put(ZDOExtraData.s_longs, m_uid, hash, value); Changed(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(int hash, Vector3 value) { ZDOExtraData.Put(ZDOExtraData.s_vec3, m_uid, hash, value); Changed(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(int hash, byte[] value) { ZDOExtraData.Put(ZDOExtraData.s_byteArrays, m_uid, hash, value); Changed(); }

    public string GetString(string name, string defaultValue = "") { return GetString(name.GetStableHashCode(), defaultValue); }
    public int GetInt(string name, int defaultValue = 0) { return GetInt(name.GetStableHashCode(), defaultValue); }
    public float GetFloat(string name, float defaultValue = 0f) { return GetFloat(name.GetStableHashCode(), defaultValue); }
    public bool GetBool(string name, bool defaultValue = false) { return GetBool(name.GetStableHashCode(), defaultValue); }
    public long GetLong(string name, long defaultValue = 0L) { return GetLong(name.GetStableHashCode(), defaultValue); }
    public Vector3 GetVec3(string name, Vector3 defaultValue) { return GetVec3(name.GetStableHashCode(), defaultValue); }
    public byte[] GetByteArray(string name, byte[] defaultValue = null) { return GetByteArray(name.GetStableHashCode(), defaultValue); }

    public ZDOID GetZDOID(string name)
    {
        long user = GetLong((name + "_u").GetStableHashCode(), 0L);
        long id = GetLong((name + "_i").GetStableHashCode(), 0L);
        return new ZDOID(user, (uint)id);
    }

    public string GetString(int hash, string defaultValue = "") { return ZDOExtraData.Get(ZDOExtraData.s_strings, m_uid, hash, defaultValue); }
    public int GetInt(int hash, int defaultValue = 0) { return ZDOExtraData.Get(ZDOExtraData.s_ints, m_uid, hash, defaultValue); }
    public float GetFloat(int hash, float defaultValue = 0f) { return ZDOExtraData.Get(ZDOExtraData.s_floats, m_uid, hash, defaultValue); }
    public bool GetBool(int hash, bool defaultValue = false) { return GetInt(hash, defaultValue ? 1 : 0) != 0; }
    public long GetLong(int hash, long defaultValue = 0L) { return ZDOExtraData.Get(ZDOExtraData.s_longs, m_uid, hash, defaultValue); }
    public Vector3 GetVec3(int hash, Vector3 defaultValue) { return ZDOExtraData.Get(ZDOExtraData.s_vec3, m_uid, hash, defaultValue); }
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) { return ZDOExtraData.Get(ZDOExtraData.s_byteArrays, m_uid, hash, defaultValue); }

    public override string ToString() { return m_uid.ToString(); }
}

/// <summary>Keeps every object's ZDO in one process.</summary>
public class ZDOMan
{
    public static ZDOMan instance = new ZDOMan();
    /// <summary>This peer's session id; the host sets it.</summary>
    public static long s_sessionID = 1L;
    private readonly Dictionary<ZDOID, ZDO> _objects = new Dictionary<ZDOID, ZDO>();
    private uint _nextId = 1;

    public static long GetSessionID() { return s_sessionID; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(s_sessionID, _nextId++) };
        zdo.SetPrefab(prefabHash);
        zdo.SetPosition(position);
        zdo.SetOwner(s_sessionID);
        _objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) { return _objects.TryGetValue(id, out ZDO zdo) ? zdo : null; }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || zdo.Destroyed) return;
        zdo.Destroyed = true;
        _objects.Remove(zdo.m_uid);
        ZDOExtraData.Release(zdo.m_uid);
        ZNetScene.instance?.OnZDODestroyed(zdo);
    }
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";

    public ZNetPeer(long uid) { m_uid = uid; }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>What this peer is; the host sets it.</summary>
    public bool m_isServer = true;
    public bool m_isDedicated;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake() { instance = this; }

    public bool IsServer() { return m_isServer; }
    public bool IsDedicated() { return m_isDedicated; }
    public List<ZNetPeer> GetConnectedPeers() { return m_peers.ToList(); }
    public ZNetPeer GetServerPeer() { return m_isServer ? null : m_peers.FirstOrDefault(); }
    public static long GetUID() { return ZDOMan.GetSessionID(); }
    /// <summary>Network time: the engine clock here.</summary>
    public double GetTimeSeconds() { return Time.time; }
}

public class ZPackage
{
    private readonly MemoryStream _stream;
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage()
    {
        _stream = new MemoryStream();
        _writer = new BinaryWriter(_stream, Encoding.UTF8);
        _reader = new BinaryReader(_stream, Encoding.UTF8);
    }

    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }

    public ZPackage(byte[] data) : this()
    {
        _writer.Write(data);
        _stream.Position = 0;
    }

    public void Write(int v) { _writer.Write(v); }
    public void Write(uint v) { _writer.Write(v); }
    public void Write(long v) { _writer.Write(v); }
    public void Write(float v) { _writer.Write(v); }
    public void Write(bool v) { _writer.Write(v); }
    public void Write(string v) { _writer.Write(v ?? ""); }
    public void Write(byte[] v) { _writer.Write(v.Length); _writer.Write(v); }
    public void Write(ZDOID id) { _writer.Write(id.UserID); _writer.Write(id.ID); }
    public void Write(Vector3 v) { _writer.Write(v.x); _writer.Write(v.y); _writer.Write(v.z); }

    public int ReadInt() { return _reader.ReadInt32(); }
    public uint ReadUInt() { return _reader.ReadUInt32(); }
    public long ReadLong() { return _reader.ReadInt64(); }
    public float ReadSingle() { return _reader.ReadSingle(); }
    public bool ReadBool() { return _reader.ReadBoolean(); }
    public string ReadString() { return _reader.ReadString(); }
    public byte[] ReadByteArray() { return _reader.ReadBytes(_reader.ReadInt32()); }
    public ZDOID ReadZDOID() { long user = _reader.ReadInt64(); return new ZDOID(user, _reader.ReadUInt32()); }
    public Vector3 ReadVector3() { return new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle()); }

    public int Size() { return (int)_stream.Length; }
    public byte[] GetArray() { _writer.Flush(); return _stream.ToArray(); }
    public string GetBase64() { return Convert.ToBase64String(GetArray()); }
    public void SetPos(int pos) { _stream.Position = pos; }
}

/// <summary>A networked object's view: binds a GameObject to its ZDO. Its RPCs go to the
/// handlers registered on it, with this peer's session id as the sender.</summary>
public class ZNetView : MonoBehaviour
{
    private ZDO _zdo;
    private readonly Dictionary<string, Delegate> _rpcs = new Dictionary<string, Delegate>();

    /// <summary>Prefab name hashed into the ZDO; a host sets it before Awake if it matters.</summary>
    public static int s_nextPrefab;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (_zdo == null && ZDOMan.instance != null)
        {
            _zdo = ZDOMan.instance.CreateNewZDO(Vector3.zero, s_nextPrefab);
            ZNetScene.instance?.AddInstance(_zdo, this);
        }
    }

    public ZDO GetZDO() { return _zdo; }
    public bool IsValid() { return _zdo != null && _zdo.IsValid(); }
    public bool IsOwner() { return _zdo != null && _zdo.IsOwner(); }
    public bool HasOwner() { return _zdo != null && _zdo.HasOwner(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClaimOwnership()
    {
        if (_zdo != null && !IsOwner()) _zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void Register(string name, Action<long> handler) { _rpcs[name] = handler; }
    public void Register<T>(string name, Action<long, T> handler) { _rpcs[name] = handler; }
    public void Register<T, U>(string name, Action<long, T, U> handler) { _rpcs[name] = handler; }
    public void Register<T, U, V>(string name, Action<long, T, U, V> handler) { _rpcs[name] = handler; }
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> handler) { _rpcs[name] = handler; }
    public void Unregister(string name) { _rpcs.Remove(name); }

    /// <summary>Every RPC this view has sent: name and arguments.</summary>
    public readonly List<KeyValuePair<string, object[]>> SentRpcs = new List<KeyValuePair<string, object[]>>();

    public void InvokeRPC(string method, params object[] parameters) { InvokeRPC(0L, method, parameters); }

    /// <summary>
    /// The target argument is ignored in this stub, and the handler registered on this same view
    /// runs at once inside this call, before it returns; in the game, InvokeRPC routes the call
    /// over the network to the peer or peers the target names.
    /// </summary>
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        SentRpcs.Add(new KeyValuePair<string, object[]>(method, parameters));
        if (!_rpcs.TryGetValue(method, out Delegate handler)) return;
        object[] args = new object[parameters.Length + 1];
        args[0] = ZDOMan.GetSessionID();
        Array.Copy(parameters, 0, args, 1, parameters.Length);
        handler.DynamicInvoke(args);
    }

    public void Destroy()
    {
        ZDO zdo = _zdo;
        UnityEngine.Object.Destroy(gameObject);
        if (zdo != null) ZDOMan.instance?.DestroyZDO(zdo);
    }

    private void OnDestroy() { ZNetScene.instance?.RemoveInstance(this); }

    internal void Drop() { _zdo = null; }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<ZDO, ZNetView> _instances = new Dictionary<ZDO, ZNetView>();

    private void Awake() { instance = this; }

    public GameObject GetPrefab(int hash) { return m_prefabs.FirstOrDefault(p => p != null && p.name.GetStableHashCode() == hash); }
    public GameObject GetPrefab(string name) { return m_prefabs.FirstOrDefault(p => p != null && p.name == name); }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        ZNetView view = zdo != null ? FindInstance(zdo) : null;
        return view != null ? view.gameObject : null;
    }

    public ZNetView FindInstance(ZDO zdo) { return zdo != null && _instances.TryGetValue(zdo, out ZNetView v) ? v : null; }

    internal void AddInstance(ZDO zdo, ZNetView view) { _instances[zdo] = view; }
    internal void RemoveInstance(ZNetView view)
    {
        foreach (KeyValuePair<ZDO, ZNetView> pair in _instances.Where(p => p.Value == (object)view).ToList()) _instances.Remove(pair.Key);
    }

    internal void OnZDODestroyed(ZDO zdo)
    {
        if (_instances.TryGetValue(zdo, out ZNetView view))
        {
            _instances.Remove(zdo);
            view.Drop();
            if (view != null) UnityEngine.Object.Destroy(view.gameObject);
        }
    }
}

/// <summary>Writes an owned object's transform to its ZDO.</summary>
public class ZSyncTransform : MonoBehaviour
{
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    private void LateUpdate() { OwnerSync(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OwnerSync()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        // Only the owner does anything here. In the game, ZSyncTransform also reads the ZDO on
        // peers that do not own the object and moves their transform to match; this stub never
        // changes the transform.
        if (zdo == null || !zdo.IsOwner()) return;
        zdo.SetPosition(transform.position);
        zdo.SetRotation(transform.rotation);
    }
}

/// <summary>Animator parameters of an owned object, written to its ZDO.</summary>
public class ZSyncAnimation : MonoBehaviour
{
    private ZNetView m_nview;
    public Animator m_animator;
    /// <summary>Triggers set so far, oldest first.</summary>
    public readonly List<string> Triggers = new List<string>();
    public readonly Dictionary<int, float> Floats = new Dictionary<int, float>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_animator = GetComponentInChildren<Animator>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetFloat(string name, float value) { SetFloat(name.GetStableHashCode(), value); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetFloat(int hash, float value)
    {
        // This stub only records the value and writes it to an owned ZDO. It never sets the
        // parameter on m_animator, so the animator keeps its own values; the game's ZSyncAnimation
        // also drives the Animator.
        Floats[hash] = value;
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null && zdo.IsOwner()) zdo.Set(438569 + hash, value);
    }

    public void SetTrigger(string name)
    {
        Triggers.Add(name);
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null && zdo.IsOwner()) zdo.Set("trigger_" + name, zdo.GetInt("trigger_" + name) + 1);
    }
}
