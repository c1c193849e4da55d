// Stand-in for the game's SEMan.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class SEMan
{
    public void AddStatusEffect(StatusEffect statusEffect) { throw new System.NotImplementedException(); }
    public bool HaveStatusEffect(int nameHash) { throw new System.NotImplementedException(); }
    public void RemoveStatusEffect(int nameHash, bool quiet) { throw new System.NotImplementedException(); }
}
