// Stand-in for the game's StatusEffect.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class StatusEffect : Object
{
    public int NameHash() { throw new System.NotImplementedException(); }
}
