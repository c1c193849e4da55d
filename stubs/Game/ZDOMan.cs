// Stand-in for the game's ZDOMan.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class ZDOMan
{
    public ZDO CreateNewZDO(Vector3 position, int prefabHash) { throw new System.NotImplementedException(); }
    public void ForceSendZDO(ZDOID id) { throw new System.NotImplementedException(); }
    public void ForceSendZDO(long peerID, ZDOID id) { throw new System.NotImplementedException(); }
    public static long GetSessionID() { throw new System.NotImplementedException(); }
    public ZDO GetZDO(ZDOID id) { throw new System.NotImplementedException(); }
    public static ZDOMan instance { get; }
    public void RequestZDO(ZDOID id) { throw new System.NotImplementedException(); }
}
