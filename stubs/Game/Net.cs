// Stand-in for the game's network layer in one process that is both the server and the local
// client: ZDOs keep typed values by hash and count revisions, ZPackage really serializes, an RPC
// (routed or on a ZNetView) is serialized and reaches the handler registered for it, and ZNet's
// time is a clock that the host advances.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public static readonly ZDOID None = new(0, 0);
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID o) => o.UserID == UserID && o.ID == ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public partial class ZDO
{
    public enum ObjectType : sbyte { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;
    public bool Persistent = true;
    public bool Distant;
    public ObjectType Type;
    public uint DataRevision;
    public ushort OwnerRevision;
    internal bool m_valid = true;
    private readonly Dictionary<int, object> m_values = new();

    public bool IsValid() => m_valid;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) { m_position = pos; }
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion r) { m_rotation = r; }
    public Vector2i GetSector() => ZoneSystem.GetZone(m_position);
    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) { if (m_owner != uid) { m_owner = uid; OwnerRevision++; } }
    public void SetOwnerInternal(long uid) => m_owner = uid;

    private void Put(int hash, object v) { m_values[hash] = v; DataRevision++; }
    private T Get<T>(int hash, T def) => m_values.TryGetValue(hash, out object v) && v is T t ? t : def;
    private static int H(string name) => name.GetStableHashCode();

    public void Set(string name, int v) => Put(H(name), v);
    public void Set(int hash, int v, bool okForNotOwner = false) => Put(hash, v);
    public void Set(string name, float v) => Put(H(name), v);
    public void Set(int hash, float v) => Put(hash, v);
    public void Set(string name, long v) => Put(H(name), v);
    public void Set(int hash, long v) => Put(hash, v);
    public void Set(string name, bool v) => Put(H(name), v ? 1 : 0);
    public void Set(int hash, bool v) => Put(hash, v ? 1 : 0);
    public void Set(string name, string v) => Put(H(name), v);
    public void Set(int hash, string v) => Put(hash, v);
    public void Set(string name, Vector3 v) => Put(H(name), v);
    public void Set(int hash, Vector3 v) => Put(hash, v);
    public void Set(string name, Quaternion v) => Put(H(name), v);
    public void Set(int hash, Quaternion v) => Put(hash, v);
    public void Set(string name, byte[] v) => Put(H(name), v);
    public void Set(int hash, byte[] v) => Put(hash, v);
    public void Set(string name, ZDOID v)
    {
        Put(H(name + "_u"), v.UserID);
        Put(H(name + "_i"), (long)v.ID);
    }
    public void Set(KeyValuePair<int, int> hashes, ZDOID v) { Put(hashes.Key, v.UserID); Put(hashes.Value, (long)v.ID); }

    public int GetInt(string name, int def = 0) => Get(H(name), def);
    public int GetInt(int hash, int def = 0) => Get(hash, def);
    public bool GetInt(int hash, out int value) { bool ok = m_values.TryGetValue(hash, out object v) && v is int; value = ok ? (int)v : 0; return ok; }
    public float GetFloat(string name, float def = 0f) => Get(H(name), def);
    public float GetFloat(int hash, float def = 0f) => Get(hash, def);
    public bool GetFloat(int hash, out float value) { bool ok = m_values.TryGetValue(hash, out object v) && v is float; value = ok ? (float)v : 0f; return ok; }
    public long GetLong(string name, long def = 0) => Get(H(name), def);
    public long GetLong(int hash, long def = 0) => Get(hash, def);
    public bool GetBool(string name, bool def = false) => Get(H(name), def ? 1 : 0) != 0;
    public bool GetBool(int hash, bool def = false) => Get(hash, def ? 1 : 0) != 0;
    public string GetString(string name, string def = "") => Get(H(name), def);
    public string GetString(int hash, string def = "") => Get(hash, def);
    public bool GetString(int hash, out string value) { value = Get<string>(hash, null); return value != null; }
    public Vector3 GetVec3(string name, Vector3 def) => Get(H(name), def);
    public Vector3 GetVec3(int hash, Vector3 def) => Get(hash, def);
    public bool GetVec3(int hash, out Vector3 value) { bool ok = m_values.TryGetValue(hash, out object v) && v is Vector3; value = ok ? (Vector3)v : Vector3.zero; return ok; }
    public Quaternion GetQuaternion(string name, Quaternion def) => Get(H(name), def);
    public Quaternion GetQuaternion(int hash, Quaternion def) => Get(hash, def);
    public byte[] GetByteArray(string name, byte[] def = null) => Get(H(name), def);
    public byte[] GetByteArray(int hash, byte[] def = null) => Get(hash, def);
    public ZDOID GetZDOID(string name) => new(GetLong(name + "_u"), (uint)GetLong(name + "_i"));
    public ZDOID GetZDOID(KeyValuePair<int, int> hashes) => new(GetLong(hashes.Key), (uint)GetLong(hashes.Value));

    public bool RemoveInt(string name) => Remove(H(name));
    public bool RemoveInt(int hash) => Remove(hash);
    public bool RemoveFloat(string name) => Remove(H(name));
    public bool RemoveFloat(int hash) => Remove(hash);
    public bool RemoveLong(string name) => Remove(H(name));
    public bool RemoveLong(int hash) => Remove(hash);
    public bool RemoveVec3(string name) => Remove(H(name));
    public bool RemoveVec3(int hash) => Remove(hash);
    public bool RemoveString(string name) => Remove(H(name));
    public bool RemoveString(int hash) => Remove(hash);
    public bool RemoveByteArray(int hash) => Remove(hash);
    private bool Remove(int hash) { bool r = m_values.Remove(hash); if (r) DataRevision++; return r; }

    public void IncreaseDataRevision() => DataRevision++;
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static readonly Vector2i zero = new(0, 0);
    public bool Equals(Vector2i o) => o.x == x && o.y == y;
    public override bool Equals(object o) => o is Vector2i v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => $"({x}, {y})";
}

