// Stand-in for the game's ZRoutedRpc.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class ZRoutedRpc
{
    public static ZRoutedRpc instance { get; }
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) { throw new System.NotImplementedException(); }
    public void Register<T>(string name, Action<long, T> f) { throw new System.NotImplementedException(); }
}
