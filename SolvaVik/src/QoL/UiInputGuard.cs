/*
 * Keeps hotbar keys from acting while the inventory, the map, the console, chat or a focused text
 * field is open. It also reports zero weight for inventories that BackpackClient marks as
 * weightless. Blocking is latched through the frame after the last blocking frame, so the frame on
 * which a menu closes still swallows its key. SuppressHotbarEdges clears hotbar button states
 * while the latch holds, and Hold extends the latch from other code.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
namespace SolvaVik.QoL {
    internal static class UiInputGuard {
        /// <summary>
        /// Last frame number through which hotbar input stays blocked; -1 means no block has been
        /// set yet.
        /// </summary>
        static int blockedThrough = -1;
        internal static bool Typing() {
            if (TextInput.IsVisible() || Console.IsVisible() ||
                (Chat.instance != null && Chat.instance.HasFocus()))
                return true;
            // With no event system there is no selected UI object, so only the game's own text
            // widgets count.
            var selected = UnityEngine.EventSystems.EventSystem.current == null ? null :
                UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject;
            if (selected == null) return false;
            // Both TextMeshPro and legacy Unity input fields are checked, since either kind can
            // hold focus.
            var tmp = selected.GetComponent<TMPro.TMP_InputField>();
            if (tmp != null && tmp.isFocused) return true;
            var legacy = selected.GetComponent<UnityEngine.UI.InputField>();
            return legacy != null && legacy.isFocused;
        }

        internal static bool BlockHotbar() {
            if (InventoryGui.IsVisible() || Minimap.IsOpen() || Typing())
                blockedThrough = UnityEngine.Time.frameCount + 1;
            return UnityEngine.Time.frameCount <= blockedThrough;
        }

        internal static void SuppressHotbarEdges() {
            if (!BlockHotbar()) return;
            // Clears the primary and Alt bindings for slots 1 through 8, then the three gamepad
            // hotbar buttons.
            for (int i = 1; i <= 8; i++) {
                ZInput.ResetButtonStatus("Hotbar" + i);
                ZInput.ResetButtonStatus("Hotbar" + i + "Alt");
            }
            ZInput.ResetButtonStatus("JoyHotbarLeft");
            ZInput.ResetButtonStatus("JoyHotbarRight");
            ZInput.ResetButtonStatus("JoyHotbarUse");
        }

        internal static void Hold() => blockedThrough = UnityEngine.Time.frameCount + 1;
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetTotalWeight))]
    static class WeightlessBackpackPatch {
        static bool Prefix(Inventory __instance, ref float __result) {
            // Returning false skips the original weight sum so the zero result stands; other
            // inventories are weighed normally.
            if (!BackpackClient.IsWeightless(__instance)) return true;
            __result = 0f;
            return false;
        }
    }
}
