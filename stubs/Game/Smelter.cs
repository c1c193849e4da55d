// Stand-in for the game's Smelter: a processing station whose fuel ("fuel", float) and ore queue
// ("queued" count, prefab names in "item0".."itemN") live in its ZDO. While its owner has ore and
// fuel (a station without a fuel item, such as a kiln, needs none) it turns the first queued ore
// into its product every m_secPerProduct seconds (time accumulated in "accTime") and drops the
// product at its output point.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class Smelter : MonoBehaviour
{
    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 20;
    public int m_maxOre = 10;
    public int m_fuelPerProduct = 2;
    public float m_secPerProduct = 30f;
    public Transform m_outputPoint;
    public List<Smelter.ItemConversion> m_conversion = new List<Smelter.ItemConversion>();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid())
            return;
        m_nview.Register<string>("AddOre", RPC_AddOre);
        m_nview.Register<bool>("AddFuel", RPC_AddFuel);
    }

    private void Update()
    {
        // Time passes here only while the owner's Update runs, one frame at a time. The game's
        // smelter instead works out the elapsed time from the world clock it saved, so it also
        // catches up on time when no owner was near.
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner())
            UpdateSmelter(Time.deltaTime);
    }

    /// <summary>Runs the owner's processing for the given seconds.</summary>
    private void UpdateSmelter(float dt)
    {
        var zdo = m_nview.GetZDO();
        if (GetQueueSize() == 0 || !HasFuel())
        {
            zdo.Set(ZDOVars.s_accTime, 0f);
            return;
        }
        float acc = zdo.GetFloat(ZDOVars.s_accTime, 0f) + dt;
        while (acc >= m_secPerProduct && GetQueueSize() > 0 && HasFuel())
        {
            acc -= m_secPerProduct;
            string ore = GetQueuedOre();
            RemoveOneOre();
            if (m_fuelItem != null)
                SetFuel(GetFuel() - m_fuelPerProduct);
            var conversion = GetItemConversion(ore);
            if (conversion != null && conversion.m_to != null)
                Produce(conversion.m_to);
        }
        zdo.Set(ZDOVars.s_accTime, acc);
    }

    private bool HasFuel() => m_fuelItem == null || GetFuel() >= m_fuelPerProduct;

    /// <summary>
    /// Each product drops into the world as soon as it is made here. The game's smelter keeps
    /// finished products counted in its ZDO and spawns them when a player empties the station.
    /// </summary>
    private void Produce(ItemDrop product)
    {
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_spawnAmount, zdo.GetInt(ZDOVars.s_spawnAmount, 0) + 1);
        var point = m_outputPoint ? m_outputPoint : transform;
        ItemDrop.DropItem(product.m_itemData, 1, point.position, point.rotation);
    }

    public Smelter.ItemConversion GetItemConversion(string itemName)
    {
        foreach (var conversion in m_conversion)
            if (conversion != null && conversion.m_from != null &&
                (conversion.m_from.gameObject.name == itemName || conversion.m_from.m_itemData?.m_shared?.m_name == itemName))
                return conversion;
        return null;
    }

    public bool IsItemAllowed(string itemName) => GetItemConversion(itemName) != null;

    public float GetFuel() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;

    private void SetFuel(float fuel)
    {
        if (m_nview && m_nview.IsValid())
            m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel);
    }

    public int GetQueueSize() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_queued, 0) : 0;

    /// <summary>The prefab name of the ore processed next, or "".</summary>
    public string GetQueuedOre() => GetQueueSize() > 0 ? m_nview.GetZDO().GetString("item0", "") : "";

    private void QueueOre(string name, bool cheated)
    {
        if (!m_nview || !m_nview.IsValid())
            return;
        var zdo = m_nview.GetZDO();
        int queued = zdo.GetInt(ZDOVars.s_queued, 0);
        zdo.Set("item" + queued, name);
        zdo.Set(ZDOVars.s_queued, queued + 1);
        if (cheated)
            zdo.Set(ZDOVars.s_cheatedQueued, true);
    }

    private void RemoveOneOre()
    {
        var zdo = m_nview.GetZDO();
        int queued = zdo.GetInt(ZDOVars.s_queued, 0);
        if (queued <= 0)
            return;
        for (int i = 1; i < queued; i++)
            zdo.Set("item" + (i - 1), zdo.GetString("item" + i, ""));
        zdo.Set("item" + (queued - 1), "");
        zdo.Set(ZDOVars.s_queued, queued - 1);
        if (queued == 1)
            zdo.Set(ZDOVars.s_cheatedQueued, false);
    }

    private void RPC_AddOre(long sender, string name)
    {
        if (m_nview.IsOwner() && IsItemAllowed(name) && GetQueueSize() < m_maxOre)
            QueueOre(name, false);
    }

    private void RPC_AddFuel(long sender, bool cheated)
    {
        if (m_nview.IsOwner())
            SetFuel(Mathf.Min(m_maxFuel, GetFuel() + 1f));
    }

    public partial class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }
}
