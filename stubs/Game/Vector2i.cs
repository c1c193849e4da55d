// Stand-in for the game's Vector2i.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public struct Vector2i
{
    public Vector2i(int x, int y) { }
    public static bool operator ==(Vector2i v1, Vector2i v2) { throw new System.NotImplementedException(); }
    public static bool operator !=(Vector2i v1, Vector2i v2) { throw new System.NotImplementedException(); }
    public int x;
    public int y;
}
