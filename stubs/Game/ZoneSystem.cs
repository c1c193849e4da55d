// Stand-in for the game's ZoneSystem.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class ZoneSystem
{
    public bool GetGlobalKey(GlobalKeys key) { throw new System.NotImplementedException(); }
    public bool GetGlobalKey(string name) { throw new System.NotImplementedException(); }
    public float GetGroundHeight(Vector3 p) { throw new System.NotImplementedException(); }
    public static ZoneSystem instance { get; }
}
