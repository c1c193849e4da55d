// Stand-in for the game's Localization.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class Localization
{
    public static Localization instance { get; }
    public string Localize(string text) { throw new System.NotImplementedException(); }
}
