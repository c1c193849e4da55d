// Stand-in for the game's Smelter.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class Smelter : Component
{
    public List<Smelter.ItemConversion> m_conversion;
    public ItemDrop m_fuelItem;
    public int m_maxFuel;
    public int m_maxOre;
    public partial class ItemConversion
    {
        public ItemDrop m_from;
    }
}
