// Stand-in for the game's ZInput.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class ZInput
{
    public static bool GetButton(string name) { throw new System.NotImplementedException(); }
    public static bool GetButtonDown(string name) { throw new System.NotImplementedException(); }
    public static void ResetButtonStatus(string name) { throw new System.NotImplementedException(); }
}
