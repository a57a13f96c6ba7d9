// Stand-in for the game's own global types (not the game): networking (ZNet, ZNetView, ZDO, ZPackage,
// ZRoutedRpc) working in one process, written from how the plug-in uses them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public struct ZDOID
{
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public override string ToString() { return UserID + ":" + ID; }
}

/// <summary>A networked object's key/value store.</summary>
public class ZDO
{
    private static uint s_nextId = 1;
    public ZDOID m_uid = new ZDOID(ZNet.GetUID(), s_nextId++);
    private long m_owner = ZNet.GetUID();
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    public void Set(string name, bool value) { m_values[name] = value; }
    public void Set(string name, int value) { m_values[name] = value; }
    public void Set(string name, long value) { m_values[name] = value; }
    public void Set(string name, float value) { m_values[name] = value; }
    public void Set(string name, string value) { m_values[name] = value; }
    private T Get<T>(string name, T defaultValue) { return m_values.TryGetValue(name, out object v) && v is T t ? t : defaultValue; }
    public bool GetBool(string name, bool defaultValue = false) { return Get(name, defaultValue); }
    public int GetInt(string name, int defaultValue = 0) { return Get(name, defaultValue); }
    public long GetLong(string name, long defaultValue = 0) { return Get(name, defaultValue); }
    public float GetFloat(string name, float defaultValue = 0f) { return Get(name, defaultValue); }
    public string GetString(string name, string defaultValue = "") { return Get(name, defaultValue); }
    public long GetOwner() { return m_owner; }
    public void SetOwner(long uid) { m_owner = uid; }
    public bool IsOwner() { return m_owner == ZNet.GetUID(); }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private void Awake() { m_zdo = new ZDO(); }
    protected override void OnCloned() { m_zdo = new ZDO(); }

    public bool IsValid() { return m_zdo != null; }
    public ZDO GetZDO() { return m_zdo; }
    public bool IsOwner() { return m_zdo != null && m_zdo.IsOwner(); }
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.SetOwner(ZNet.GetUID()); }
    /// <summary>Drops the ZDO and destroys the object.</summary>
    public void Destroy() { m_zdo = null; UnityEngine.Object.Destroy(gameObject); }
}

/// <summary>A byte buffer that values are written into and read back from in the same order.</summary>
public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }
    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }

    public void Write(int data) { m_writer.Write(data); }
    public void Write(uint data) { m_writer.Write(data); }
    public void Write(long data) { m_writer.Write(data); }
    public void Write(float data) { m_writer.Write(data); }
    public void Write(double data) { m_writer.Write(data); }
    public void Write(bool data) { m_writer.Write(data); }
    public void Write(string data) { m_writer.Write(data ?? ""); }
    public void Write(byte[] data) { m_writer.Write(data.Length); m_writer.Write(data); }
    public void Write(ZPackage pkg) { Write(pkg.GetArray()); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }

    public int ReadInt() { return m_reader.ReadInt32(); }
    public uint ReadUInt() { return m_reader.ReadUInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public float ReadSingle() { return m_reader.ReadSingle(); }
    public double ReadDouble() { return m_reader.ReadDouble(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public string ReadString() { return m_reader.ReadString(); }
    public byte[] ReadByteArray() { return m_reader.ReadBytes(m_reader.ReadInt32()); }
    public ZPackage ReadPackage() { return new ZPackage(ReadByteArray()); }
    public Vector3 ReadVector3() { return new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle()); }

    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public string GetBase64() { return Convert.ToBase64String(GetArray()); }
    public void SetPos(int pos) { m_stream.Position = pos; }
    public int GetPos() { return (int)m_stream.Position; }
    public int Size() { return (int)m_stream.Length; }

    /// <summary>Writes one RPC argument by its runtime type.</summary>
    public void WriteObject(object o)
    {
        switch (o)
        {
            case int i: Write(i); break;
            case long l: Write(l); break;
            case float f: Write(f); break;
            case double d: Write(d); break;
            case bool b: Write(b); break;
            case string s: Write(s); break;
            case ZPackage p: Write(p); break;
            case byte[] a: Write(a); break;
            case Vector3 v: Write(v); break;
            default: throw new ArgumentException("ZPackage cannot write " + (o == null ? "null" : o.GetType().Name));
        }
    }
    /// <summary>Reads one RPC argument of the given type.</summary>
    public object ReadObject(Type t)
    {
        if (t == typeof(int)) return ReadInt();
        if (t == typeof(long)) return ReadLong();
        if (t == typeof(float)) return ReadSingle();
        if (t == typeof(double)) return ReadDouble();
        if (t == typeof(bool)) return ReadBool();
        if (t == typeof(string)) return ReadString();
        if (t == typeof(ZPackage)) return ReadPackage();
        if (t == typeof(byte[])) return ReadByteArray();
        if (t == typeof(Vector3)) return ReadVector3();
        throw new ArgumentException("ZPackage cannot read " + t.Name);
    }
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public ZNetPeer(long uid, string name) { m_uid = uid; m_playerName = name; }
}

public class ZNet : MonoBehaviour
{
    public struct CrossNetworkUserInfo { public string m_id; public string m_displayName; }
    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public CrossNetworkUserInfo m_userInfo;
        public Vector3 m_position;
    }

    public static ZNet instance;
    private static long m_uid = 1;
    public static long GetUID() { return m_uid; }
    public static void SetUID(long uid) { m_uid = uid; }

    public bool m_isServer = true;
    public ZNetPeer m_serverPeer;
    public readonly List<PlayerInfo> m_players = new List<PlayerInfo>();
    public readonly HashSet<string> m_adminList = new HashSet<string>();
    public string m_localUserId = "";

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool IsServer() { return m_isServer; }
    public ZNetPeer GetServerPeer() { return m_isServer ? null : m_serverPeer; }
    public List<PlayerInfo> GetPlayerList() { return m_players; }
    public bool PlayerIsAdmin(string userId) { return m_adminList.Contains(userId); }
    public bool LocalPlayerIsAdminOrHost() { return m_isServer || m_adminList.Contains(m_localUserId); }
}

