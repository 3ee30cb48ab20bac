// Stand-in for the host game's network and world-object layer (global namespace): ZPackage, ZNet, ZRoutedRpc, ZDO,
// ZDOID, ZDOMan, ZNetView, ZNetScene, World, Utils and the string hash. Plain working code: packages really write and
// read their bytes, routed calls are serialised and delivered, world objects live in ZDOs bucketed by sector.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

public static partial class StringExtensionMethods
{
    /// <summary>A hash that is the same in every run and on every machine (FNV-1a over the UTF-16 units).</summary>
    public static int GetStableHashCode(this string str)
    {
        // The numbers differ from the host game's own stable hash, which uses another algorithm,
        // so a hash made here never matches one saved or sent by the game; it is stable only among
        // runs of this stub.
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str ?? "")
            {
                hash = (hash ^ (byte)c) * 16777619;
                hash = (hash ^ (byte)(c >> 8)) * 16777619;
            }
            return (int)hash;
        }
    }
}

public static partial class Utils
{
    public static byte[] Compress(byte[] inputArray)
    {
        using (MemoryStream output = new MemoryStream())
        {
            using (GZipStream zip = new GZipStream(output, CompressionLevel.Fastest))
                zip.Write(inputArray, 0, inputArray.Length);
            return output.ToArray();
        }
    }

    public static byte[] Decompress(byte[] inputArray)
    {
        using (MemoryStream input = new MemoryStream(inputArray))
        using (GZipStream zip = new GZipStream(input, CompressionMode.Decompress))
        using (MemoryStream output = new MemoryStream())
        {
            zip.CopyTo(output);
            return output.ToArray();
        }
    }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }
}

public partial struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y) { this.x = x; this.y = y; }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
}

/// <summary>A growable byte package: what is written is read back in the same order.</summary>
public partial class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this() { Load(data); }

    public void Load(byte[] data)
    {
        Clear();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public void Clear()
    {
        m_writer.Flush();
        m_stream.SetLength(0);
        m_stream.Position = 0;
    }

    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(byte data) => m_writer.Write(data);
    public void Write(char data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ulong data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(Vector3 v3) { m_writer.Write(v3.x); m_writer.Write(v3.y); m_writer.Write(v3.z); }
    public void Write(Vector2i v2) { m_writer.Write(v2.x); m_writer.Write(v2.y); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }

    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public byte ReadByte() => m_reader.ReadByte();
    public char ReadChar() => m_reader.ReadChar();
    public bool ReadBool() => m_reader.ReadBoolean();
    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public Vector2i ReadVector2i() => new Vector2i(m_reader.ReadInt32(), m_reader.ReadInt32());
    public Quaternion ReadQuaternion() =>
        new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public int Size()
    {
        m_writer.Flush();
        return (int)m_stream.Length;
    }

    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;

    /// <summary>Writes one routed-call argument by its type; ReadParameter reads it back as that type.</summary>
    public void WriteParameter(object value)
    {
        switch (value)
        {
            case ZPackage p: Write(p); break;
            case byte[] a: Write(a); break;
            case int i: Write(i); break;
            case uint u: Write(u); break;
            case long l: Write(l); break;
            case ulong ul: Write(ul); break;
            case float f: Write(f); break;
            case double d: Write(d); break;
            case bool b: Write(b); break;
            case string s: Write(s); break;
            case byte by: Write(by); break;
            case char ch: Write(ch); break;
            case Vector3 v: Write(v); break;
            case Vector2i v2: Write(v2); break;
            case Quaternion q: Write(q); break;
            case ZDOID id: Write(id); break;
            case null: throw new ArgumentException("A routed call cannot carry null.");
            default: throw new ArgumentException("A routed call cannot carry a " + value.GetType().Name + ".");
        }
    }

    public object ReadParameter(Type type)
    {
        if (type == typeof(ZPackage)) return ReadPackage();
        if (type == typeof(byte[])) return ReadByteArray();
        if (type == typeof(int)) return ReadInt();
        if (type == typeof(uint)) return ReadUInt();
        if (type == typeof(long)) return ReadLong();
        if (type == typeof(ulong)) return ReadULong();
        if (type == typeof(float)) return ReadSingle();
        if (type == typeof(double)) return ReadDouble();
        if (type == typeof(bool)) return ReadBool();
        if (type == typeof(string)) return ReadString();
        if (type == typeof(byte)) return ReadByte();
        if (type == typeof(char)) return ReadChar();
        if (type == typeof(Vector3)) return ReadVector3();
        if (type == typeof(Vector2i)) return ReadVector2i();
        if (type == typeof(Quaternion)) return ReadQuaternion();
        if (type == typeof(ZDOID)) return ReadZDOID();
        throw new ArgumentException("A routed call cannot carry a " + type.Name + ".");
    }
}

public partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    private readonly long m_userID;
    private readonly uint m_id;

    public ZDOID(long userID, uint id) { m_userID = userID; m_id = id; }

    public long UserID => m_userID;
    public uint ID => m_id;
    public bool IsNone() => m_userID == 0L && m_id == 0u;

    public bool Equals(ZDOID other) => m_userID == other.m_userID && m_id == other.m_id;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => m_userID.GetHashCode() ^ (int)m_id;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

/// <summary>The names of the values the world keeps on its objects, as hashes.</summary>
public static partial class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_pickedTime = "picked_time".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_location = "location".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
}

