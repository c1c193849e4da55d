// Stand-in for the game's StringExtensionMethods.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public static partial class StringExtensionMethods
{
    public static int GetStableHashCode(this string str) { throw new System.NotImplementedException(); }
}
