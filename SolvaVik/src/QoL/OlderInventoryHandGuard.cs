/*
 * Stops automatic build-tool equips while the inventory window is open and StandaloneInventory is
 * active. The Show prefix starts a session that records the held build tool and any build tools
 * already queued to equip, and the Hide postfix clears it. Right-clicks, cancelled equip actions
 * and drag moves update that record. The EquipItem prefix asks BlockEquip and skips the original,
 * returning false, for any other build tool. All state is static and bound to a single session
 * player.
 */
namespace SolvaVik.QoL;

using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

internal static class InventoryHandGuard
{
    /// <summary>
    /// Build tools whose equip action was queued before the window opened; BlockEquip lets each
    /// through once and removes it.
    /// </summary>
    private static readonly HashSet<ItemDrop.ItemData> queuedBeforeOpen = new();
    private static Player sessionPlayer;
    /// <summary>
    /// Build tool the player holds or explicitly chose; equips of it or an identical copy are
    /// allowed.
    /// </summary>
    private static ItemDrop.ItemData selectedTool;
    /// <summary>
    /// The held build tool being dragged by the current OnSelectedItem call, or null; EndMove
    /// restores the previous value so nested calls unwind.
    /// </summary>
    private static ItemDrop.ItemData movingTool;
    /// <summary>
    /// Limits the verbose log to the first blocked equip of each session.
    /// </summary>
    private static bool loggedBlockedTool;

    /// <summary>
    /// Passed from the OnSelectedItem prefix to its finalizer through Harmony's __state.
    /// </summary>
    internal sealed class MoveState
    {
        internal Player Player;
        internal ItemDrop.ItemData PreviousMovingTool;
        internal ItemDrop.ItemData Tool;
    }

    /// <summary>
    /// A Tool without a build piece table does not count as a build tool.
    /// </summary>
    internal static bool IsBuildTool(ItemDrop.ItemData item)
    {
        return item != null &&
               item.m_shared != null &&
               item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool &&
               item.m_shared.m_buildPieces != null;
    }

    internal static void Open()
    {
        Player player = Player.m_localPlayer;
        if (!StandaloneInventory.Active || player == null)
        {
            Close();
            return;
        }

        // A repeat call for the same player while the window is already visible keeps the existing
        // snapshot and selection.
        if (sessionPlayer == player && InventoryGui.IsVisible())
            return;

        sessionPlayer = player;
        ItemDrop.ItemData right = player.RightItem;
        selectedTool = IsBuildTool(right) ? right : null;
        movingTool = null;
        queuedBeforeOpen.Clear();

        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            if (IsBuildTool(item) && player.IsEquipActionQueued(item))
                queuedBeforeOpen.Add(item);
        }

