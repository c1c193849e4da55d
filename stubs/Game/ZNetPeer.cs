// Stand-in for the game's ZNetPeer: a connected machine as this one sees it -- its uid, player
// name, character ZDO, whether it is the server, and whether its handshake is done (IsReady).
using System;
using UnityEngine;

public partial class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";
    public bool m_server;
    public bool m_ready = true;

    public ZNetPeer()
    {
    }

    public ZNetPeer(long uid, string playerName, bool server)
    {
        m_uid = uid;
        m_playerName = playerName ?? "";
        m_server = server;
    }

    public bool IsReady() => m_ready && m_uid != 0L;

    public override string ToString() => "peer " + m_uid + " (" + m_playerName + ")";
}
