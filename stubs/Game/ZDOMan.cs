// Stand-in for the game's ZDOMan: this machine's ZDO table. Creates ZDOs (ids from this session's
// uid and a counter, owned by this session), finds and destroys them, and keeps the record of what
// would cross the network: ownership changes, force-sent ZDOs, requested ZDOs, destroyed ids.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZDOMan
{
    /// <summary>One ForceSendZDO call: the peer it was sent to (0 = every peer), the ZDO and its
    /// data revision and owner at that moment.</summary>
    public readonly struct Sent
    {
        public readonly long m_peer;
        public readonly ZDOID m_id;
        public readonly uint m_dataRevision;
        public readonly long m_owner;

        public Sent(long peer, ZDOID id, uint dataRevision, long owner)
        {
            m_peer = peer;
            m_id = id;
            m_dataRevision = dataRevision;
            m_owner = owner;
        }

        public override string ToString() => "ZDO " + m_id + " -> " + m_peer + " (rev " + m_dataRevision + ", owner " + m_owner + ")";
    }

    /// <summary>One hand-over of a ZDO from one owner to another.</summary>
    public readonly struct OwnerChange
    {
        public readonly ZDOID m_id;
        public readonly long m_from;
        public readonly long m_to;

        public OwnerChange(ZDOID id, long from, long to)
        {
            m_id = id;
            m_from = from;
            m_to = to;
        }

        public override string ToString() => "ZDO " + m_id + " owner " + m_from + " -> " + m_to;
    }

    public static ZDOMan instance { get; internal set; }

    public long m_sessionID;
    private uint m_nextUid = 1;
    internal readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public readonly List<Sent> m_forceSent = new List<Sent>();
    public readonly List<OwnerChange> m_ownerChanges = new List<OwnerChange>();
    public readonly List<ZDOID> m_requested = new List<ZDOID>();
    public readonly List<ZDOID> m_destroyed = new List<ZDOID>();

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
    }

    public static long GetSessionID() => instance?.m_sessionID ?? 0L;

    /// <summary>A new ZDO with the next id of this session, owned by this session.</summary>
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id;
        do
            id = new ZDOID(m_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(id));
        ZDO zdo = CreateNewZDO(id, position, prefabHash);
        zdo.InitOwner(m_sessionID);
        return zdo;
    }

    /// <summary>A new ZDO with the given id (for one created elsewhere), with no owner yet.</summary>
    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash = 0)
    {
        if (m_objectsByID.TryGetValue(uid, out ZDO existing))
            return existing;
        var zdo = new ZDO(uid, position) { m_valid = true };
        zdo.SetPrefab(prefabHash);
        m_objectsByID[uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone())
            return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    /// <summary>Every ZDO this machine knows, in id order of creation.</summary>
    public List<ZDO> GetAllZDOs() => new List<ZDO>(m_objectsByID.Values);

    /// <summary>Destroys a ZDO this machine owns: it leaves the table, becomes invalid, and its
    /// live object (if any) is destroyed.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsValid() || !zdo.IsOwner())
            return;
        HandleDestroyedZDO(zdo.m_uid);
        m_destroyed.Add(zdo.m_uid);
    }

    /// <summary>Drops a ZDO from the table, whoever owned it (as when a destroy arrives from
    /// its owner), and destroys its live object.</summary>
    public void HandleDestroyedZDO(ZDOID id)
    {
        if (!m_objectsByID.TryGetValue(id, out ZDO zdo))
            return;
        m_objectsByID.Remove(id);
        zdo.m_valid = false;
        ZNetScene scene = ZNetScene.instance;
        if (scene)
            scene.ZDODestroyed(zdo);
    }

    /// <summary>Sends the ZDO to every peer now.</summary>
    public void ForceSendZDO(ZDOID id) => ForceSendZDO(0L, id);

    /// <summary>Sends the ZDO to the given peer now.</summary>
    public void ForceSendZDO(long peerID, ZDOID id)
    {
        ZDO zdo = GetZDO(id);
        if (zdo == null)
            return;
        m_forceSent.Add(new Sent(peerID, id, zdo.DataRevision, zdo.GetOwner()));
    }

    /// <summary>Asks the server for the ZDO (a client's request; recorded).</summary>
    public void RequestZDO(ZDOID id)
    {
        m_requested.Add(id);
    }

    internal void OwnerChanged(ZDO zdo, long from, long to)
    {
        if (zdo.IsValid())
            m_ownerChanges.Add(new OwnerChange(zdo.m_uid, from, to));
    }
}
