// Stand-in of the game's network objects (ZDO, ZDOMan, ZNet, ZNetPeer, ZNetView): each networked object
// keeps its state in a ZDO with an owner; this stand-in runs as the only peer of a local game.
using System.Collections.Generic;
using UnityEngine;

/// <summary>A networked object's stored state and its owning peer.</summary>
public class ZDO
{
    long owner;
    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    public bool IsOwner() => owner == ZDOMan.GetSessionID();
}

public class ZDOMan
{
    static readonly long session = 1 + System.Environment.ProcessId;
    public static long GetSessionID() => session;
}

public class ZNetPeer
{
    public long m_uid;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>The other peers connected to this game.</summary>
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    void Awake() => instance = this;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
}

public class ZNetView : MonoBehaviour
{
    ZDO zdo = new ZDO();
    void Awake() => zdo.SetOwner(ZDOMan.GetSessionID());
    public bool IsValid() => zdo != null;
    public ZDO GetZDO() => zdo;
    public bool IsOwner() => zdo != null && zdo.IsOwner();
    public void ClaimOwnership() { if (zdo != null) zdo.SetOwner(ZDOMan.GetSessionID()); }
}
