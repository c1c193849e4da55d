// Stand-in for the game's Character.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class Character : Component
{
    public Vector3 GetCenterPoint() { throw new System.NotImplementedException(); }
    public SEMan GetSEMan() { throw new System.NotImplementedException(); }
    public ZDOID GetZDOID() { throw new System.NotImplementedException(); }
    public bool IsDead() { throw new System.NotImplementedException(); }
    public bool IsTeleporting() { throw new System.NotImplementedException(); }
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, object arg3 = null) { throw new System.NotImplementedException(); }
}