public partial class ZDOMan
{
    public static ZDOMan instance { get; internal set; }
    private readonly Dictionary<ZDOID, ZDO> m_objects = new();
    private uint m_next;
    private static long s_sessionID = 1;
    public static long GetSessionID() => s_sessionID;
    public static void SetSessionID(long id) => s_sessionID = id;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(s_sessionID, ++m_next) };
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id != ZDOID.None && m_objects.TryGetValue(id, out ZDO z) ? z : null;
    public IEnumerable<ZDO> All => m_objects.Values;
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null) return;
        zdo.m_valid = false;
        m_objects.Remove(zdo.m_uid);
    }
    /// <summary>
    /// Both ForceSendZDO overloads do nothing in this stub, unlike the game's ZDOMan, which queues
    /// the ZDO to go out to peers at once. With no peers in this process there is nowhere to send
    /// it.
    /// </summary>
    public void ForceSendZDO(ZDOID id) { }
    public void ForceSendZDO(long peer, ZDOID id) { }
    /// <summary>
    /// Returns true on the first call, with every matching ZDO added, and never reads or moves
    /// index. The game's version scans a few sectors per call, advances index and returns false
    /// until the whole world has been searched. A loop that calls it until it returns true
    /// therefore ends after one pass here.
    /// </summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        zdos.AddRange(m_objects.Values.Where(z => z.GetPrefab() == hash));
        return true;
    }
    /// <summary>
    /// Only sectorObjects is filled, from every ZDO whose sector lies within area on both axes. For
    /// example, sector (2,3) with area 1 takes x 1..3 and y 2..4. distantArea and
    /// distantSectorObjects are ignored here, unlike the game, which puts objects from the wider
    /// distant ring into the second list.
    /// </summary>
    public void FindSectorObjects(Vector2i sector, int area, int distantArea, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        foreach (ZDO z in m_objects.Values)
        {
            Vector2i s = z.GetSector();
            if (Math.Abs(s.x - sector.x) <= area && Math.Abs(s.y - sector.y) <= area) sectorObjects.Add(z);
        }
    }
}

