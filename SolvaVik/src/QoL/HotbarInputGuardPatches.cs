/*
 * When a visible inventory closes, the guard is held. While UiInputGuard reports a block, hotbar
 * key edges are suppressed and the local player's hotbar use is cancelled.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SolvaVik.QoL;

[HarmonyPatch(typeof(HotkeyBar), "Update")]
internal static class HotbarSelectionGuardPatch {
    private static void Prefix() => UiInputGuard.SuppressHotbarEdges();
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
internal static class InventoryCloseInputGuardPatch {
    private static void Prefix() {
        if (InventoryGui.IsVisible()) UiInputGuard.Hold();
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.UseHotbarItem))]
internal static class HotbarUseGuardPatch {
    /// <summary>
    /// Runs before other prefixes; calls for other players are never blocked.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(Player __instance) =>
        __instance != Player.m_localPlayer || !UiInputGuard.BlockHotbar();
}
