/*
 * Keeps the inventory and the large map from being open together, and suppresses the inventory
 * button while the map is open or text is being typed. Each InventoryGui.Update first hides an
 * inventory that is open together with the map. Show and SetMapMode prefixes refuse to open one
 * window while the other is up or while typing, and call UiInputGuard.Hold before letting either
 * open.
 */
using HarmonyLib;

namespace SolvaVik.QoL
{
  [HarmonyPatch(typeof(InventoryGui), "Update")]
  internal static class InventoryInputGuardPatch
  {
    [HarmonyPriority(Priority.First)]
    private static void Prefix(InventoryGui __instance)
    {
      if (Minimap.IsOpen() && InventoryGui.IsVisible()) __instance.Hide();
      if (Minimap.IsOpen() || UiInputGuard.Typing())
      {
        // Clearing the button here stops this frame's Update from toggling the inventory.
        ZInput.ResetButtonStatus("Inventory");
      }
      UiInputGuard.SuppressHotbarEdges();
    }
  }

  // Never allow a deferred inventory.Update control to reopen inventory below the map.
  [HarmonyPatch(typeof(InventoryGui), "Show")]
  internal static class InventoryMapExclusionPatch
  {
    [HarmonyPriority(Priority.First)]
    private static bool Prefix()
    {
      if (Minimap.IsOpen() || UiInputGuard.Typing()) return false;
      UiInputGuard.Hold();
      return true;
    }
  }

  [HarmonyPatch(typeof(Minimap), "SetMapMode")]
  internal static class MapInventoryExclusionPatch
  {
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(Minimap.MapMode __0)
    {
      // Only the large map mode is exclusive; other modes, including closing the map, always pass.
      if (__0 != Minimap.MapMode.Large) return true;
      if (InventoryGui.IsVisible() || UiInputGuard.Typing()) return false;
      UiInputGuard.Hold();
      return true;
    }
  }
}
