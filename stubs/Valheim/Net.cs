// Stand-in of the game's network layer (ZDO, ZDOID, ZDOMan, ZNet, ZNetPeer, ZNetView, ZNetScene): every
// networked object keeps its state in a ZDO with an owner, and ZNetScene makes objects from prefabs by
// name. This stand-in runs as the server of a local game; no zone streaming: instances stay loaded. The
// server saves the world (its ZDOs, global keys, zones and terrain edits) to one file and loads it at start.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The game's id of a ZDO: the creating peer and a running number.</summary>
public struct ZDOID
{
    public long UserID;
    public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public static ZDOID None => default;
    public bool IsNone() => UserID == 0 && ID == 0;
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public override bool Equals(object o) => o is ZDOID z && z == this;
    public override int GetHashCode() => (int)ID ^ UserID.GetHashCode();
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>A networked object's stored state: values by key hash, position, rotation, prefab and owner.</summary>
public class ZDO
{
    public ZDOID m_uid;
    internal int prefab;
    internal bool valid = true;
    long owner;
    Vector3 position;
    Quaternion rotation = Quaternion.identity;
    readonly Dictionary<int, object> values = new Dictionary<int, object>();

    public bool IsValid() => valid;
    public int GetPrefab() => prefab;
    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    public bool IsOwner() => owner == ZDOMan.GetSessionID();
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 p) => position = p;
    public Quaternion GetRotation() => rotation;
    public void SetRotation(Quaternion r) => rotation = r;

    public void Set(string key, bool v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, int v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, float v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, long v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, string v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, Vector3 v) => Set(key.GetStableHashCode(), v);
    public void Set(int hash, bool v) => values[hash] = v;
    public void Set(int hash, int v) => values[hash] = v;
    public void Set(int hash, float v) => values[hash] = v;
    public void Set(int hash, long v) => values[hash] = v;
    public void Set(int hash, string v) => values[hash] = v;
    public void Set(int hash, Vector3 v) => values[hash] = v;

    T Get<T>(int hash, T def) => values.TryGetValue(hash, out var v) && v is T t ? t : def;
    public bool GetBool(string key, bool def = false) => Get(key.GetStableHashCode(), def);
    public int GetInt(string key, int def = 0) => Get(key.GetStableHashCode(), def);
    public float GetFloat(string key, float def = 0f) => Get(key.GetStableHashCode(), def);
    public long GetLong(string key, long def = 0L) => Get(key.GetStableHashCode(), def);
    public string GetString(string key, string def = "") => Get(key.GetStableHashCode(), def);
    public Vector3 GetVec3(string key, Vector3 def) => Get(key.GetStableHashCode(), def);
    public bool GetBool(int hash, bool def = false) => Get(hash, def);
    public int GetInt(int hash, int def = 0) => Get(hash, def);
    public float GetFloat(int hash, float def = 0f) => Get(hash, def);
    public long GetLong(int hash, long def = 0L) => Get(hash, def);

    internal void Save(BinaryWriter w)
    {
        w.Write(m_uid.UserID); w.Write(m_uid.ID); w.Write(prefab); w.Write(owner);
        w.Write(position.x); w.Write(position.y); w.Write(position.z);
        w.Write(rotation.x); w.Write(rotation.y); w.Write(rotation.z); w.Write(rotation.w);
        w.Write(values.Count);
        foreach (var kv in values)
        {
            w.Write(kv.Key);
            switch (kv.Value)
            {
                case bool b: w.Write((byte)0); w.Write(b); break;
                case int i: w.Write((byte)1); w.Write(i); break;
                case float f: w.Write((byte)2); w.Write(f); break;
                case long l: w.Write((byte)3); w.Write(l); break;
                case string s: w.Write((byte)4); w.Write(s); break;
                case Vector3 v: w.Write((byte)5); w.Write(v.x); w.Write(v.y); w.Write(v.z); break;
            }
        }
    }

    internal static ZDO Load(BinaryReader r)
    {
        var z = new ZDO { m_uid = new ZDOID(r.ReadInt64(), r.ReadUInt32()), prefab = r.ReadInt32(), owner = r.ReadInt64() };
        z.position = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        z.rotation = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        for (int n = r.ReadInt32(); n > 0; n--)
        {
            int hash = r.ReadInt32();
            byte type = r.ReadByte();
            z.values[hash] = type switch
            {
                0 => r.ReadBoolean(), 1 => r.ReadInt32(), 2 => r.ReadSingle(), 3 => r.ReadInt64(), 4 => r.ReadString(),
                _ => (object)new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
            };
        }
        return z;
    }
}

/// <summary>All ZDOs of the world by id.</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    /// <summary>This peer's id; a local game has one peer, so it is the same each run.</summary>
    const long session = 1;
    uint next;
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public static long GetSessionID() => session;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var z = new ZDO { m_uid = new ZDOID(session, ++next), prefab = prefab };
        z.SetPosition(position);
        z.SetOwner(session);
        m_objectsByID[z.m_uid] = z;
        return z;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out var z) ? z : null;

    /// <summary>Adds the ZDOs of a prefab to list, from index on; true once every one is read (here in one call).</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> list, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        foreach (var z in m_objectsByID.Values) if (z.prefab == hash) list.Add(z);
        index = m_objectsByID.Count;
        return true;
    }

    internal List<ZDO> All() => new List<ZDO>(m_objectsByID.Values);

    /// <summary>The world's objects; players' characters are not part of the world and stay out.</summary>
    internal void Save(BinaryWriter w)
    {
        var zdos = All().FindAll(z => z.prefab != "Player".GetStableHashCode());
        w.Write(next);
        w.Write(zdos.Count);
        foreach (var z in zdos) z.Save(w);
    }

    internal void Load(BinaryReader r)
    {
        next = r.ReadUInt32();
        for (int n = r.ReadInt32(); n > 0; n--)
        {
            var z = ZDO.Load(r);
            m_objectsByID[z.m_uid] = z;
        }
    }

    /// <summary>Removes a ZDO; its object, if loaded, goes with it.</summary>
    public void DestroyZDO(ZDO z)
    {
        if (z == null || !m_objectsByID.Remove(z.m_uid)) return;
        z.valid = false;
        var nv = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
        if (nv != null) Object.Destroy(nv.gameObject);
    }
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
}

