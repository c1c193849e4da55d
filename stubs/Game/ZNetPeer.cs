// Stand-in for the game's ZNetPeer.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class ZNetPeer
{
    public bool IsReady() { throw new System.NotImplementedException(); }
    public ZDOID m_characterID;
    public string m_playerName;
    public long m_uid;
}
