// Stand-in for the game's CraftingStation: a workbench-like object; every live station is listed
// in Instances. Its level is 1 plus its live attached extensions; it is usable within m_useDistance
// and lets pieces that need it be built within m_rangeBuild.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public partial class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_rangeBuild = 10f;
    public float m_useDistance = 2f;
    public bool m_canRepair = true;
    public bool m_upgrader;
    public EffectList m_repairItemDoneEffects = new EffectList();
    public List<GameObject> m_attachedExtensions = new List<GameObject>();

    public static List<CraftingStation> Instances { get; } = new List<CraftingStation>();

    private void Awake() => Instances.Add(this);

    private void OnDestroy() => Instances.Remove(this);

    public int GetLevel(bool resourcesSpent = true)
    {
        int level = 1;
        foreach (GameObject extension in m_attachedExtensions)
            if (extension && extension.activeInHierarchy)
                level++;
        return level;
    }

    /// <summary>True when the station is live and enabled (roof and fire are not simulated: a
    /// station always counts as covered and lit).</summary>
    public bool CheckUsable(Player player, bool showMessage) => this && isActiveAndEnabled && player != null;

    public static bool HaveBuildStationInRange(string name, Vector3 point) => FindClosestStationInRange(name, point, 0f) != null;

    /// <summary>The nearest live station of that name whose build range (or the given range,
    /// when larger) covers the point.</summary>
    public static CraftingStation FindClosestStationInRange(string name, Vector3 point, float range)
    {
        CraftingStation best = null;
        float bestDistance = float.MaxValue;
        foreach (CraftingStation station in Instances)
        {
            if (!station || !station.isActiveAndEnabled || station.m_name != name)
                continue;
            float distance = Vector3.Distance(station.transform.position, point);
            if (distance <= Math.Max(range, station.m_rangeBuild) && distance < bestDistance)
            {
                best = station;
                bestDistance = distance;
            }
        }
        return best;
    }
}
