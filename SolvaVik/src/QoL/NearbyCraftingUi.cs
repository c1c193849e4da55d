/*
 * Redraws the crafting panel when the contents of nearby boxes change, checking at most every
 * quarter second while the inventory screen is open.
 */
using HarmonyLib;
using UnityEngine;

namespace SolvaVik.QoL;

internal static class NearbyCraftingUi
{
    private static readonly System.Reflection.MethodInfo UpdatePanel = AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel", [typeof(bool)]);
    private static readonly System.Reflection.FieldInfo Timer = AccessTools.Field(typeof(InventoryGui), "m_craftTimer");
    private static float nextRefresh;
    private static int lastHash;
    internal static void RefreshList(Player player)
    {
        if (Time.unscaledTime < nextRefresh || !InventoryGui.IsVisible() || InventoryGui.instance == null || !ChestCrafting.Enabled(player, out SyncedSettings synced)) return;
        nextRefresh = Time.unscaledTime + .25f;
        // Hash built from each fresh box's instance ID and from each item's name, stack, quality
        // and world level; int arithmetic wraps on overflow.
        int hash = 17;
        foreach (Container source in NearbyCraftingPreparation.Available(player, synced.CraftRange, true, false))
        {
            hash = hash * 31 + source.GetInstanceID();
            foreach (ItemDrop.ItemData item in source.GetInventory().GetAllItems())
            {
                hash = hash * 31 + item.m_shared.m_name.GetHashCode();
                hash = hash * 31 + item.m_stack;
                hash = hash * 31 + item.m_quality;
                hash = hash * 31 + item.m_worldLevel;
            }
        }
        // Redraws only while the craft timer is below zero. lastHash is not updated until then, so
        // a change seen during a craft is applied afterwards.
        if (hash != lastHash && !((float)Timer.GetValue(InventoryGui.instance) >= 0f)) { lastHash = hash; UpdatePanel.Invoke(InventoryGui.instance, [false]); }
    }
}