/// <summary>One world object's data: its prefab, place and typed values.</summary>
public partial class ZDO
{
    public ZDOID m_uid;
    private int m_prefab;
    private Vector3 m_position;
    private Vector2i m_sector;

    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
        m_sector = ZoneSystem.GetZone(position);
    }

    public bool IsValid() => !m_uid.IsNone();
    internal void Invalidate() => m_uid = ZDOID.None;

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public Vector2i GetSector() => m_sector;

    public void SetPosition(Vector3 pos)
    {
        m_position = pos;
        Vector2i sector = ZoneSystem.GetZone(pos);
        if (sector == m_sector) return;
        Vector2i was = m_sector;
        m_sector = sector;
        if (IsValid() && ZDOMan.instance != null) ZDOMan.instance.MoveSector(this, was, sector);
    }

    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(int hash, int value) => m_ints[hash] = value;
    public void Set(int hash, long value) => m_longs[hash] = value;
    public void Set(int hash, bool value) => m_ints[hash] = value ? 1 : 0;
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);

    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    /// <summary>
    /// Nothing in this stub ever writes m_strings, so every string lookup returns the default. In
    /// the game, world objects can hold string values that were set on them.
    /// </summary>
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
}

/// <summary>Every world object's data, by id and by the sector grid it stands in.</summary>
public partial class ZDOMan
{
    public static ZDOMan instance;

    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    private readonly int m_width;
    private readonly int m_halfWidth;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly List<ZDO>[] m_objectsBySector;

    /// <summary>width sectors a side, centred on the world's origin.</summary>
    public ZDOMan(int width, long sessionID)
    {
        instance = this;
        m_width = width;
        m_halfWidth = width / 2;
        m_sessionID = sessionID;
        m_objectsBySector = new List<ZDO>[width * width];
    }

    /// <summary>The sector's index in m_objectsBySector, -1 outside the grid.</summary>
    public int SectorToIndex(Vector2i s)
    {
        int x = s.x + m_halfWidth, y = s.y + m_halfWidth;
        if (x < 0 || y < 0 || x >= m_width || y >= m_width) return -1;
        return y * m_width + x;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        AddToSector(zdo, zdo.GetSector());
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsValid()) return;
        m_objectsByID.Remove(zdo.m_uid);
        int index = SectorToIndex(zdo.GetSector());
        if (index >= 0) m_objectsBySector[index]?.Remove(zdo);
        zdo.Invalidate();
    }

    internal void MoveSector(ZDO zdo, Vector2i from, Vector2i to)
    {
        int index = SectorToIndex(from);
        if (index >= 0) m_objectsBySector[index]?.Remove(zdo);
        AddToSector(zdo, to);
    }

    private void AddToSector(ZDO zdo, Vector2i sector)
    {
        int index = SectorToIndex(sector);
        if (index < 0) return;
        (m_objectsBySector[index] ??= new List<ZDO>()).Add(zdo);
    }

    /// <summary>
    /// Adds the objects of the prefab from a slice of the sectors, starting at index, and moves index on. True once
    /// the last sector has been looked at.
    /// </summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        const int SectorsPerCall = 4096;
        int end = Math.Min(m_objectsBySector.Length, index + SectorsPerCall);
        for (; index < end; index++)
        {
            List<ZDO> sector = m_objectsBySector[index];
            if (sector == null) continue;
            foreach (ZDO zdo in sector)
                if (zdo.GetPrefab() == hash) zdos.Add(zdo);
        }
        return index >= m_objectsBySector.Length;
    }
}