/// <summary>A real binary buffer: every Write has its Read, in order.</summary>
public partial class ZPackage
{
    private MemoryStream m_stream = new();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }
    public ZPackage(string base64) : this(string.IsNullOrEmpty(base64) ? Array.Empty<byte>() : Convert.FromBase64String(base64)) { }

    public void Write(int v) => m_writer.Write(v);
    public void Write(uint v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(ulong v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(double v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(byte v) => m_writer.Write(v);
    public void Write(char v) => m_writer.Write(v);
    public void Write(short v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Vector2i v) { m_writer.Write(v.x); m_writer.Write(v.y); }
    public void Write(Quaternion v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); m_writer.Write(v.w); }
    public void Write(ZDOID v) { m_writer.Write(v.UserID); m_writer.Write(v.ID); }
    public void Write(byte[] v) { m_writer.Write(v.Length); m_writer.Write(v); }
    public void Write(ZPackage p) => Write(p.GetArray());

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public char ReadChar() => m_reader.ReadChar();
    public short ReadShort() => m_reader.ReadInt16();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public Vector2i ReadVector2i() => new(m_reader.ReadInt32(), m_reader.ReadInt32());
    public Quaternion ReadQuaternion() => new(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public ZDOID ReadZDOID() => new(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZPackage ReadPackage() => new(ReadByteArray());

    public byte[] GetArray() => m_stream.ToArray();
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public void SetPos(int pos) => m_stream.Position = pos;
    public int GetPos() => (int)m_stream.Position;
    public int Size() => (int)m_stream.Length;
    public void Clear() { m_stream.SetLength(0); }

    internal void WriteObject(object v)
    {
        switch (v)
        {
            case int i: Write(i); break;
            case uint u: Write(u); break;
            case long l: Write(l); break;
            case float f: Write(f); break;
            case double d: Write(d); break;
            case bool b: Write(b); break;
            case byte by: Write(by); break;
            case string s: Write(s); break;
            case Vector3 v3: Write(v3); break;
            case Quaternion q: Write(q); break;
            case ZDOID z: Write(z); break;
            case Vector2i v2: Write(v2); break;
            case byte[] a: Write(a); break;
            case ZPackage p: Write(p); break;
            default: throw new ArgumentException("ZPackage: can't send " + v?.GetType());
        }
    }

    internal object ReadObject(Type t)
    {
        if (t == typeof(int)) return ReadInt();
        if (t == typeof(uint)) return ReadUInt();
        if (t == typeof(long)) return ReadLong();
        if (t == typeof(float)) return ReadSingle();
        if (t == typeof(double)) return ReadDouble();
        if (t == typeof(bool)) return ReadBool();
        if (t == typeof(byte)) return ReadByte();
        if (t == typeof(string)) return ReadString();
        if (t == typeof(Vector3)) return ReadVector3();
        if (t == typeof(Quaternion)) return ReadQuaternion();
        if (t == typeof(ZDOID)) return ReadZDOID();
        if (t == typeof(Vector2i)) return ReadVector2i();
        if (t == typeof(byte[])) return ReadByteArray();
        if (t == typeof(ZPackage)) return ReadPackage();
        throw new ArgumentException("ZPackage: can't read " + t);
    }
}

/// <summary>A registered handler: the sender's id first, then the values read from the package.</summary>
internal sealed class RpcMethod
{
    private readonly Delegate m_action;
    private readonly Type[] m_types;
    public RpcMethod(Delegate action)
    {
        m_action = action;
        m_types = action.Method.GetParameters().Skip(1).Select(p => p.ParameterType).ToArray();
    }
    public static ZPackage Pack(object[] args)
    {
        var p = new ZPackage();
        foreach (object a in args) p.WriteObject(a);
        p.SetPos(0);
        return p;
    }
    public void Invoke(long sender, ZPackage p)
    {
        p.SetPos(0);
        var args = new object[m_types.Length + 1];
        args[0] = sender;
        for (int i = 0; i < m_types.Length; i++) args[i + 1] = p.ReadObject(m_types[i]);
        try { m_action.DynamicInvoke(args); }
        catch (System.Reflection.TargetInvocationException e) { throw e.InnerException; }
    }
}

public partial class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance { get; internal set; }
    private readonly Dictionary<int, RpcMethod> m_functions = new();

    /// <summary>Every routed call made, as "name" (tests read what was sent).</summary>
    public readonly List<string> Sent = new();

    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => Add(name, f);
    public void Register<T, U, V, B, K>(string name, Action<long, T, U, V, B, K> f) => Add(name, f);
    private void Add(string name, Delegate f) => m_functions[name.GetStableHashCode()] = new RpcMethod(f);
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    public void InvokeRoutedRPC(string name, params object[] args) => InvokeRoutedRPC(ZDOMan.GetSessionID(), name, args);
    /// <summary>
    /// target is ignored. The handler registered on this instance runs at once, with the session id
    /// as sender. The game instead routes the call to the target peer, or to every peer for
    /// Everybody, and runs it locally only when this peer is a recipient. A name with no handler is
    /// still recorded in Sent and then dropped.
    /// </summary>
    public void InvokeRoutedRPC(long target, string name, params object[] args)
    {
        Sent.Add(name);
        ZPackage p = RpcMethod.Pack(args);
        if (m_functions.TryGetValue(name.GetStableHashCode(), out RpcMethod m)) m.Invoke(ZDOMan.GetSessionID(), p);
    }
    public void InvokeRoutedRPC(long target, ZDOID target2, string name, params object[] args)
    {
        Sent.Add(name);
        ZNetView view = ZNetScene.instance?.FindInstance(target2);
        if (view != null) view.HandleRPC(name, ZDOMan.GetSessionID(), RpcMethod.Pack(args));
    }
}

public partial class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    public ZDOID m_characterID;
    public Vector3 m_refPos;
}

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance { get; internal set; }
    public static string m_world = "host";
    private double m_netTime = 2040.0;
    private bool m_isServer = true;
    public List<ZNetPeer> m_peers = new();

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => false;
    public static bool IsSinglePlayer => true;
    public double GetTimeSeconds() => m_netTime;
    public DateTime GetTime() => new DateTime(2000, 1, 1).AddSeconds(m_netTime);
    public void SetNetTime(double t) => m_netTime = t;
    public long GetUID() => ZDOMan.GetSessionID();
    public List<ZNetPeer> GetPeers() => m_peers;
    public int GetNrOfPlayers() => Player.GetAllPlayers().Count;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    /// <summary>
    /// Returns a fixed value in this stub, whereas the game returns the loaded world's own id.
    /// </summary>
    public long GetWorldUID() => 42;
    public bool IsDedicatedServer() => false;
    public Vector3 GetReferencePosition() => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
    public static bool IsInitialized() => instance != null;
}

