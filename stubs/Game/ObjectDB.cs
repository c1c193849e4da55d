// Stand-in for the game's ObjectDB.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class ObjectDB : Object
{
    public GameObject GetItemPrefab(int hash) { throw new System.NotImplementedException(); }
    public GameObject GetItemPrefab(string name) { throw new System.NotImplementedException(); }
    public Recipe GetRecipe(ItemDrop.ItemData item) { throw new System.NotImplementedException(); }
    public static ObjectDB instance { get; }
}
