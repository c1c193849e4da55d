// Stand-in for the game's Console.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class Console
{
    public static bool IsVisible() { throw new System.NotImplementedException(); }
}
