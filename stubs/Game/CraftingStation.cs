// Stand-in for the game's CraftingStation.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class CraftingStation : Component
{
    public bool CheckUsable(Player player, bool showMessage) { throw new System.NotImplementedException(); }
    public int GetLevel(bool resourcesSpent) { throw new System.NotImplementedException(); }
    public static bool HaveBuildStationInRange(string name, Vector3 point) { throw new System.NotImplementedException(); }
    public static List<CraftingStation> Instances { get; }
    public bool m_canRepair;
    public string m_name;
    public EffectList m_repairItemDoneEffects;
    public bool m_upgrader;
    public float m_useDistance;
}
