/*
 * When StandaloneInventory is active, sets the visible row count of the main InventoryGui to the
 * normal row count of the local player's inventory; in every other case visibleRows keeps its
 * value.
 */
using HarmonyLib;

namespace SolvaVik.QoL
{
  internal static class InventoryPanelSizing
  {
    internal static void Apply(InventoryGui gui, ref int visibleRows)
    {
      if (!StandaloneInventory.Active || gui == null || gui != InventoryGui.instance) return;
      Player player = Player.m_localPlayer;
      Inventory inventory = player == null ? null : player.GetInventory();
      if (StandaloneInventory.IsPlayerInventory(inventory)) visibleRows = StandaloneInventory.NormalRows(inventory);
    }
  }
}
