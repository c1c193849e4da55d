// Stand-in for the game's Hud.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class Hud
{
    public static bool InRadial() { throw new System.NotImplementedException(); }
    public static bool IsPieceSelectionVisible() { throw new System.NotImplementedException(); }
}
