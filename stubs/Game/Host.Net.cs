// Stand-in host driver, network part (one process): start an offline world, a server or a client;
// add and remove peers; deliver RPCs as if from a peer; read and clear the outbox of calls
// addressed to other machines; register networked prefabs; create ZDOs that other machines own;
// tear everything down.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public static partial class Host
{
    /// <summary>Driver: starts offline (single-player) play: a server that accepts no connections.</summary>
    public static ZNet StartOffline(long localUid = 1L, bool keepZDOs = false) =>
        StartSession(localUid, server: true, dedicated: false, open: false, keepZDOs);

    /// <summary>Driver: starts a server, dedicated (no local player) or hosting.</summary>
    public static ZNet StartServer(bool dedicated, long localUid = 1L, bool keepZDOs = false) =>
        StartSession(localUid, server: true, dedicated, open: true, keepZDOs);

    /// <summary>Driver: starts a client connected to the server peer with the given uid.</summary>
    public static ZNet StartClient(long serverPeerId, long localUid = 2L, bool keepZDOs = false)
    {
        ZNet net = StartSession(localUid, server: false, dedicated: false, open: false, keepZDOs);
        net.AddPeer(new ZNetPeer(serverPeerId, "Server", server: true));
        return net;
    }

    /// <summary>Driver: connects a peer (a client on a server) and returns it.</summary>
    public static ZNetPeer AddPeer(long uid, string playerName = "", ZDOID characterID = default)
    {
        ZNet net = RequireNet();
        var peer = new ZNetPeer(uid, playerName, server: false) { m_characterID = characterID };
        net.AddPeer(peer);
        return peer;
    }

    /// <summary>Driver: disconnects a peer; true if it was connected.</summary>
    public static bool RemovePeer(long uid) => RequireNet().RemovePeer(uid);

    /// <summary>Driver: runs a routed RPC on this machine as if sent by the given peer.</summary>
    public static void Deliver(long sender, string rpcName, params object[] args) =>
        RequireRpc().HandleRoutedRPC(sender, ZDOID.None, rpcName, args ?? Array.Empty<object>());

    /// <summary>Driver: runs a network object's RPC on this machine as if sent by the given peer.</summary>
    public static void DeliverToObject(long sender, ZDOID target, string rpcName, params object[] args) =>
        RequireRpc().HandleRoutedRPC(sender, target, rpcName, args ?? Array.Empty<object>());

    /// <summary>Driver: every recorded call addressed to another machine, oldest first.</summary>
    public static IReadOnlyList<ZRoutedRpc.Call> Outbox => ZRoutedRpc.s_outbox.AsReadOnly();

    /// <summary>Driver: forgets the recorded calls.</summary>
    public static void ClearOutbox() => ZRoutedRpc.s_outbox.Clear();

    /// <summary>Driver: a new, registered prefab with the given components, built under the
    /// inactive prefab holder so none of them wakes until the prefab is instantiated.</summary>
    public static GameObject NewPrefab(string name, params Type[] components)
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(ZNetScene.PrefabHolder(), false);
        foreach (Type type in components)
            prefab.AddComponent(type);
        ZNetScene.AddPrefab(prefab);
        return prefab;
    }

    /// <summary>Driver: a ZDO created and owned by another machine, as this one receives it.</summary>
    public static ZDO AddRemoteZDO(long owner, string prefabName, Vector3 position)
    {
        ZDOMan man = ZDOMan.instance ?? throw new InvalidOperationException("No network session: call StartOffline/StartServer/StartClient first.");
        uint id = 1;
        while (man.GetZDO(new ZDOID(owner, id)) != null)
            id++;
        ZDO zdo = man.CreateNewZDO(new ZDOID(owner, id), position, prefabName.GetStableHashCode());
        zdo.SetOwner(owner);
        return zdo;
    }

    /// <summary>Driver: ends the session and clears all networking state, prefabs and global keys.</summary>
    public static void ResetNet()
    {
        if (ZNetScene.instance)
            ZNetScene.instance.DestroyAllInstances();
        if (ZNet.instance)
            Object.DestroyImmediate(ZNet.instance.gameObject);
        if (ZNetScene.instance)
            Object.DestroyImmediate(ZNetScene.instance.gameObject);
        ZNetScene.ClearPrefabs();
        ZNet.instance = null;
        ZNetScene.instance = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
        ZRoutedRpc.s_outbox.Clear();
        ZoneSystem.instance = null;
        ZNetView.s_initZDO = null;
        Game.m_worldLevel = 0;
    }

    private static ZNet StartSession(long localUid, bool server, bool dedicated, bool open, bool keepZDOs)
    {
        if (localUid == 0L)
            throw new ArgumentException("The local uid must not be 0 (0 addresses everybody).", nameof(localUid));
        if (!keepZDOs && ZNetScene.instance)
            ZNetScene.instance.DestroyAllInstances();
        if (ZNet.instance)
            Object.DestroyImmediate(ZNet.instance.gameObject);
        if (keepZDOs && ZDOMan.instance != null)
            ZDOMan.instance.m_sessionID = localUid;
        else
            ZDOMan.instance = new ZDOMan(localUid);
        if (!ZNetScene.instance)
            ZNetScene.instance = new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        if (ZoneSystem.instance == null)
            ZoneSystem.instance = new ZoneSystem();
        ZRoutedRpc.instance = new ZRoutedRpc();
        ZNet net = new GameObject("_ZNet").AddComponent<ZNet>();
        net.m_uid = localUid;
        net.m_isServer = server;
        net.m_isDedicated = server && dedicated;
        net.m_openServer = open;
        ZNet.instance = net;
        return net;
    }

    private static ZNet RequireNet() =>
        ZNet.instance ? ZNet.instance : throw new InvalidOperationException("No network session: call StartOffline/StartServer/StartClient first.");

    private static ZRoutedRpc RequireRpc() =>
        ZRoutedRpc.instance ?? throw new InvalidOperationException("No network session: call StartOffline/StartServer/StartClient first.");
}
