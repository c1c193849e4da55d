/*
 * Estimates how many items of one kind an inventory can still take. That is the free grid cells
 * times the stack size, plus the room left in matching partial stacks.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SolvaVik.QoL;

internal static class InventoryCapacity {
    private static readonly FieldInfo? Temporary = typeof(Inventory).GetField("m_temoraryInventory",
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    /// <summary>
    /// False when the field is not found.
    /// </summary>
    internal static bool IsTemporary(Inventory inv) => Temporary != null && (bool)Temporary.GetValue(inv);

    internal static int FreeCells(Inventory inv) {
        if (StandaloneInventory.IsPlayerInventory(inv)) return StandaloneInventory.CountNormalFree(inv);
        int free = 0;
        for (int y = 0; y < inv.GetHeight(); y++) for (int x = 0; x < inv.GetWidth(); x++)
                if (inv.GetItemAt(x, y) == null) free++;
        return free;
    }

    /// <summary>
    /// Only stacks with the same name, quality and world level count, and non-stackable items give
    /// 0.
    /// </summary>
    internal static long MatchingStackSpace(Inventory inventory, ItemDrop.ItemData incoming) {
        if (inventory == null || incoming?.m_shared == null || incoming.m_shared.m_maxStackSize <= 1) return 0L;
        long space = 0L;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems()) {
            if (item?.m_shared == null || item.m_shared.m_name != incoming.m_shared.m_name ||
                item.m_quality != incoming.m_quality ||
                item.m_worldLevel != incoming.m_worldLevel) continue;
            space += Math.Max(0, item.m_shared.m_maxStackSize - item.m_stack);
        }
        return space;
    }

    /// <summary>
    /// Example: stack size 50, one matching stack of 30 and 2 free cells give 20 + 100 = 120, so up
    /// to 120 fit. Long arithmetic avoids overflow.
    /// </summary>
    internal static bool CanFit(Inventory inventory, ItemDrop.ItemData item, int count, int freeCells) {
        if (item?.m_shared == null) return false;
        long capacity = MatchingStackSpace(inventory, item) +
            (long)Math.Max(0, freeCells) * item.m_shared.m_maxStackSize;
        return capacity >= count;
    }
}
