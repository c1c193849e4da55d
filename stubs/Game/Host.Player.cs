// Stand-in host driver, player part: spawns the local player (or a player owned by another peer)
// as a networked object with its model (a "Visual" child), and clears the player statics.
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
        AddVisual(go);
        go.AddComponent<ZNetView>();
        var player = go.AddComponent<Player>();
        player.SetPlayerID(playerId, name);
        return player;
    }

    /// <summary>The player's model, as the game's player prefab has it: a "Visual" child holding the
    /// body, a skinned mesh of a 0.6 x 1.8 x 0.4 m box standing on the player's position.</summary>
    private static void AddVisual(GameObject player)
    {
        var visual = new GameObject("Visual");
        visual.transform.SetParent(player.transform, false);
        var body = new GameObject("body");
        body.transform.SetParent(visual.transform, false);
        var corners = new Vector3[8];
        for (int i = 0; i < 8; i++)
            corners[i] = new Vector3((i & 1) == 0 ? -0.3f : 0.3f, (i & 2) == 0 ? 0f : 1.8f, (i & 4) == 0 ? -0.2f : 0.2f);
        body.AddComponent<SkinnedMeshRenderer>().sharedMesh = new Mesh { name = "body", vertices = corners };
    }

    /// <summary>Driver: forgets the local player and the list of players.</summary>
    public static void ResetPlayer()
    {
        Player.m_localPlayer = null;
        Player.ClearPlayers();
    }
}
