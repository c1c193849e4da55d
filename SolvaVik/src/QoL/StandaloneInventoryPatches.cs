/*
 * Harmony patches that bend the game's player inventory around the StandaloneInventory helper.
 * While that helper is active, they keep the grid tall enough for saved and equipped items, and
 * they cap the size the game asks for. They make free-slot and capacity queries count only the
 * normal grid, route item additions to a bounded empty-slot search, and check drops into equipment
 * slots against per-slot rules. Equip, unequip, the is-equipped query, grid redraw, inventory
 * change, spawn, death and invalid-item dropping each call into the helper. The helper's shared
 * state ties these hooks together.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace SolvaVik.QoL
{
    [HarmonyPatch]
    internal static class StandaloneInventoryLoadPatch
    {
        /// <summary>
        /// Yields only the Load overloads that exist, so patching still works when one of the two
        /// signatures is absent.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            MethodInfo single = AccessTools.Method(typeof(Inventory), "Load", new[] { typeof(ZPackage) });
            if (single != null) yield return single;
            MethodInfo withFlag = AccessTools.Method(typeof(Inventory), "Load", new[] { typeof(ZPackage), typeof(bool) });
            if (withFlag != null) yield return withFlag;
        }

        /// <summary>
        /// Harmony passes __state from Prefix to Postfix. It holds the pre-load height, or 0 for a
        /// null instance. The grid is then raised so every saved position fits: height 4 becomes
        /// 20, and height 10 is capped at 25.
        /// </summary>
        private static void Prefix(Inventory __instance, ref int __state)
        {
            __state = __instance?.GetHeight() ?? 0;
            if (StandaloneInventory.Active && __instance != null) StandaloneInventory.SetRawHeight(__instance, Math.Min(25, __state + 16));
        }

        /// <summary>
        /// Shrinks the grid back after loading, but never below the rows that now hold items. With
        /// a stored height of 4 and 6 occupied rows, 6 is kept, so loaded items are not left
        /// outside the grid.
        /// </summary>
        private static void Postfix(Inventory __instance, int __state)
        {
            if (!StandaloneInventory.Active || __instance == null) return;
            int occupied = StandaloneInventory.OccupiedRows(__instance);
            int restored = Math.Max(__state, occupied);
            StandaloneInventory.SetRawHeight(__instance, restored);
        }
    }

    [HarmonyPatch(typeof(Player), "Load")]
    internal static class StandaloneInventoryPlayerLoadFinishedPatch
    {
        /// <summary>
        /// Runs after the whole player load, once inventory contents are final, and only for the
        /// local player.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (StandaloneInventory.Active && __instance != null && __instance == Player.m_localPlayer)
                StandaloneInventory.ReconcileAll(__instance);
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), "UpdateInventory")]
    internal static class StandaloneInventoryGridLayoutPatch
    {
        private static void Prefix(Inventory inventory, Player player)
        {
            // The projection runs before the game rebuilds the grid, so the drawn slots already
            // reflect current equipment.
            if (StandaloneInventory.Active && player != null && player == Player.m_localPlayer && StandaloneInventory.IsPlayerInventory(inventory)) StandaloneInventory.ProjectEquippedIntoTail(player);
        }

        private static void Postfix(InventoryGrid __instance)
        {
            // Runs for every grid, even when the feature is inactive. Any skipping is left to
            // LayoutGrid.
            StandaloneInventoryUI.LayoutGrid(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "SetInventorySize")]
    internal static class StandaloneInventorySetSizePatch
    {
        private static void Prefix(Player __instance, ref int __0)
        {
            // Changes the requested size only for the local player while active. Other characters
            // keep the game's own sizing.
            if (!StandaloneInventory.Active || __instance == null || __instance != Player.m_localPlayer) return;
            StandaloneInventory.LearnVanillaRows(__instance, 6);
            // Math.Min(9, 8) always yields 8, so any requested size is replaced by 8 before the
            // original method runs.
            __0 = Math.Min(9, 8);
        }

        private static void Postfix(Player __instance)
        {
            // The Postfix pairs with the LearnVanillaRows call in the Prefix and runs after the
            // resize has been applied.
            if (StandaloneInventory.Active && __instance != null && __instance == Player.m_localPlayer) StandaloneInventory.RestoreVanillaRowsKey(__instance);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "SetInventorySize")]
    internal static class StandaloneInventoryPanelSizePatch
    {
        private static void Prefix(InventoryGui __instance, ref int __0)
        {
            InventoryPanelSizing.Apply(__instance, ref __0);
        }
    }

    [HarmonyPatch(typeof(Inventory), "GetEmptySlots")]
    internal static class StandaloneInventoryGetEmptyPatch
    {
        private static void Postfix(Inventory __instance, ref int __result)
        {
            // Replaces the game's count for the player inventory, so slots outside the normal grid
            // are not reported as free.
            if (StandaloneInventory.IsPlayerInventory(__instance)) __result = StandaloneInventory.CountNormalFree(__instance);
        }
    }

    [HarmonyPatch(typeof(Inventory), "HaveEmptySlot")]
    internal static class StandaloneInventoryHaveEmptyPatch
    {
        private static void Postfix(Inventory __instance, ref bool __result)
        {
            // Kept consistent with the GetEmptySlots override: a free slot exists only if the
            // normal-grid count is positive.
            if (StandaloneInventory.IsPlayerInventory(__instance)) __result = StandaloneInventory.CountNormalFree(__instance) > 0;
        }
    }

    [HarmonyPatch]
    internal static class StandaloneInventoryAdditionBoundsPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (MethodInfo method in typeof(Inventory).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (method.Name != "AddItem") continue;
                ParameterInfo[] parameters = method.GetParameters();
                // Matches AddItem(ItemData) and the ten-parameter overload whose first parameter
                // is a string. Other AddItem overloads keep their original slot search.
                if ((parameters.Length == 1 && parameters[0].ParameterType == typeof(ItemDrop.ItemData)) ||
                    (parameters.Length == 10 && parameters[0].ParameterType == typeof(string)))
                    yield return method;
            }
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo original = AccessTools.Method(typeof(Inventory), "FindEmptySlot", new[] { typeof(bool) });
            MethodInfo bounded = AccessTools.Method(typeof(StandaloneInventory), nameof(StandaloneInventory.FindEmptyForAddition));
            foreach (CodeInstruction instruction in instructions)
            {
                // A callvirt to the instance method is turned into a plain call to the static
                // replacement. The Inventory and bool already on the stack become its arguments.
                // Every other instruction passes through unchanged.
                if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) && Equals(instruction.operand, original))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = bounded;
                }

                yield return instruction;
            }
        }
    }

    [HarmonyPatch]
    internal static class StandaloneInventoryCanAddPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Inventory), "CanAddItem", new[] { typeof(ItemDrop.ItemData), typeof(int) });
        }

        /// <summary>
        /// Returning false skips the game's CanAddItem, and __result becomes the answer. Null
        /// items, items without shared data and non-player inventories fall through to the original
        /// method.
        /// </summary>
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData __0, int __1, ref bool __result)
        {
            if (!StandaloneInventory.IsPlayerInventory(__instance) || __0 == null || __0.m_shared == null)
                return true;

            // A count of zero or less means the whole stack. For example, a count of 0 with a
            // stack of 20 checks room for 20.
            int amount = __1 <= 0 ? __0.m_stack : __1;
            int free = StandaloneInventory.CountNormalFree(__instance);
            __result = InventoryCapacity.CanFit(__instance, __0, amount, free);
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    internal static class StandaloneInventoryEquipPatch
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // When the helper handles the extra utility equip itself, the original EquipItem is
            // skipped and the helper's __result is returned.
            if (StandaloneInventory.TryHandleExtraUtilityEquip(__instance, item, ref __result)) return false;
            return true;
        }

        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Harmony runs postfixes even when the prefix skipped the original, so this also sees
            // equips handled by the prefix.
            if (__instance is Player player) StandaloneInventory.AfterVanillaEquip(player, item, __result);
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
    internal static class StandaloneInventoryDropItemPatch
    {
        private static bool Prefix(InventoryGrid __instance, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
        {
            if (!StandaloneInventory.Active || __instance == null) return true;
            Inventory inventory = __instance.GetInventory();
            if (!StandaloneInventory.IsPlayerInventory(inventory)) return true;
            int targetIndex = StandaloneInventory.SlotIndexForPosition(inventory, pos);
            // A negative index means the position is not a special slot, so the drop proceeds
            // normally.
            if (targetIndex < 0) return true;
            if (!QoLRules.IsStandaloneSlotEnabled(targetIndex) || !StandaloneInventory.ItemFitsSlot(item, targetIndex))
            {
                __result = false;
                if (Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, QoLRules.IsStandaloneSlotEnabled(targetIndex) ? "That item does not belong in this slot." : "That slot is disabled.");
                return false;
            }
            return true;
        }

        private static void Postfix(InventoryGrid __instance, Vector2i pos, bool __result)
        {
            // Acts only after a successful drop, reading the item back from the target position.
            if (!__result || !StandaloneInventory.Active || __instance == null) return;
            Inventory inventory = __instance.GetInventory();
            if (!StandaloneInventory.IsPlayerInventory(inventory)) return;

            int targetIndex = StandaloneInventory.SlotIndexForPosition(inventory, pos);
            if (!StandaloneInventory.IsEquipmentSlot(targetIndex)) return;

            ItemDrop.ItemData item = inventory.GetItemAt(pos.x, pos.y);
            Player player = Player.m_localPlayer;
            if (item == null || player == null) return;

            // Slot index 4 goes through the helper's own equip instead of the game's EquipItem.
            if (targetIndex == 4)
            {
                StandaloneInventory.EquipExtraUtility(player, item);
            }
            else
            {
                // Any exception from equipping is discarded, so the projection and preview refresh
                // below still run.
                try { if (!player.IsItemEquiped(item)) player.EquipItem(item, false); } catch { }
            }

            StandaloneInventory.ProjectEquippedIntoTail(player);
            CharacterPreview.MarkDirty();
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    internal static class StandaloneInventorySelectionPatch
    {
        /// <summary>
        /// Triple-underscore parameters are InventoryGui's private drag fields. The Prefix sees the
        /// dragged item before the game handles the selection.
        /// </summary>
        private static void Prefix(ItemDrop.ItemData ___m_dragItem, Inventory ___m_dragInventory, GameObject ___m_dragGo)
        {
            Player player = Player.m_localPlayer;
            if (!StandaloneInventory.Active || player == null || ___m_dragGo == null || ___m_dragItem == null || ___m_dragInventory == null) return;
            Inventory inventory = player.GetInventory();
            if (___m_dragInventory != inventory) return;
            int sourceIndex = StandaloneInventory.SlotIndexForPosition(inventory, ___m_dragItem.m_gridPos);
            if (!StandaloneInventory.IsEquipmentSlot(sourceIndex)) return;
            // An item taken from slot 4 is unequipped through the helper. Items from other
            // equipment slots use the game's UnequipItem.
            if (sourceIndex == 4)
            {
                StandaloneInventory.TryHandleExtraUtilityUnequip(player, ___m_dragItem);
                return;
            }
            try { player.UnequipItem(___m_dragItem, false); } catch { }
        }

        private static void Postfix()
        {
            StandaloneInventoryUI.MarkDirty();
            CharacterPreview.MarkDirty();
        }
    }

    [HarmonyPatch(typeof(Humanoid), "IsItemEquiped")]
    internal static class StandaloneInventoryIsEquippedPatch
    {
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Can only turn false into true, and only for the local player. Other characters'
            // answers are never changed.
            if (!__result && __instance is Player player && player == Player.m_localPlayer && StandaloneInventory.IsExtraUtilityEquipped(item)) __result = true;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Show")]
    internal static class StandaloneInventoryRepairFlashPatch
    {
        private static void Postfix(InventoryGui __instance)
        {
            // The repair button is hidden every time the panel opens. Any error doing so is
            // discarded so Show is not disturbed.
            try
            {
                if (__instance != null && __instance.m_repairButton != null)
                    __instance.m_repairButton.gameObject.SetActive(false);
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Inventory), "Changed")]
    internal static class StandaloneInventoryChangedAutoEquipPatch
    {
        private static void Postfix(Inventory __instance)
        {
            StandaloneInventory.OnInventoryChanged(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class StandaloneInventorySpawnPatch
    {
        private static void Postfix(Player __instance)
        {
            StandaloneInventory.LearnRowsFromCharacter(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    internal static class StandaloneInventoryDeathPreparePatch
    {
        private static void Prefix(Player __instance)
        {
            // Runs before the tombstone is created, so the helper acts while the inventory still
            // holds the player's items.
            StandaloneInventory.BeforeDeath(__instance);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "DropInvalidItems")]
    internal static class StandaloneInventoryDropFencePatch
    {
        private static void Prefix(Humanoid __instance)
        {
            // Only ever grows the height. It uses the larger of the rows that hold items and the
            // desired height, so items already placed in upper rows lie inside the grid when the
            // original method runs.
            if (!StandaloneInventory.Active || !(__instance is Player player) || player != Player.m_localPlayer || player.GetInventory() == null) return;
            int required = StandaloneInventory.OccupiedRows(player.GetInventory());
            int wanted = StandaloneInventory.DesiredHeight(player.GetInventory());
            int target = Math.Max(required, wanted);
            if (target > player.GetInventory().GetHeight()) StandaloneInventory.SetRawHeight(player.GetInventory(), target);
        }
    }
}
