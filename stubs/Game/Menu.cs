// Stand-in for the game's Menu.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class Menu
{
    public static bool IsVisible() { throw new System.NotImplementedException(); }
}
