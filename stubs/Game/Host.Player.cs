// Stand-in host driver, player part: spawns the local player (or a player owned by another peer)
// as a networked object, and clears the player statics.
using UnityEngine;

public static partial class Host
{
    /// <summary>Driver: spawns a networked player object (ZNetView + Player, ZDO with s_playerID) at the
    /// position, makes it the local player and runs OnSpawned.</summary>
    public static Player SpawnLocalPlayer(Vector3 position, long playerId = 1L, string name = "Player")
    {
        var player = CreatePlayerObject(position, playerId, name);
        Player.m_localPlayer = player;
        player.OnSpawned();
        return player;
    }

    /// <summary>Driver: spawns a player object whose ZDO is owned by another peer (as a remote
    /// player's character appears on this machine).</summary>
    public static Player SpawnRemotePlayer(Vector3 position, long ownerPeerId, long playerId, string name = "Remote")
    {
        var player = CreatePlayerObject(position, playerId, name);
        var view = player.GetComponent<ZNetView>();
        if (view != null && view.IsValid())
            view.GetZDO().SetOwner(ownerPeerId);
        return player;
    }

    private static Player CreatePlayerObject(Vector3 position, long playerId, string name)
    {
        var go = new GameObject("Player");
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        var player = go.AddComponent<Player>();
        player.SetPlayerID(playerId, name);
        return player;
    }

    /// <summary>Driver: forgets the local player and the list of players.</summary>
    public static void ResetPlayer()
    {
        Player.m_localPlayer = null;
        Player.ClearPlayers();
    }
}