/// <summary>The game's session: the local server and the peers connected to it.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>The world the start menu chose; the server loads and saves it.</summary>
    public static World m_world;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public bool m_isServer = true;

    public class PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
    }

    void Awake()
    {
        instance = this;
        if (ZDOMan.instance == null) ZDOMan.instance = new ZDOMan();
    }

    /// <summary>The server loads its world's saved state, and the objects of its ZDOs are made.</summary>
    void Start()
    {
        if (!m_isServer || m_world == null || !File.Exists(m_world.GetDBPath())) return;
        using (var r = new BinaryReader(File.OpenRead(m_world.GetDBPath())))
        {
            ZDOMan.instance.Load(r);
            ZoneSystem.instance.Load(r);
            Heightmap.Terrain.Load(r);
        }
        ZNetScene.instance.CreateObjects();
    }

    /// <summary>The server writes its world's state to the world's file.</summary>
    public void SaveWorld()
    {
        if (!m_isServer || m_world == null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(m_world.GetDBPath()));
        using (var w = new BinaryWriter(File.Create(m_world.GetDBPath())))
        {
            ZDOMan.instance.Save(w);
            ZoneSystem.instance.Save(w);
            Heightmap.Terrain.Save(w);
        }
    }

    public bool IsServer() => m_isServer;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);

    /// <summary>The players in the game, with their characters' ZDO ids.</summary>
    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        foreach (var p in Object.FindObjectsByType<Player>(FindObjectsSortMode.None))
        {
            var nv = p.GetComponent<ZNetView>();
            list.Add(new PlayerInfo { m_name = p.GetPlayerName(), m_characterID = nv != null && nv.IsValid() ? nv.GetZDO().m_uid : ZDOID.None });
        }
        return list;
    }
}

/// <summary>The link of a GameObject to its ZDO: a fresh instance makes a ZDO of its prefab at its place.</summary>
[DefaultExecutionOrder(-1000)]
public class ZNetView : MonoBehaviour
{
    /// <summary>Set while ZNetScene makes an object for an existing ZDO.</summary>
    internal static ZDO loading;
    /// <summary>While set, new objects get no ZDO (previews and ghosts).</summary>
    public static bool m_forceDisableInit;
    ZDO zdo;

    void Awake()
    {
        if (m_forceDisableInit) return;
        if (ZDOMan.instance == null) ZDOMan.instance = new ZDOMan();
        string prefab = name.EndsWith("(Clone)") ? name.Substring(0, name.Length - 7) : name;
        if (loading != null) transform.SetPositionAndRotation(loading.GetPosition(), loading.GetRotation());
        zdo = loading ?? ZDOMan.instance.CreateNewZDO(transform.position, prefab.GetStableHashCode());
        loading = null;
        zdo.SetRotation(transform.rotation);
        ZNetScene.instances[zdo] = this;
    }

    void OnDestroy()
    {
        if (zdo != null && ZNetScene.instances.TryGetValue(zdo, out var v) && v == this) ZNetScene.instances.Remove(zdo);
    }

    public bool IsValid() => zdo != null && zdo.IsValid();
    public ZDO GetZDO() => zdo;
    public bool IsOwner() => zdo != null && zdo.IsOwner();
    public void ClaimOwnership() { if (zdo != null) zdo.SetOwner(ZDOMan.GetSessionID()); }
}

/// <summary>The game's prefabs by name, and the live objects of the ZDOs.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    internal static readonly Dictionary<ZDO, ZNetView> instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        Prefabs.Register(this);
        Characters.Register(this);
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var p) ? p : null;

    public ZNetView FindInstance(ZDO z) => z != null && instances.TryGetValue(z, out var nv) && nv != null ? nv : null;

    /// <summary>Makes the object of a stored ZDO from its prefab, as the game does when its zone loads
    /// (zones stay loaded here, so the host calls it).</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        var prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.loading = zdo;
        var go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.loading = null;
        return go;
    }

    /// <summary>Makes the objects of every ZDO that has none, as the game does for the zones around a player.</summary>
    public void CreateObjects()
    {
        foreach (var z in ZDOMan.instance.All()) if (FindInstance(z) == null) CreateObject(z);
    }

    /// <summary>Destroys an object and its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        var nv = go != null ? go.GetComponent<ZNetView>() : null;
        if (nv != null && nv.GetZDO() != null) ZDOMan.instance.DestroyZDO(nv.GetZDO());
        Object.Destroy(go);
    }

    public bool OutsideActiveArea(Vector3 p) => ZoneSystem.instance != null && !ZoneSystem.instance.IsZoneLoaded(p);

    /// <summary>The owners' objects write where they are into their ZDOs.</summary>
    void LateUpdate()
    {
        foreach (var kv in instances)
            if (kv.Value != null && kv.Key.IsOwner())
            {
                kv.Key.SetPosition(kv.Value.transform.position);
                kv.Key.SetRotation(kv.Value.transform.rotation);
            }
    }
}

public static class StringExtensionMethods
{
    /// <summary>A hash of the string that is the same in every run (FNV-1a).</summary>
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in s) h = (h ^ c) * 16777619;
            return (int)h;
        }
    }
}
