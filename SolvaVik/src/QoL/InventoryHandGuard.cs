/*
 * Stops the game from equipping hand items on its own while the inventory window is open, letting
 * through only equips the player caused. The Show and Hide patches open and close a session, which
 * records the current right-hand item and any hand-item equips already queued. Right-click
 * selection, drag moves and cancelled queue entries update that state. The EquipItem and
 * QueueEquipAction prefixes ask BlockEquip, which allows held items, the selected tool, equips
 * queued before opening and items being dragged, and blocks everything else. All state is static
 * and tied to the single local player.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace SolvaVik.QoL
{
  internal static class InventoryHandGuard
  {
    /// <summary>
    /// Null means no session is open; every other field is only meaningful while this matches the
    /// local player.
    /// </summary>
    private static Player sessionPlayer;
    /// <summary>
    /// selectedTool is the hand item allowed to be equipped; movingTool and movingLeft hold the
    /// right and left hand items while a drag inside the player's inventory is being handled.
    /// </summary>
    private static ItemDrop.ItemData selectedTool, movingTool, movingLeft;
    /// <summary>
    /// Equips that were queued before the window opened; each entry lets exactly one equip through
    /// and is then removed.
    /// </summary>
    private static readonly HashSet<ItemDrop.ItemData> queuedBeforeOpen = new HashSet<ItemDrop.ItemData>();
    /// <summary>
    /// Limits the verbose log to the first blocked equip of each session.
    /// </summary>
    private static bool loggedBlockedTool;

    internal static bool IsHandItem(ItemDrop.ItemData item)
    {
      if (item == null || item.m_shared == null) return false;
      // Compares the item type by its enum name; armour, consumables and every other type return
      // false.
      switch (item.m_shared.m_itemType.ToString())
      {
        case "OneHandedWeapon":
        case "TwoHandedWeapon":
        case "Tool":
        case "TwoHandedWeaponLeft":
        case "Bow":
        case "Shield":
        case "Torch":
        case "Attach_Atgeir":
          return true;
        default:
          return false;
      }
    }

    internal static void Open()
    {
      Player player = Player.m_localPlayer;
      if (player == null)
      {
        Close();
        return;
      }
      // Repeated calls while the window is already open keep the current session state instead of
      // resetting it.
      if (sessionPlayer == player && InventoryGui.IsVisible()) return;
      sessionPlayer = player;
      ItemDrop.ItemData active = player.GetRightItem();
      selectedTool = IsHandItem(active) ? active : null;
      movingTool = movingLeft = null;
      queuedBeforeOpen.Clear();
      for (int i = 0; i < player.GetInventory().GetAllItems().Count; i++)
      {
        ItemDrop.ItemData item = player.GetInventory().GetAllItems()[i];
        // Records queued hand equips so that BlockEquip will still allow them to finish.
        if (IsHandItem(item) && player.IsEquipActionQueued(item)) queuedBeforeOpen.Add(item);
      }
      loggedBlockedTool = false;
    }

    internal static void Close()
    {
      sessionPlayer = null;
      selectedTool = movingTool = movingLeft = null;
      queuedBeforeOpen.Clear();
      loggedBlockedTool = false;
    }

    private static bool InSession(Player player)
    {
      if (player == null || player != Player.m_localPlayer || !InventoryGui.IsVisible()) return false;
      // Starts a session on demand when the window is visible but no session exists for this
      // player, for example after the local player has changed.
      if (sessionPlayer != player) Open();
      return sessionPlayer == player;
    }

    // Only player activation expresses intent to change the selected hand item.
    internal static void SelectExplicitly(Inventory inventory, ItemDrop.ItemData item)
    {
      Player player = Player.m_localPlayer;
      // Only a right-click in the player's own inventory changes the selection; items of other
      // types leave it as it is.
      if (!InSession(player) || inventory != player.GetInventory() || item == null || item.m_shared == null) return;
      switch (item.m_shared.m_itemType.ToString())
      {
        case "OneHandedWeapon":
        case "TwoHandedWeapon":
        case "Tool":
        case "TwoHandedWeaponLeft":
        case "Bow":
        case "Shield":
        case "Torch":
        case "Attach_Atgeir":
          // An item that is already equipped or already queued clears the selection instead of
          // becoming the selected tool.
          selectedTool = IsHandItem(item) && !player.IsItemEquiped(item) && !player.IsEquipActionQueued(item) ? item : null;
          break;
      }
    }
    
    internal static void CancelPending(Player player, ItemDrop.ItemData item)
    {
      // A cancelled equip can no longer use its queued entry, and a selection that was never
      // equipped is dropped with it.
      if (player == sessionPlayer) queuedBeforeOpen.Remove(item);
      if (player == sessionPlayer && item == selectedTool && item != null && !player.IsItemEquiped(item)) selectedTool = null;
    }

    /// <summary>
    /// Stores the moving values that were set before the move, so EndMove can put them back when
    /// moves are nested.
    /// </summary>
    internal sealed class MoveState
    {
      internal Player Player;
      internal ItemDrop.ItemData PreviousMovingTool;
      internal ItemDrop.ItemData PreviousMovingLeft;
      internal ItemDrop.ItemData Left;
      internal ItemDrop.ItemData Tool;
    }

    internal static MoveState BeginMove(Inventory source, Inventory target, bool dragging)
    {
      Player player = Player.m_localPlayer;
      if (!InSession(player)) return null;
      MoveState state = new MoveState {Player = player, PreviousMovingTool = movingTool, PreviousMovingLeft = movingLeft};
      Inventory inventory = player.GetInventory();
      ItemDrop.ItemData leftHand = player.GetLeftItem();
      ItemDrop.ItemData rightHand = player.GetRightItem();
      // Only a drag from the player's inventory back into it records the hand items; any other
      // move sets both moving fields to null for its duration.
      if (dragging && source == inventory && target == inventory && IsHandItem(rightHand)) state.Tool = rightHand;
      if (dragging && source == inventory && target == inventory && IsHandItem(leftHand)) state.Left = leftHand;
      movingTool = state.Tool;
      movingLeft = state.Left;
      return state;
    }

    /// <summary>
    /// Items count as the same tool when shared data, quality, variant and every custom-data pair
    /// match. A clone of a quality 3 axe with equal custom data matches the original even though it
    /// is a different instance.
    /// </summary>
    private static bool SameTool(ItemDrop.ItemData original, ItemDrop.ItemData candidate)
    {
      if (original == null || candidate == null || original.m_shared != candidate.m_shared || original.m_quality != candidate.m_quality || original.m_variant != candidate.m_variant) return false;
      // Two null dictionaries match; a single null dictionary never matches.
      if (original.m_customData == null || candidate.m_customData == null) return original.m_customData == null && candidate.m_customData == null;
      if (original.m_customData.Count != candidate.m_customData.Count) return false;
      foreach (KeyValuePair<string, string> pair in original.m_customData)
      {
        string value;
        if (!candidate.m_customData.TryGetValue(pair.Key, out value) || value != pair.Value) return false;
      }
      return true;
    }

    internal static void EndMove(MoveState state)
    {
      if (state != null && state.Player == sessionPlayer)
      {
        ItemDrop.ItemData rightHand = state.Player.GetRightItem();
        // If the dragged right-hand item ends up equipped again, possibly as a new instance, that
        // instance becomes the selection.
        if (state.Tool != null && IsHandItem(rightHand) && SameTool(state.Tool, rightHand))
          selectedTool = rightHand;
        // A selection that is no longer in the inventory is dropped.
        if (selectedTool != null && !state.Player.GetInventory().ContainsItem(selectedTool))
          selectedTool = null;
        movingTool = state.PreviousMovingTool; movingLeft = state.PreviousMovingLeft;
      }
    }

    internal static bool BlockEquip(Humanoid humanoid, ItemDrop.ItemData item)
    {
      Player player = humanoid as Player;
      // Non-hand items, calls outside a session and calls while the console is visible are never
      // blocked.
      if (!IsHandItem(item) || !InSession(player) || Console.IsVisible()) return false;
      if (item == player.GetRightItem() || item == player.GetLeftItem() || item == selectedTool || (selectedTool != null && SameTool(selectedTool, item))) return false;
      // Each pre-session queued item passes once and then becomes the selection.
      if (queuedBeforeOpen.Remove(item)) { selectedTool = item; return false; }

      if (movingTool != null && SameTool(movingTool, item)) return false;
      if (movingLeft != null && SameTool(movingLeft, item)) return false;
      if (!loggedBlockedTool)
      {
        loggedBlockedTool = true;
        // StackTrace(2) skips this method and the frame that called it, so the log shows the code
        // that started the equip.
        if (Plugin.Instance != null) Plugin.Instance.LogVerbose("Inventory blocked automatic hand-item equip while inventory is open: " + item.m_shared.m_name + ". Caller: " + new StackTrace(2).ToString());
      }
      return true;
    }
  }

  /// <summary>
  /// Runs first and, when blocked, skips EquipItem and makes it report false.
  /// </summary>
  [HarmonyPatch(typeof(Humanoid), "EquipItem")]
  internal static class InventoryHandGuardEquipPatch
  {
    [HarmonyPriority(Priority.First)]
    internal static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
    {
      if (!InventoryHandGuard.BlockEquip(__instance, item)) return true;
      __result = false;
      return false;
    }
  }

  [HarmonyPatch(typeof(Player), "QueueEquipAction")]
  internal static class InventoryHandGuardQueuePatch
  {
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(Player __instance, ItemDrop.ItemData item)
    {
      // A blocked item is never added to the equip queue.
      return !InventoryHandGuard.BlockEquip(__instance, item);
    }
  }

  [HarmonyPatch(typeof(Player), "RemoveEquipAction")]
  internal static class InventoryHandGuardCancelPatch
  {
    internal static void Prefix(Player __instance, ItemDrop.ItemData item)
    {
      // Runs before the queue entry is removed, so CancelPending sees the item while it is still
      // pending.
      InventoryHandGuard.CancelPending(__instance, item);
    }
  }

  [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
  internal static class InventoryHandGuardUsePatch
  {
    [HarmonyPriority(Priority.First)]
    internal static void Prefix(InventoryGrid __0, ItemDrop.ItemData __1)
    {
      // __1 is the clicked item, and the grid supplies the inventory it belongs to.
      if (__0 != null) InventoryHandGuard.SelectExplicitly(__0.GetInventory(), __1);
    }
  }

  [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
  internal static class InventoryHandGuardMovePatch
  {
    [HarmonyPriority(Priority.First)]
    internal static void Prefix(InventoryGrid __0, Inventory ___m_dragInventory, GameObject ___m_dragGo, ref InventoryHandGuard.MoveState __state)
    {
      // A drag is in progress when m_dragGo is set; the result is handed to the finalizer through
      // __state.
      __state = InventoryHandGuard.BeginMove(___m_dragInventory, __0 == null ? null : __0.GetInventory(), ___m_dragGo != null);
    }
    internal static Exception Finalizer(Exception __exception, InventoryHandGuard.MoveState __state)
    {
      // Always restores the previous moving state, even when OnSelectedItem throws.
      InventoryHandGuard.EndMove(__state);
      return __exception;
    }
  }

  [HarmonyPatch(typeof(InventoryGui), "Show")]
  internal static class InventoryHandGuardShowPatch
  {
    [HarmonyPriority(Priority.First)]
    internal static void Prefix() => InventoryHandGuard.Open();
  }

  [HarmonyPatch(typeof(InventoryGui), "Hide")]
  internal static class InventoryHandGuardHidePatch
  {
    /// <summary>
    /// Runs after Hide, so the session ends only once the window has actually closed.
    /// </summary>
    internal static void Postfix() => InventoryHandGuard.Close();
  }
}
