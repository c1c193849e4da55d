// Stand-in for the game's ZNetScene.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class ZNetScene : Object
{
    public GameObject FindInstance(ZDOID id) { throw new System.NotImplementedException(); }
    public GameObject GetPrefab(string name) { throw new System.NotImplementedException(); }
    public static ZNetScene instance { get; }
}