        loggedBlockedTool = false;
    }

    internal static void Close()
    {
        sessionPlayer = null;
        selectedTool = null;
        movingTool = null;
        queuedBeforeOpen.Clear();
        loggedBlockedTool = false;
    }

    private static bool InSession(Player player)
    {
        // After these checks, Open always sets sessionPlayer to this local player, so a changed
        // player starts a fresh session here.
        if (!StandaloneInventory.Active || player == null || player != Player.m_localPlayer || !InventoryGui.IsVisible())
            return false;

        if (sessionPlayer != player)
            Open();
        return sessionPlayer == player;
    }

    internal static void SelectExplicitly(Inventory inventory, ItemDrop.ItemData item)
    {
        Player player = Player.m_localPlayer;
        if (!InSession(player) || inventory != player.GetInventory() || item == null || item.m_shared == null)
            return;

        // Only hand-equippable types change the selection: a build tool that is neither equipped
        // nor queued becomes selected, while any other listed type, such as a sword, clears it.
        // Types not listed leave it unchanged.
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                selectedTool = IsBuildTool(item) && !player.IsItemEquiped(item) && !player.IsEquipActionQueued(item) ? item : null;
                break;
        }
    }

    internal static void CancelPending(Player player, ItemDrop.ItemData item)
    {
        // Runs before the game removes the queued action, so a cancelled switch is no longer
        // honoured later.
        if (player == sessionPlayer)
            queuedBeforeOpen.Remove(item);

        if (player == sessionPlayer && item == selectedTool && item != null && !player.IsItemEquiped(item))
            selectedTool = null;
    }

    internal static MoveState BeginMove(Inventory source, Inventory target, bool dragging)
    {
        Player player = Player.m_localPlayer;
        if (!InSession(player))
            return null;

        MoveState state = new()
        {
            Player = player,
            PreviousMovingTool = movingTool
        };

        Inventory main = player.GetInventory();
        ItemDrop.ItemData right = player.RightItem;
        // Only drags from the main inventory back into it are tracked, and only when the held item
        // is a build tool.
        if (dragging && source == main && target == main && IsBuildTool(right))
            state.Tool = right;

        // Set even when Tool is null, so a tool from an outer move stays in PreviousMovingTool.
        movingTool = state.Tool;
        return state;
    }

    /// <summary>
    /// Compares by shared data reference, quality, variant and custom data, so a new ItemData
    /// instance made by a move still matches. If both custom data maps are null the items match,
    /// but an empty map against a null one does not.
    /// </summary>
    private static bool SameTool(ItemDrop.ItemData original, ItemDrop.ItemData candidate)
    {
        if (original == null ||
            candidate == null ||
            original.m_shared != candidate.m_shared ||
            original.m_quality != candidate.m_quality ||
            original.m_variant != candidate.m_variant)
            return false;

        if (original.m_customData == null || candidate.m_customData == null)
            return original.m_customData == null && candidate.m_customData == null;

        if (original.m_customData.Count != candidate.m_customData.Count)
            return false;

        foreach (KeyValuePair<string, string> pair in original.m_customData)
        {
            if (!candidate.m_customData.TryGetValue(pair.Key, out string value) || value != pair.Value)
                return false;
        }
        return true;
    }

    internal static void EndMove(MoveState state)
    {
        if (state == null || state.Player != sessionPlayer)
            return;

        ItemDrop.ItemData right = state.Player.RightItem;
        // When the held item after the move is a copy of the dragged tool, the selection follows
        // the new instance.
        if (state.Tool != null && IsBuildTool(right) && SameTool(state.Tool, right))
            selectedTool = right;

        // Clears a selection that has left the player's inventory, for example one moved into a
        // container.
        if (selectedTool != null && !state.Player.GetInventory().ContainsItem(selectedTool))
            selectedTool = null;

        movingTool = state.PreviousMovingTool;
    }

    internal static bool BlockEquip(Humanoid humanoid, ItemDrop.ItemData item)
    {
        Player player = humanoid as Player;
        // Items that are not build tools, calls outside a session and calls made while the console
        // is visible are never blocked.
        if (!IsBuildTool(item) || !InSession(player) || global::Console.IsVisible())
            return false;

        // The held item, the selected tool and copies of the selected tool pass.
        if (item == player.RightItem || item == selectedTool || (selectedTool != null && SameTool(selectedTool, item)))
            return false;

        // Preserve a switch that the player queued before opening the inventory.
        if (queuedBeforeOpen.Remove(item))
        {
            selectedTool = item;
            return false;
        }

        // A copy of the tool being dragged passes, so the drag can re-equip it.
        if (movingTool != null && SameTool(movingTool, item))
            return false;

        if (!loggedBlockedTool)
        {
            loggedBlockedTool = true;
            if (Plugin.Instance != null)
                Plugin.Instance.LogVerbose("Inventory blocked automatic build-tool equip while inventory is open: " + item.m_shared.m_name +
                    ". Caller: " + new System.Diagnostics.StackTrace(2, false));
        }

        return true;
    }
}

[HarmonyPatch(typeof(InventoryGui), "Show")]
internal static class InventoryHandGuardShowPatch
{
    /// <summary>
    /// Priority.First opens the session before other Show prefixes run.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    internal static void Prefix()
    {
        InventoryHandGuard.Open();
    }
}

[HarmonyPatch(typeof(InventoryGui), "Hide")]
internal static class InventoryHandGuardHidePatch
{
    internal static void Postfix()
    {
        InventoryHandGuard.Close();
    }
}

[HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
internal static class InventoryHandGuardUsePatch
{
    [HarmonyPriority(Priority.First)]
    internal static void Prefix(InventoryGrid __0, ItemDrop.ItemData __1)
    {
        // The prefix runs before the original right-click handler, so the selection is recorded
        // before that handler acts.
        if (__0 != null)
            InventoryHandGuard.SelectExplicitly(__0.GetInventory(), __1);
    }
}

[HarmonyPatch(typeof(Player), "RemoveEquipAction")]
internal static class InventoryHandGuardCancelPatch
{
    internal static void Prefix(Player __instance, ItemDrop.ItemData item)
    {
        InventoryHandGuard.CancelPending(__instance, item);
    }
}

[HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
internal static class InventoryHandGuardMovePatch
{
    [HarmonyPriority(Priority.First)]
    internal static void Prefix(
        InventoryGrid __0,
        Inventory ___m_dragInventory,
        GameObject ___m_dragGo,
        ref InventoryHandGuard.MoveState __state)
    {
        // A move counts as a drag only when a drag object exists.
        __state = InventoryHandGuard.BeginMove(___m_dragInventory, __0 == null ? null : __0.GetInventory(), ___m_dragGo != null);
    }

    internal static Exception Finalizer(Exception __exception, InventoryHandGuard.MoveState __state)
    {
        // A finalizer runs even when the original throws, so movingTool is always restored;
        // returning the exception unchanged rethrows it.
        InventoryHandGuard.EndMove(__state);
        return __exception;
    }
}

[HarmonyPatch(typeof(Humanoid), "EquipItem")]
internal static class InventoryHandGuardEquipPatch
{
    [HarmonyPriority(Priority.First)]
    internal static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
    {
        if (!InventoryHandGuard.BlockEquip(__instance, item))
            return true;

        // A blocked equip reports false and skips the original EquipItem.
        __result = false;
        return false;
    }
}
