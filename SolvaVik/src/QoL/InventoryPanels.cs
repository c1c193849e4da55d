/*
 * Before InventoryGui.SetInventorySize runs, a Harmony prefix swaps its row count for
 * StandaloneInventory.NormalRows of the local player's inventory, but only while
 * StandaloneInventory is active and the call is on InventoryGui.instance.
 */
namespace SolvaVik.QoL;

using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

internal static class InventoryPanelSizing
{
    internal static void Apply(InventoryGui gui, ref int visibleRows)
    {
        if (!StandaloneInventory.Active || gui == null || gui != InventoryGui.instance)
            return;

        Player player = Player.m_localPlayer;
        Inventory inventory = player == null ? null : player.GetInventory();
        if (!StandaloneInventory.IsPlayerInventory(inventory))
            return;

        visibleRows = StandaloneInventory.NormalRows(inventory);
    }
}

[HarmonyPatch(typeof(InventoryGui), "SetInventorySize")]
internal static class StandaloneInventoryPanelSizePatch
{
    private static void Prefix(
        InventoryGui __instance,
        ref int __0)
    {
        // The prefix's __0 is the row count, so Apply changes what the original method receives;
        // on any early return it is left as passed.
        InventoryPanelSizing.Apply(__instance, ref __0);
    }
}
