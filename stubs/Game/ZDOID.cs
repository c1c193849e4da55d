// Stand-in for the game's ZDOID.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public struct ZDOID
{
    public bool IsNone() { throw new System.NotImplementedException(); }
    public static ZDOID None { get; }
    public static bool operator ==(ZDOID a, ZDOID b) { throw new System.NotImplementedException(); }
    public static bool operator !=(ZDOID a, ZDOID b) { throw new System.NotImplementedException(); }
}
