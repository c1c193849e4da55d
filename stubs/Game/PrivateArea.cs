// Stand-in for the game's PrivateArea.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class PrivateArea : Component
{
    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck) { throw new System.NotImplementedException(); }
}
