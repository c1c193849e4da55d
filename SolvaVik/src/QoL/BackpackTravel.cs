/*
 * Keeps the local player's assigned backpack with them across teleports and tidies its in-use
 * state. CloseOpenBackpack hides the inventory window when it shows a backpack. MoveAssigned
 * places the assigned bag just below the player. Move rewrites the ZDO and live object positions
 * only for a persistent, owned, unarchived bag assigned to that player id. ClearStaleUse frees a
 * bag left in use that this player cannot write and does not have open.
 */
using HarmonyLib;
using UnityEngine;

namespace SolvaVik.QoL;

internal static class BackpackTravel {
  private static readonly int Marker = StringExtensionMethods.GetStableHashCode("RHSQOL_RustyBackpack");
  private static readonly int PlayerKey = StringExtensionMethods.GetStableHashCode("RHSQOL_RustyBackpack_Player");
  private static readonly int Archived = StringExtensionMethods.GetStableHashCode("RHSQOL_RustyBackpack_Archived");
  /// <summary>
  /// Reads the container the inventory window currently shows, which is not public.
  /// </summary>
  private static readonly AccessTools.FieldRef<InventoryGui, Container> OpenContainer =
    AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");

  // Releases a backpack still marked in use that is neither writable for this player nor open.
  internal static void ClearStaleUse(Container bag) {
    if (BackpackOpenSafety.IsBackpack(bag) && bag.IsInUse() && !BackpackOpenSafety.IsWritable(bag) && !IsOpen(bag))
      bag.SetInUse(false);
  }

  private static bool IsOpen(Container bag) {
    InventoryGui gui = InventoryGui.instance;
    return gui != null && OpenContainer(gui) == bag;
  }

  internal static void CloseOpenBackpack() {
    InventoryGui gui = InventoryGui.instance;
    if (gui != null && BackpackOpenSafety.IsBackpack(OpenContainer(gui)))
      gui.Hide();
  }

  internal static void MoveAssigned(Player player) {
    if (player == null || player != Player.m_localPlayer || Plugin.Instance?.BackpackClientEnabled != true)
      return;
    float footDrop = ZNet.instance != null && ZNet.instance.IsServer() ? 0.5f : 0.6f;
    Move(BackpackClient.AssignedId, player.GetPlayerID(), player.transform.position + Vector3.down * footDrop);
  }

  internal static void Move(ZDOID id, long playerId, Vector3 position) {
    if (id.IsNone() || ZDOMan.instance is null)
      return;
    ZDO zdo = ZDOMan.instance.GetZDO(id);
    if (zdo is null || !zdo.IsValid() || !zdo.IsOwner() || !zdo.Persistent || !zdo.GetBool(Marker) || zdo.GetBool(Archived) ||
        zdo.GetLong(PlayerKey) != playerId)
      return;
    // Only positions that moved noticeably are written.
    if ((zdo.GetPosition() - position).sqrMagnitude > 2.25f)
      zdo.SetPosition(position);
    GameObject live = ZNetScene.instance?.FindInstance(id);
    // 0.0004 is squared too, so the live object snaps once it is more than 0.02 units off.
    if (live != null && (live.transform.position - position).sqrMagnitude > 0.0004f)
      live.transform.position = position;
  }
}