/// <summary>Ties a spawned object to its ZDO.</summary>
public partial class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    public ZDO GetZDO() => m_zdo;
    internal void SetZDO(ZDO zdo)
    {
        m_zdo = zdo;
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(zdo, this);
    }
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
}

/// <summary>The prefabs the world is built from, and the objects spawned from them.</summary>
public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab((name ?? "").GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject found) && found != null) return found;
        // A prefab listed after the scene woke is learnt the first time it is asked for.
        foreach (GameObject prefab in m_prefabs)
        {
            if (prefab == null || prefab.name.GetStableHashCode() != hash) continue;
            m_namedPrefabs[hash] = prefab;
            return prefab;
        }
        return null;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZNetView view = FindInstance(ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null);
        return view != null ? view.gameObject : null;
    }

    /// <summary>
    /// Places a copy of the prefab in the world, as the engine's instantiate does (each component with its public
    /// settings), and gives it a ZDO of its prefab at that place.
    /// </summary>
    public GameObject SpawnObject(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        GameObject go = Copy(prefab, null);
        go.name = prefab.name + "(Clone)";
        go.transform.position = position;
        go.transform.rotation = rotation;
        // The clone is always made active, even if the prefab was stored inactive. Unity's
        // Object.Instantiate keeps the original's active state on the clone.
        go.SetActive(true);
        ZNetView view = go.GetComponent<ZNetView>() ?? go.AddComponent<ZNetView>();
        if (ZDOMan.instance != null)
        {
            view.SetZDO(ZDOMan.instance.CreateNewZDO(position, prefab.name.GetStableHashCode()));
        }
        return go;
    }

    private static GameObject Copy(GameObject source, Transform parent)
    {
        GameObject go = new GameObject(source.name);
        go.SetActive(source.activeSelf);
        go.layer = source.layer;
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.localPosition = source.transform.localPosition;
        go.transform.localRotation = source.transform.localRotation;
        go.transform.localScale = source.transform.localScale;
        foreach (Component c in source.GetComponents<Component>())
        {
            if (c is Transform) continue;
            Component copy = go.AddComponent(c.GetType());
            // Only public writable fields are copied, and only from component types in this
            // assembly's global namespace. Private serialized fields and Unity's own components
            // (colliders, renderers, rigidbodies and so on) keep their default settings on the
            // copy. Object.Instantiate copies all serialized state of every component.
            for (Type t = c.GetType(); t != null && t.Assembly == typeof(ZNetScene).Assembly && t.Namespace == null; t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly) f.SetValue(copy, f.GetValue(c));
        }
        for (int i = 0; i < source.transform.childCount; i++) Copy(source.transform.GetChild(i).gameObject, go.transform);
        return go;
    }

    /// <summary>Takes an object out of the world: its ZDO goes, and the object at the end of the frame.</summary>
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            m_instances.Remove(zdo);
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }
}

/// <summary>A world's identity, kept in a small file under the save folder.</summary>
public partial class World
{
    public string m_name;
    public long m_uid;

    public string GetRootPath() => Path.Combine(GameHost.SaveFolder, "worlds", m_name);
    public string GetMetaPath() => GetRootPath() + ".fwl";

    /// <summary>The world of that name as saved before, or a new one.</summary>
    public static World LoadOrCreate(string name)
    {
        World world = new World { m_name = name };
        string meta = world.GetMetaPath();
        if (File.Exists(meta))
        {
            ZPackage pkg = new ZPackage(File.ReadAllBytes(meta));
            world.m_name = pkg.ReadString();
            world.m_uid = pkg.ReadLong();
        }
        else world.m_uid = new System.Random().NextInt64(1L, long.MaxValue);
        return world;
    }

    public void SaveWorldMetaData()
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(m_name);
        pkg.Write(m_uid);
        Directory.CreateDirectory(Path.GetDirectoryName(GetMetaPath()));
        File.WriteAllBytes(GetMetaPath(), pkg.GetArray());
    }
}