/// <summary>
/// Routed RPCs delivered in process: a call runs the handler registered under its name on each
/// targeted peer, with that peer made current while it runs. With no peers added, the game itself
/// is the only peer.
/// </summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    /// <summary>One game on the network: its id, its ZNet and its local player.</summary>
    public class Peer
    {
        public long m_uid;
        public ZNet m_znet;
        public Player m_player;

        /// <summary>Runs <paramref name="action"/> as this peer, then puts the caller's game back.</summary>
        public void Run(Action action)
        {
            long uid = ZNet.GetUID();
            ZNet net = ZNet.instance;
            Player player = Player.m_localPlayer;
            ZNet.SetUID(m_uid); ZNet.instance = m_znet; Player.m_localPlayer = m_player;
            try { action(); }
            finally { ZNet.SetUID(uid); ZNet.instance = net; Player.m_localPlayer = player; }
        }
    }

    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();
    public readonly List<Peer> m_peers = new List<Peer>();
    /// <summary>Every routed call (target, method), newest last.</summary>
    public readonly List<KeyValuePair<long, string>> Sent = new List<KeyValuePair<long, string>>();

    /// <summary>
    /// The server flag is ignored here, while the game's ZRoutedRpc keeps it because the server
    /// forwards calls between clients.
    /// </summary>
    public ZRoutedRpc(bool server) { instance = this; }

    public void Register(string name, Action<long> f) { m_functions[name] = (s, p) => f(s); }
    public void Register<T>(string name, Action<long, T> f) { m_functions[name] = (s, p) => f(s, (T)p.ReadObject(typeof(T))); }
    public void Register<T, U>(string name, Action<long, T, U> f) { m_functions[name] = (s, p) => f(s, (T)p.ReadObject(typeof(T)), (U)p.ReadObject(typeof(U))); }
    public void Register(string name, Action<long, ZPackage> f) { m_functions[name] = f; }

    public void InvokeRoutedRPC(string methodName, params object[] parameters) { InvokeRoutedRPC(Everybody, methodName, parameters); }

    /// <summary>Serialises the arguments and hands them to each targeted peer's handler as coming from the current peer.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        Sent.Add(new KeyValuePair<long, string>(targetPeerID, methodName));
        if (!m_functions.TryGetValue(methodName, out Action<long, ZPackage> f)) return;
        long sender = ZNet.GetUID();
        // Each targeted handler runs at once, inside this call and in this process, while the game
        // serialises the call and sends it over the network, so other peers handle it later. With
        // no peers added, a target other than the caller's own id reaches no handler, though the
        // call is still recorded in Sent.
        IEnumerable<Peer> peers = m_peers.Count > 0 ? m_peers
            : new List<Peer> { new Peer { m_uid = sender, m_znet = ZNet.instance, m_player = Player.m_localPlayer } };
        foreach (Peer peer in peers.Where(p => targetPeerID == Everybody || p.m_uid == targetPeerID))
        {
            ZPackage pkg = new ZPackage();
            foreach (object o in parameters) pkg.WriteObject(o);
            pkg.SetPos(0);
            peer.Run(() => f(sender, pkg));
        }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<string, GameObject> m_namedPrefabs = new Dictionary<string, GameObject>();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject p in m_prefabs) if (p != null) m_namedPrefabs[p.name] = p;
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    public void AddPrefab(GameObject prefab) { m_prefabs.Add(prefab); m_namedPrefabs[prefab.name] = prefab; }
    public GameObject GetPrefab(string name)
    {
        if (m_namedPrefabs.TryGetValue(name, out GameObject p)) return p;
        // Item prefabs are network objects too: the scene knows the ObjectDB's items by name.
        return m_prefabs.FirstOrDefault(g => g != null && g.name == name) ?? ObjectDB.instance?.GetItemPrefab(name);
    }
}
