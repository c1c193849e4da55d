// Stand-in for the game's DLCMan.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class DLCMan
{
    public static DLCMan instance { get; }
    public bool IsDLCInstalled(string name) { throw new System.NotImplementedException(); }
}
