// Stand-in for the game's Fermenter: a barrel that ferments one item into a stack of another. The
// content (prefab name) and the start time (world time ticks) live in the ZDO. It is Empty without
// content, Exposed while not under cover (time then stands still), Ready once
// m_fermentationDuration seconds have passed and Fermenting before that; tapping a ready barrel
// drops the product at its output point.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class Fermenter : MonoBehaviour
{
    public string m_name = "Fermenter";
    public float m_fermentationDuration = 2400f;
    public Transform m_outputPoint;
    public List<Fermenter.ItemConversion> m_conversion = new List<Fermenter.ItemConversion>();

    private ZNetView m_nview;
    internal bool m_exposed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid())
            return;
        m_nview.Register<string>("AddItem", RPC_AddItem);
        m_nview.Register<bool>("Tap", RPC_Tap);
    }

    private void Update()
    {
        // While exposed, the owner moves the start time along so no fermentation time passes.
        if (!m_exposed || !m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || GetContent() == "")
            return;
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_startTime, zdo.GetLong(ZDOVars.s_startTime, 0L) + TimeSpan.FromSeconds(Time.deltaTime).Ticks);
    }

    private static DateTime Now() => ZNet.instance ? ZNet.instance.GetTime() : new DateTime(TimeSpan.FromSeconds(Time.time).Ticks);

    private string GetContent() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_content, "") : "";

    private Fermenter.Status GetStatus()
    {
        if (GetContent() == "")
            return Status.Empty;
        if (m_exposed)
            return Status.Exposed;
        return GetFermentationTime() >= m_fermentationDuration ? Status.Ready : Status.Fermenting;
    }

    /// <summary>The display name of what is fermenting, or "" when empty.</summary>
    private string GetContentName()
    {
        string content = GetContent();
        if (content == "")
            return "";
        var conversion = GetConversion(content);
        return conversion?.m_from?.m_itemData?.m_shared?.m_name ?? content;
    }

    /// <summary>Seconds fermented so far (0 when empty).</summary>
    private double GetFermentationTime()
    {
        if (GetContent() == "")
            return 0.0;
        long start = m_nview.GetZDO().GetLong(ZDOVars.s_startTime, 0L);
        return (Now() - new DateTime(Math.Max(0L, start))).TotalSeconds;
    }

    private Fermenter.ItemConversion GetConversion(string itemName)
    {
        foreach (var conversion in m_conversion)
            if (conversion != null && conversion.m_from != null &&
                (conversion.m_from.gameObject.name == itemName || conversion.m_from.m_itemData?.m_shared?.m_name == itemName))
                return conversion;
        return null;
    }

    /// <summary>Puts one of the user's items in an empty barrel (through the ZDO's owner).</summary>
    public bool AddItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!user || item == null || !m_nview || !m_nview.IsValid() || GetStatus() != Status.Empty)
            return false;
        string prefab = item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name;
        if (GetConversion(prefab) == null)
            return false;
        var inventory = user.GetInventory();
        if (inventory == null || !inventory.RemoveItem(item, 1))
            return false;
        m_nview.InvokeRPC(m_nview.GetZDO().GetOwner(), "AddItem", prefab);
        return true;
    }

    /// <summary>Taps a ready barrel.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_nview || !m_nview.IsValid() || GetStatus() != Status.Ready)
            return false;
        m_nview.InvokeRPC(m_nview.GetZDO().GetOwner(), "Tap", true);
        return true;
    }

    private void RPC_AddItem(long sender, string name)
    {
        if (!m_nview.IsOwner() || GetContent() != "" || GetConversion(name) == null)
            return;
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_content, name);
        zdo.Set(ZDOVars.s_startTime, Now().Ticks);
    }

    private void RPC_Tap(long sender, bool tap)
    {
        if (!m_nview.IsOwner() || GetStatus() != Status.Ready)
            return;
        var conversion = GetConversion(GetContent());
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_content, "");
        zdo.Set(ZDOVars.s_startTime, 0L);
        if (conversion?.m_to == null)
            return;
        var point = m_outputPoint ? m_outputPoint : transform;
        for (int i = 0; i < conversion.m_producedItems; i++)
            ItemDrop.DropItem(conversion.m_to.m_itemData, 1, point.position, point.rotation);
    }

    public enum Status
    {
        Empty,
        Fermenting,
        Exposed,
        Ready,
    }

    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }
}
