// Stand-in for the game's ZNet: the network session of this machine -- offline (single player),
// a server (dedicated or hosting) or a client of one server -- with this machine's uid, the list
// of connected peers, the world's uid, and the network clock.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNet : MonoBehaviour
{
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    internal bool m_isServer;
    internal bool m_isDedicated;
    internal bool m_openServer;
    internal long m_uid;
    public long m_worldUID = 1L;
    /// <summary>Network time in seconds at Time.time == 0; GetTime is this plus Time.time.</summary>
    public double m_netTimeOffset;

    public static ZNet instance { get; internal set; }

    /// <summary>Offline play: a server that accepts no connections.</summary>
    public static bool IsSinglePlayer => instance && instance.m_isServer && !instance.m_openServer;

    public List<ZNetPeer> GetPeers() => m_peers;

    /// <summary>On a client, the peer that is the server; null on a server or offline.</summary>
    public ZNetPeer GetServerPeer()
    {
        if (m_isServer)
            return null;
        return m_peers.Find(p => p.m_server);
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public long GetUID() => m_uid;
    public long GetWorldUID() => m_worldUID;

    public double GetTimeSeconds() => m_netTimeOffset + Time.time;

    public DateTime GetTime() => new DateTime((long)(GetTimeSeconds() * TimeSpan.TicksPerSecond));

    public void SetNetTime(double seconds) => m_netTimeOffset = seconds - Time.time;

    internal void AddPeer(ZNetPeer peer)
    {
        m_peers.RemoveAll(p => p.m_uid == peer.m_uid);
        m_peers.Add(peer);
    }

    internal bool RemovePeer(long uid) => m_peers.RemoveAll(p => p.m_uid == uid) > 0;
}
