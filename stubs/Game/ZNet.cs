// Stand-in for the game's ZNet.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class ZNet : Object
{
    public List<ZNetPeer> GetPeers() { throw new System.NotImplementedException(); }
    public ZNetPeer GetServerPeer() { throw new System.NotImplementedException(); }
    public DateTime GetTime() { throw new System.NotImplementedException(); }
    public long GetWorldUID() { throw new System.NotImplementedException(); }
    public static ZNet instance { get; }
    public bool IsDedicated() { throw new System.NotImplementedException(); }
    public bool IsServer() { throw new System.NotImplementedException(); }
    public static bool IsSinglePlayer { get; }
}
