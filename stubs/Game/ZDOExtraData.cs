// Stand-in for the game's ZDOExtraData.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public static partial class ZDOExtraData
{
    public static List<ZDOID> GetAllZDOIDsWithHash(ZDOExtraData.Type type, int hash) { throw new System.NotImplementedException(); }
    public enum Type
    {
        Long,
    }
}
