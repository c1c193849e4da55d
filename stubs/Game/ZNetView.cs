// Stand-in for the game's ZNetView.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class ZNetView : Component
{
    public void ClaimOwnership() { throw new System.NotImplementedException(); }
    public void Destroy() { throw new System.NotImplementedException(); }
    public ZDO GetZDO() { throw new System.NotImplementedException(); }
    public void InvokeRPC(long targetID, string method, params object[] parameters) { throw new System.NotImplementedException(); }
    public bool IsOwner() { throw new System.NotImplementedException(); }
    public bool IsValid() { throw new System.NotImplementedException(); }
    public ZDO.ObjectType m_type;
    public void Register<T>(string name, Action<long, T> f) { throw new System.NotImplementedException(); }
}