/// <summary>The session: whether this end is the server, its id, and the world it runs.</summary>
public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;

    internal bool m_isServer = true;
    internal bool m_isDedicated;
    internal World m_world;
    private long m_uid;

    private void Awake()
    {
        instance = this;
        m_uid = new System.Random().NextInt64(1L, long.MaxValue);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public long GetUID() => m_uid;
    public World GetWorld() => m_world;
    public string GetWorldName() => m_world != null ? m_world.m_name : "";
    public long GetWorldUID() => m_world != null ? m_world.m_uid : 0L;

    /// <summary>The server writes its world; every end with a player writes that player's profile.</summary>
    public void SaveWorldAndPlayerProfiles()
    {
        if (m_isServer && m_world != null) m_world.SaveWorldMetaData();
        if (Game.instance != null) Game.instance.SavePlayerProfile();
    }

    /// <summary>Takes the session down: routed calls stop going anywhere.</summary>
    public void Shutdown()
    {
        OnShutdown();
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance = null;
    }

    // Filled by the part of the stand-in that carries calls between processes.
    partial void OnShutdown();
}

/// <summary>One routed call: who sent it, to whom, which method and its arguments.</summary>
public partial class RoutedRPCData
{
    public long m_msgID;
    public long m_senderPeerID;
    public long m_targetPeerID;
    public int m_methodHash;
    public ZPackage m_parameters = new ZPackage();

    public void Serialize(ZPackage pkg)
    {
        pkg.Write(m_msgID);
        pkg.Write(m_senderPeerID);
        pkg.Write(m_targetPeerID);
        pkg.Write(m_methodHash);
        pkg.Write(m_parameters);
    }

    public void Deserialize(ZPackage pkg)
    {
        m_msgID = pkg.ReadLong();
        m_senderPeerID = pkg.ReadLong();
        m_targetPeerID = pkg.ReadLong();
        m_methodHash = pkg.ReadInt();
        m_parameters = pkg.ReadPackage();
    }
}

/// <summary>Calls by name between the ends of a session; a call to this end or to everybody runs here too.</summary>
public partial class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    private readonly Dictionary<int, KeyValuePair<Delegate, Type[]>> m_functions = new Dictionary<int, KeyValuePair<Delegate, Type[]>>();
    private readonly bool m_server;
    private long m_id;
    internal long m_serverPeerID;
    private long m_rpcMsgID = 1;

    public ZRoutedRpc(bool server)
    {
        instance = this;
        m_server = server;
    }

    public void SetUID(long uid) => m_id = uid;
    public long GetServerPeerID() => m_server ? m_id : m_serverPeerID;

    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f, typeof(T));
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f, typeof(T), typeof(U));

    private void Add(string name, Delegate f, params Type[] types)
    {
        int hash = name.GetStableHashCode();
        if (m_functions.ContainsKey(hash)) throw new InvalidOperationException("RPC name conflict: " + name);
        m_functions[hash] = new KeyValuePair<Delegate, Type[]>(f, types);
    }

    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        RoutedRPCData data = new RoutedRPCData
        {
            m_msgID = m_id + m_rpcMsgID++,
            m_senderPeerID = m_id,
            m_targetPeerID = targetPeerID,
            m_methodHash = methodName.GetStableHashCode(),
        };
        foreach (object p in parameters) data.m_parameters.WriteParameter(p);
        if (targetPeerID == m_id || targetPeerID == Everybody) HandleRoutedRPC(data);
        if (targetPeerID != m_id) Forward(data);
    }

    /// <summary>Runs the handler registered for the call, with its arguments read back from their bytes.</summary>
    public void HandleRoutedRPC(RoutedRPCData data)
    {
        if (!m_functions.TryGetValue(data.m_methodHash, out KeyValuePair<Delegate, Type[]> f)) return;
        ZPackage pkg = new ZPackage(data.m_parameters.GetArray());
        object[] args = new object[f.Value.Length + 1];
        args[0] = data.m_senderPeerID;
        for (int i = 0; i < f.Value.Length; i++) args[i + 1] = pkg.ReadParameter(f.Value[i]);
        try { f.Key.DynamicInvoke(args); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
    }

    // Filled by the part of the stand-in that carries calls between processes.
    partial void Forward(RoutedRPCData data);
}
