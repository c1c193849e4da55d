// Stand-in for the game's InventoryGrid.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class InventoryGrid : Component
{
    public Inventory GetInventory() { throw new System.NotImplementedException(); }
    public float m_elementSpace;
    public RectTransform m_gridRoot;
}
