/*
 * Harmony patches that let the local player's inventory carry extra rows of equipment slots beyond
 * the vanilla grid, with the bookkeeping delegated to StandaloneInventory. Size, load and drop
 * patches temporarily raise or hold the raw inventory height so vanilla loops reach items stored
 * in those rows, then restore it. Free-slot queries and item additions are redirected so only
 * normal slots count as space. Drops into, and drags out of, equipment slots equip or unequip the
 * item, and slot index 4 goes to the separate extra-utility handlers. Each patch does nothing
 * unless StandaloneInventory.Active is set or the inventory is the player's own.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SolvaVik.QoL
{
    [HarmonyPatch(typeof(Player), nameof(Player.SetInventorySize))]
    internal static class StandaloneInventorySetSizePatch
    {
        /// <summary>
        /// Harmony binds __0 to the first argument by position, so assigning it changes the size
        /// vanilla receives.
        /// </summary>
        private static void Prefix(Player __instance, ref int __0)
        {
            // Other players and non-local Player instances keep the vanilla size untouched.
            if (!StandaloneInventory.Active || __instance == null || __instance != Player.m_localPlayer)
                return;

            StandaloneInventory.LearnVanillaRows(__instance, 6);
            // Math.Min(9, 8) is always 8, so whatever size the caller asked for, vanilla receives
            // 8.
            __0 = Math.Min(9, 8);
        }

        private static void Postfix(Player __instance)
        {
            if (!StandaloneInventory.Active || __instance == null || __instance != Player.m_localPlayer)
                return;

            // Runs after vanilla has applied the replaced size, so the restore pairs with the
            // LearnVanillaRows call made in the prefix.
            StandaloneInventory.RestoreVanillaRowsKey(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    internal static class StandaloneInventorySpawnPatch
    {
        private static void Postfix(Player __instance)
        {
            // Called for every spawned Player with no Active or local-player check here, so any
            // such filtering happens inside LearnRowsFromCharacter.
            StandaloneInventory.LearnRowsFromCharacter(__instance);
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropInvalidItems))]
    internal static class StandaloneInventoryDropFencePatch
    {
        private static void Prefix(Humanoid __instance)
        {
            var player = __instance as Player;
            if (!StandaloneInventory.Active || player == null || player != Player.m_localPlayer)
                return;

            var inventory = player.GetInventory();
            if (inventory == null)
                return;

            // Vanilla loops over the runtime inventory size.  Keep that height
            // populated whenever an item is genuinely outside the hidden menu
            // region, but never let old save metadata preserve a row that is
            // now completely empty.
            var occupied = StandaloneInventory.OccupiedRows(inventory);

            // The height is taken as the larger of the rows that really hold items and the rows
            // the layout wants, so an empty leftover row is not kept by an old stored height
            // alone.
            var rowsInGrid = StandaloneInventory.DesiredHeight(inventory);
            // For example, with 7 occupied rows, a desired height of 5 and a current height of 5,
            // the raw height becomes 7; the height is only ever raised here, never lowered.
            int preDropHeight = Math.Max(occupied, rowsInGrid);
            if (preDropHeight > inventory.GetHeight())
                StandaloneInventory.SetRawHeight(inventory, preDropHeight);
        }
    }

    [HarmonyPatch]
    internal static class StandaloneInventoryLoadPatch
    {
        /// <summary>
        /// Both Load overloads are patched when they exist; a missing overload is skipped instead
        /// of failing the patch.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            var method = AccessTools.Method(typeof(Inventory), nameof(Inventory.Load), new Type[] { typeof(ZPackage) });
            if (method != null) yield return method;

            method = AccessTools.Method(typeof(Inventory), nameof(Inventory.Load), new Type[] { typeof(ZPackage), typeof(bool) });
            if (method != null) yield return method;
        }

        private static void Prefix(Inventory __instance, ref int __state)
        {
            // __state is recorded before the Active check so the postfix always receives the
            // pre-load height, even though it then returns early when inactive.
            __state = __instance == null ? 0 : __instance.GetHeight();

            // Load() iterates over the runtime height.  Temporarily increase
            // the raw height so serialised positions in equipment rows are
            // counted.
            if (!StandaloneInventory.Active || __instance == null)
                return;

            // Height 4 is raised to 20, while height 12 would give 28 and is capped at 25, so the
            // temporary height never exceeds 25.
            StandaloneInventory.SetRawHeight(__instance, Math.Min(25, __state + 16));
        }

        private static void Postfix(Inventory __instance, int __state)
        {
            if (!StandaloneInventory.Active || __instance == null)
                return;

            // Restore the height declared by the save.  If an item is beyond
            // that stored height, keep enough rows alive to recover the item
            // instead of deleting it silently.
            var occupied = StandaloneInventory.OccupiedRows(__instance);
            // With a stored height of 4 and items found in 6 rows, the height stays at 6; with no
            // items beyond row 4 it falls back to exactly 4.
            int restored = Math.Max(__state, occupied);
            StandaloneInventory.SetRawHeight(__instance, restored);
        }
    }

    [HarmonyPatch]
    internal static class StandaloneInventoryAdditionBoundsPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Both public and non-public instance methods are scanned, so every AddItem overload
            // is seen regardless of access.
            var methods = typeof(Inventory).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            for (int i = 0; i < methods.Length; ++i)
            {
                var method = methods[i];
                if (method.Name != nameof(Inventory.AddItem))
                    continue;

                var parameters = method.GetParameters();
                // Only two overloads are rewritten: the one taking a single ItemData and the
                // ten-parameter one whose first parameter is a string.
                if ((parameters.Length == 1 && parameters[0].ParameterType == typeof(ItemDrop.ItemData)) ||
                    (parameters.Length == 10 && parameters[0].ParameterType == typeof(string)))
                    yield return method;
            }
        }

        /// <summary>
        /// Every call to FindEmptySlot(bool) inside the targeted AddItem bodies is swapped for
        /// StandaloneInventory.FindEmptyForAddition; all other instructions pass through unchanged.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var original = AccessTools.Method(typeof(Inventory), nameof(Inventory.FindEmptySlot), new Type[] { typeof(bool) });
            var bounded = AccessTools.Method(typeof(StandaloneInventory), nameof(StandaloneInventory.FindEmptyForAddition));
            foreach (var instruction in instructions)
            {
                if ((instruction.opcode == System.Reflection.Emit.OpCodes.Call ||
                     instruction.opcode == System.Reflection.Emit.OpCodes.Callvirt) &&
                    Equals(instruction.operand, original))
                {
                    // The replacement is static, so callvirt becomes call; the Inventory receiver
                    // and the bool already on the stack become its arguments, so its parameter
                    // list must be (Inventory, bool) in that order.
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = bounded;
                }

                yield return instruction;
            }
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetEmptySlots))]
    internal static class StandaloneInventoryGetEmptyPatch
    {
        private static void Postfix(Inventory __instance, ref int __result)
        {
            // For the player's inventory the vanilla count is discarded and replaced with the
            // count of free normal slots, so equipment slots never count as empty space.
            if (StandaloneInventory.IsPlayerInventory(__instance))
                __result = StandaloneInventory.CountNormalFree(__instance);
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveEmptySlot))]
    internal static class StandaloneInventoryHaveEmptyPatch
    {
        private static void Postfix(Inventory __instance, ref bool __result)
        {
            if (StandaloneInventory.IsPlayerInventory(__instance))
                __result = StandaloneInventory.CountNormalFree(__instance) > 0;
        }
    }

    [HarmonyPatch]
    internal static class StandaloneInventoryCanAddPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Inventory), nameof(Inventory.CanAddItem),
                new Type[] { typeof(ItemDrop.ItemData), typeof(int) });
        }

        /// <summary>
        /// Returning false skips vanilla CanAddItem entirely for the player's inventory; any other
        /// inventory, or an item without shared data, falls through to vanilla.
        /// </summary>
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData __0, int __1, ref bool __result)
        {
            if (!StandaloneInventory.IsPlayerInventory(__instance) || __0 == null || __0.m_shared == null)
                return true;

            // A non-positive stack argument means the item's own stack size is checked.
            int amount = __1 <= 0 ? __0.m_stack : __1;
            int existing = __instance.FindFreeStackSpace(__0.m_shared.m_name, __0.m_worldLevel);
            int free = StandaloneInventory.CountNormalFree(__instance);
            // For example, 30 requested, 10 units of room in existing stacks, 1 free normal slot
            // and a max stack of 20 gives 10 + 20 = 30, which is enough, so true.
            __result = existing + free * __0.m_shared.m_maxStackSize >= amount;
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
    internal static class StandaloneInventoryDropItemPatch
    {
        private static bool Prefix(InventoryGrid __instance, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
        {
            if (!StandaloneInventory.Active || __instance == null)
                return true;

            Inventory inventory = __instance.GetInventory();
            if (!StandaloneInventory.IsPlayerInventory(inventory))
                return true;

            int slot = StandaloneInventory.SlotIndexForPosition(inventory, pos);
            // A negative slot index means the position is not one of the standalone slots, so
            // vanilla handles the drop normally.
            if (slot < 0)
                return true;

            // A disabled slot or an item that does not fit rejects the drop: __result is false and
            // vanilla DropItem is skipped.
            if (!QoLRules.IsStandaloneSlotEnabled(slot) || !StandaloneInventory.ItemFitsSlot(item, slot))
            {
                __result = false;
                if (Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                        QoLRules.IsStandaloneSlotEnabled(slot) ? "That item does not belong in this slot." : "That slot is disabled.", 0, null);
                return false;
            }

            return true;
        }

        private static void Postfix(InventoryGrid __instance, Vector2i pos, bool __result)
        {
            // Only successful drops are followed up, because __result reflects whether vanilla
            // actually placed the item.
            if (!__result || !StandaloneInventory.Active || __instance == null)
                return;

            Inventory inventory = __instance.GetInventory();
            if (!StandaloneInventory.IsPlayerInventory(inventory))
                return;

            int slot = StandaloneInventory.SlotIndexForPosition(inventory, pos);
            if (!StandaloneInventory.IsEquipmentSlot(slot))
                return;

            ItemDrop.ItemData item = inventory.GetItemAt(pos.x, pos.y);
            Player player = Player.m_localPlayer;
            if (item == null || player == null)
                return;

            // Slot 4 bypasses vanilla EquipItem and uses the extra-utility path.
            if (slot == 4)
            {
                StandaloneInventory.EquipExtraUtility(player, item);
            }
            else
            {
                // Any exception from vanilla equipping is swallowed so the tail projection and
                // preview refresh below still run.
                try
                {
                    if (!player.IsItemEquiped(item))
                        player.EquipItem(item, false);
                }
                catch
                {
                }
            }
            // Runs after either equip branch, so the projection reflects the newly equipped item
            // before the preview is marked for redraw.
            StandaloneInventory.ProjectEquippedIntoTail(player);
            CharacterPreview.MarkDirty();
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.Changed))]
    internal static class StandaloneInventoryChangedAutoEquipPatch
    {
        private static void Postfix(Inventory __instance)
        {
            StandaloneInventory.OnInventoryChanged(__instance);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
    internal static class StandaloneInventorySelectionPatch
    {
        /// <summary>
        /// The triple-underscore parameters are InventoryGui's private drag fields injected by
        /// Harmony; they are read before vanilla acts on the selection.
        /// </summary>
        private static void Prefix(ItemDrop.ItemData ___m_dragItem, Inventory ___m_dragInventory, GameObject ___m_dragGo)
        {
            Player player = Player.m_localPlayer;
            if (!StandaloneInventory.Active || player == null || ___m_dragGo == null || ___m_dragItem == null || ___m_dragInventory == null)
                return;

            Inventory inventory = player.GetInventory();
            // Drags from any inventory other than the local player's are ignored, so chest
            // contents are never unequipped here.
            if (inventory != ___m_dragInventory)
                return;

            int slot = StandaloneInventory.SlotIndexForPosition(inventory, ___m_dragItem.m_gridPos);
            if (!StandaloneInventory.IsEquipmentSlot(slot))
                return;

            // An item dragged out of slot 4 is unequipped through the extra-utility path rather
            // than vanilla UnequipItem.
            if (slot == 4)
            {
                StandaloneInventory.TryHandleExtraUtilityUnequip(player, ___m_dragItem);
                return;
            }

            try
            {
                player.UnequipItem(___m_dragItem, false);
            }
            catch
            {
            }
        }

        private static void Postfix()
        {
            // Runs on every selection, whether or not the prefix acted, so the UI and preview
            // redraw after any drag.
            StandaloneInventoryUI.MarkDirty();
            CharacterPreview.MarkDirty();
        }
    }


    [HarmonyPatch(typeof(Player), nameof(Player.Load))]
    internal static class StandaloneInventoryPlayerLoadFinishedPatch
    {
        private static void Postfix(Player __instance)
        {
            // Reconciliation waits until Player.Load has finished, so it sees the fully loaded
            // inventory and equipment.
            if (StandaloneInventory.Active && __instance != null && __instance == Player.m_localPlayer)
                StandaloneInventory.ReconcileAll(__instance);
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    internal static class StandaloneInventoryEquipPatch
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // When the extra-utility handler claims the item it sets __result itself and the
            // negated return skips vanilla EquipItem; otherwise vanilla runs normally.
            return !StandaloneInventory.TryHandleExtraUtilityEquip(__instance, item, ref __result);
        }

        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            Player player = __instance as Player;
            // Called for any Player, with the vanilla result, including when the prefix skipped
            // vanilla and __result came from the extra-utility handler.
            if (player != null)
                StandaloneInventory.AfterVanillaEquip(player, item, __result);
        }
    }


    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    internal static class StandaloneInventoryUnequipPatch
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            // Same pattern as the equip prefix: a claimed extra-utility item skips vanilla
            // UnequipItem.
            return !StandaloneInventory.TryHandleExtraUtilityUnequip(__instance, item);
        }
        private static void Postfix(Humanoid __instance)
        {
            Player player = __instance as Player;
            if (player != null && player == Player.m_localPlayer)
                CharacterPreview.MarkDirty();
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsItemEquiped))]
    internal static class StandaloneInventoryIsEquippedPatch
    {
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // The postfix only ever turns false into true; a vanilla true is never overridden.
            if (__result)
                return;

            Player player = __instance as Player;
            if (player != null && player == Player.m_localPlayer && StandaloneInventory.IsExtraUtilityEquipped(item))
                __result = true;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UpdateEquipmentStatusEffects))]
    internal static class StandaloneInventoryUtilityEffectPatch
    {
        private static void Postfix(Humanoid __instance)
        {
            // Runs after vanilla has rebuilt equipment status effects, so the extra utility's
            // effect is added on top instead of being cleared by that rebuild.
            StandaloneInventory.AddExtraUtilityStatusEffect(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.CreateTombStone))]
    internal static class StandaloneInventoryDeathPreparePatch
    {
        private static void Prefix(Player __instance)
        {
            // As a prefix this runs before vanilla builds the tombstone, so BeforeDeath sees the
            // inventory before vanilla moves its contents.
            StandaloneInventory.BeforeDeath(__instance);
        }
    }
}
