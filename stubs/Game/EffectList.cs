// Stand-in for the game's EffectList.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class EffectList
{
    public void Create(Vector3 basePos, Quaternion baseRot) { throw new System.NotImplementedException(); }
}