public partial class ZNetView : MonoBehaviour
{
    public bool m_persistent = true;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;
    private ZDO m_zdo;
    private readonly Dictionary<int, RpcMethod> m_functions = new();

    /// <summary>Set while the scene creates an instance for an existing ZDO.</summary>
    internal static ZDO m_useZDO;
    internal static bool m_ghostInit;
    private bool m_ghost;

    /// <summary>Set while the game makes a placement ghost.</summary>
    public static bool m_forceDisableInit;
    public static void StartGhostInit() => m_ghostInit = true;
    public static void FinishGhostInit() => m_ghostInit = false;

    /// <summary>Under ghost init the object gets its ZDO but stays out of the scene's instances.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Awake()
    {
        // A placement ghost is a plain copy: no ZDO, not in the scene.
        if (m_forceDisableInit) return;
        if (m_useZDO != null) { m_zdo = m_useZDO; m_useZDO = null; }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.Distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
            if (m_syncInitialScale) m_zdo.Set("scale", transform.localScale);
        }
        if (m_ghostInit) { m_ghost = true; return; }
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void ResetZDO() => m_zdo = null;
    public bool IsGhost() => m_ghost;
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);
    public void SetLocalScale(Vector3 s) { transform.localScale = s; m_zdo?.Set("scale", s); }
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);

    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => Add(name, f);
    public void Register<T, U, V, B, K>(string name, Action<long, T, U, V, B, K> f) => Add(name, f);
    private void Add(string name, Delegate f) => m_functions[name.GetStableHashCode()] = new RpcMethod(f);
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    public void InvokeRPC(string name, params object[] args) => InvokeRPC(m_zdo != null ? m_zdo.GetOwner() : 0, name, args);
    public void InvokeRPC(long target, string name, params object[] args)
    {
        if (!IsValid()) return;
        ZRoutedRpc.instance?.Sent.Add(name);
        if (target != ZRoutedRpc.Everybody && target != ZDOMan.GetSessionID()) { ZRoutedRpc.instance?.Outbox.Add((target, name, args)); return; }
        HandleRPC(name, ZDOMan.GetSessionID(), RpcMethod.Pack(args));
    }

    internal void HandleRPC(string name, long sender, ZPackage p)
    {
        if (m_functions.TryGetValue(name.GetStableHashCode(), out RpcMethod m)) m.Invoke(sender, p);
    }

    private void OnDestroy()
    {
        ZNetScene.instance?.RemoveInstance(this);
    }
}

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; internal set; }
    public List<GameObject> m_prefabs = new();
    public List<GameObject> m_nonNetViewPrefabs = new();
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new();

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject g) && g != null ? g : null;

    /// <summary>Adds a prefab as the game's scene holds it (Jotunn's PrefabManager does this).</summary>
    public void AddPrefab(GameObject prefab)
    {
        if (prefab.GetComponent<ZNetView>() != null) m_prefabs.Add(prefab); else m_nonNetViewPrefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZNetView view)
    {
        foreach (var kv in m_instances.Where(kv => ReferenceEquals(kv.Value, view)).ToList()) m_instances.Remove(kv.Key);
    }

    public ZNetView FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance.GetZDO(id);
        return zdo != null ? FindInstance(zdo)?.GetComponent<ZNetView>() : null;
    }
    public GameObject FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) && v != null ? v.gameObject : null;
    public IEnumerable<ZNetView> Instances => m_instances.Values.Where(v => v != null);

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

    /// <summary>
    /// All three area checks always return true in this stub. The game's ZNetScene checks that the
    /// zones around the point are loaded or inside the active area, so here every object counts as
    /// loaded and active.
    /// </summary>
    public bool IsAreaReady(Vector3 point) => true;
    public bool InActiveArea(Vector2i zone, Vector3 refPoint) => true;
    public static bool InActiveArea(Vector2i zone, Vector2i refCenterZone) => true;

    /// <summary>Creates the instance of an existing ZDO (the scene's job when a ZDO comes in range).</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_useZDO = zdo;
        GameObject go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_useZDO = null;
        return go;
    }
}
