/*
 * Lets crafting and building draw materials from nearby chests. OnCraftPressed starts
 * NearbyCraftingActions, and UpdateRecipe is patched to hold the craft timer while Waiting reports
 * pending materials: through an IL gate before DoCrafting, or by zeroing a float argument when the
 * IL pattern is not found. DirectChestCraft plans debits from the player inventory first, then
 * from chests. Inside Enter/Exit it replaces Player.ConsumeResources with a Consume that snapshots
 * and restores inventories on failure. The remaining patches protect held chests, tighten AddItem,
 * and suppress Sit on Alt+X.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.UI;

namespace SolvaVik.QoL
{
    [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
    internal static class CraftChestAccessPatch
    {
        /// <summary>
        /// Harmony's triple-underscore parameters inject the private m_craftRecipe and m_craftTimer
        /// fields of InventoryGui.
        /// </summary>
        private static void Postfix(InventoryGui __instance, Recipe ___m_craftRecipe, float ___m_craftTimer) { NearbyCraftingActions.Start(__instance, ___m_craftRecipe, ___m_craftTimer); }
    }
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
    internal static class CraftChestWaitPatch
    {
        /// <summary>
        /// Set by the transpiler when its gate is installed. It makes the prefix below stand aside,
        /// so the timer is not held twice.
        /// </summary>
        private static bool hasCompletionGate;
        /// <summary>
        /// Fallback used only without the IL gate. While a craft is running (timer at or above 0)
        /// and materials are pending, the second float argument (__1) of UpdateRecipe is forced to
        /// 0.
        /// </summary>
        private static void Prefix(InventoryGui __instance, ref float __1, ref float ___m_craftTimer) { if (!hasCompletionGate && ___m_craftTimer >= 0f && NearbyCraftingActions.Waiting(__instance)) __1 = 0f; }
        /// <summary>
        /// Called from the injected IL right before DoCrafting. It returns true to let the craft
        /// finish. Otherwise it pins m_craftTimer to the loaded local value and returns false, so
        /// the IL branches to the original skip label.
        /// </summary>
        private static bool ReadyToFinish(InventoryGui gui, float duration, ref float timer)
        {
            if (!NearbyCraftingActions.Waiting(gui)) return true;
            timer = duration;
            return false;
        }
        private static bool LoadsLocal(OpCode opcode) { return opcode == OpCodes.Ldloc || opcode == OpCodes.Ldloc_S || opcode == OpCodes.Ldloc_0 || opcode == OpCodes.Ldloc_1 || opcode == OpCodes.Ldloc_2 || opcode == OpCodes.Ldloc_3; }
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Hold the player's crafting timer at the moment it would finish while nearby materials are still pending.
            List<CodeInstruction> code = instructions.ToList();
            MethodInfo craft = AccessTools.Method(typeof(InventoryGui), "DoCrafting", new[] { typeof(Player) });
            FieldInfo timer = AccessTools.Field(typeof(InventoryGui), "m_craftTimer");
            // Takes the position of the call to DoCrafting(Player) only when exactly one such call
            // exists. Otherwise -1 makes the shape check below fail.
            int index = code.Where(instruction => craft != null && instruction.Calls(craft)).ToList().Count == 1 ? code.IndexOf(code.First(instruction => craft != null && instruction.Calls(craft))) : -1;
            hasCompletionGate = false;
            // Expects ldloc, blt.un to the skip label, ldarg.0, ldarg.1, call DoCrafting, and a
            // store to m_craftTimer three instructions after the call. Any mismatch returns the
            // code unchanged with hasCompletionGate false, so the prefix fallback is used instead.
            if (timer == null || index <= 3 || index + 4 >= code.Count || (code[index - 3].opcode != OpCodes.Blt_Un_S && code[index - 3].opcode != OpCodes.Blt_Un) || !LoadsLocal(code[index - 4].opcode) || code[index - 2].opcode != OpCodes.Ldarg_0 || code[index - 1].opcode != OpCodes.Ldarg_1 || !code[index + 3].StoresField(timer)) return code;
            object skip = code[index - 3].operand;
            CodeInstruction duration = new CodeInstruction(code[index - 4].opcode, code[index - 4].operand);
            CodeInstruction anchor = new CodeInstruction(OpCodes.Ldarg_0);
            // Moving the labels makes every jump that reached the DoCrafting call sequence pass
            // through the new gate first.
            code[index - 2].MoveLabelsTo(anchor);
            // Inserts: this, the same local the comparison loaded, the address of m_craftTimer,
            // the call to ReadyToFinish, and brfalse to the same skip label.
            code.InsertRange(index - 2, new[] { anchor, duration, new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldflda, timer), new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(CraftChestWaitPatch), nameof(ReadyToFinish))), new CodeInstruction(OpCodes.Brfalse, skip) });
            // Insertion starts at index - 2, so index - 3 is still the original comparison branch.
            // It is widened to the long form because the added instructions can push its target
            // out of short-branch range.
            code[index - 3].opcode = OpCodes.Blt_Un;
            hasCompletionGate = true;
            return code;
        }
    }
    /// <summary>
    /// One planned craft or building placement, with the exact stacks it will debit from the player
    /// and from chests.
    /// </summary>
    internal sealed class DirectChestCraft
    {
        /// <summary>
        /// Set by Enter and cleared in Exit's finally. The ConsumeResources prefix reads it to find
        /// the plan in effect.
        /// </summary>
        [ThreadStatic] internal static DirectChestCraft Current;
        /// <summary>
        /// Once a rollback fails this stays set, and Supports and Plan refuse every later request.
        /// </summary>
        private static bool paused;
        private readonly Player player; private readonly Recipe recipe; private readonly int amount, quality; private readonly ItemDrop.ItemData upgrade; private bool upgradeWasEquipped; private readonly float range; private readonly List<Debit> debits = new List<Debit>(); private QuickStackTransfer.Snapshot playerBeforeCraft; private bool committed; private bool restoreOnException;
        private DirectChestCraft(Player player, Recipe recipe, int quality, int amount, float range, ItemDrop.ItemData upgrade) { this.player = player; this.recipe = recipe; this.amount = amount; this.quality = quality; this.upgrade = upgrade; this.range = range; }
        /// <summary>
        /// Excludes recipes needing only one ingredient, a missing upgrade item, the no-cost cheat,
        /// the NoWorkbench global key, and stations that are upgraders.
        /// </summary>
        internal static bool Supports(Player player, Recipe recipe, ItemDrop.ItemData upgrade) { if (paused || player == null || recipe == null || recipe.m_requireOnlyOneIngredient || (upgrade != null && !player.GetInventory().ContainsItem(upgrade)) || player.NoCostCheat() || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)) return false; CraftingStation station = ChestCrafting.GetStation(player); return station == null || !station.m_upgrader; }
        /// <summary>
        /// The planned quality is one above the item being upgraded, or 1 for a new craft. Example:
        /// upgrading a quality 2 item plans quality 3.
        /// </summary>
        internal static DirectChestCraft Plan(Player player, Recipe recipe, int amount, float range, ItemDrop.ItemData upgrade = null) { return Plan(player, recipe, recipe.m_resources, upgrade == null ? 1 : upgrade.m_quality + 1, amount, range, upgrade); }
        internal static DirectChestCraft PlanBuilding(Player player, Piece.Requirement[] resources, float range) { return Plan(player, null, resources, 0, 1, range, null); }
        /// <summary>
        /// Both source queries plan with ownedOnly false, only to list the chests that would
        /// contribute. They return null when no plan is possible.
        /// </summary>
        internal static HashSet<Container> BuildingSources(Player player, Piece.Requirement[] resources, float range) { return Sources(Plan(player, null, resources, 0, 1, range, null, false)); }
        internal static HashSet<Container> CraftingSources(Player player, Recipe recipe, int amount, float range, ItemDrop.ItemData upgrade) { return Sources(Plan(player, recipe, recipe.m_resources, upgrade == null ? 1 : upgrade.m_quality + 1, amount, range, upgrade, false)); }
        private static HashSet<Container> Sources(DirectChestCraft plan) { if (plan == null) return null; HashSet<Container> result = new HashSet<Container>(); foreach (Debit debit in plan.debits) if (debit.Chest != null) result.Add(debit.Chest); return result; }
        /// <summary>
        /// Each need is filled from the player inventory first, then from chests in the order
        /// Available returns them. Any need left unfilled fails the whole plan. A plan that takes
        /// nothing from a chest also returns null, leaving the game's own deduction alone. Example:
        /// a need of 10 with player 4, chest A 3 and chest B 5 gives debits of 4, 3 and 3.
        /// </summary>
        private static DirectChestCraft Plan(Player player, Recipe recipe, Piece.Requirement[] resources, int quality, int amount, float range, ItemDrop.ItemData upgrade, bool ownedOnly = true)
        {
            if (paused || amount < 1) return null;
            Inventory inventory = player.GetInventory();
            if (!QuickStackTransfer.ValidGrid(inventory) || upgrade != null && !inventory.ContainsItem(upgrade)) return null;
            DirectChestCraft plan = new DirectChestCraft(player, recipe, quality, amount, range, upgrade);
            List<Container> chests = NearbyCraftingPreparation.Available(player, range, true, ownedOnly);
            // Chests currently held by OwnerMaterialTransfer are never debited.
            chests.RemoveAll(OwnerMaterialTransfer.Held);
            List<Inventory> inventories = chests.ConvertAll(chest => chest.GetInventory());
            List<MaterialWithdrawal.Need> needs = NearbyCraftingPreparation.CollectNeeds(player, resources, quality, amount, false, inventories, true);
            if (needs == null) return null;
            bool sourceDebit = false;
            // Counts what earlier needs already claimed from each stack, so two needs matching one
            // stack cannot promise more than it holds.
            Dictionary<ItemDrop.ItemData, int> claimed = new Dictionary<ItemDrop.ItemData, int>();
            foreach (MaterialWithdrawal.Need need in needs)
            {
                int remaining = plan.AddDebits(inventory, null, need, need.Amount, claimed);
                foreach (Container chest in chests)
                {
                    if (remaining == 0) break;
                    int before = remaining;
                    remaining = plan.AddDebits(chest.GetInventory(), chest, need, remaining, claimed);
                    sourceDebit |= remaining < before;
                }
                if (remaining != 0) return null;
            }
            return sourceDebit ? plan : null;
        }
        private int AddDebits(Inventory inventory, Container chest, MaterialWithdrawal.Need need, int remaining, Dictionary<ItemDrop.ItemData, int> allocated)
        {
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (remaining == 0) break;
                // Skips the item being upgraded, equipped items, non-matching items, and cheated
                // items stored in chests.
                if (item == upgrade || !MaterialWithdrawal.Matches(item, need, Game.m_worldLevel) || item.m_equipped || chest != null && item.m_cheated) continue;
                int used; allocated.TryGetValue(item, out used);
                // Example: a stack of 20 with 15 already claimed and 10 still needed yields a
                // debit of 5.
                int count = Math.Min(remaining, Math.Max(0, item.m_stack - used));
                if (count == 0) continue;
                debits.Add(new Debit { Inventory = inventory, Item = item, Count = count, Chest = chest });
                allocated[item] = used + count;
                remaining -= count;
            }
            return remaining;
        }
        /// <summary>
        /// A CraftAborted from Consume is absorbed by Exit, so the method then returns false. Any
        /// other error is rethrown after rollback.
        /// </summary>
        internal bool CommitBuilding() { Enter(); Exception thrown = null; try { Consume(); } catch (Exception ex) { thrown = ex; } thrown = Exit(thrown); if (thrown != null) throw thrown; return committed; }
        /// <summary>
        /// Must be paired with Exit. It records the player inventory and whether the upgrade item
        /// is equipped, so Exit can restore both.
        /// </summary>
        internal void Enter() { playerBeforeCraft = new QuickStackTransfer.Snapshot(player.GetInventory()); upgradeWasEquipped = upgrade != null && player.IsItemEquiped(upgrade); Current=this; NearbyCraftingPreparation.Preparing=true; }
        /// <summary>
        /// Restores the player only if nothing committed and Consume started, an error arrived, or
        /// the upgrade item disappeared. It then tries to re-equip the upgrade item. The finally
        /// always clears Current and Preparing and resets the known inventory. A failed rollback
        /// pauses the feature and is returned alone or alongside the original error.
        /// </summary>
        internal Exception Exit(Exception error) { try {
                bool upgradeConsumed = upgrade != null && !player.GetInventory().ContainsItem(upgrade);
                if (!committed && (restoreOnException || error != null || upgradeConsumed)) {
                    playerBeforeCraft.Restore();
                    if (upgradeWasEquipped && !player.IsItemEquiped(upgrade) && !player.EquipItem(upgrade, false)) Plugin.Instance?.LogWarning("[BRAVARO Direct Craft] Restored upgrade item to inventory, but it could not be re-equipped.");
                }
                return error is CraftAborted ? null : error;
            } catch (Exception rollbackFailure) { paused=true; Plugin.Instance?.LogError("[BRAVARO Direct Craft] Player rollback failed: "+rollbackFailure); return error == null ? rollbackFailure : new AggregateException(error, rollbackFailure);
            } finally { Current=null; NearbyCraftingPreparation.Preparing=false; StandaloneInventory.ResetKnownInventory(player); } }
        private sealed class Debit { internal Inventory Inventory; internal ItemDrop.ItemData Item; internal int Count; internal Container Chest; }
        internal bool Matches(Player who, Recipe currentRecipe, int quality, int count)
        {
            // A committed plan never matches again, so each plan is consumed at most once.
            return !committed && player == who && recipe == currentRecipe && quality == this.quality && count == amount;
        }
        private bool IsChestReady(Container chest) { return chest != null && !OwnerMaterialTransfer.Held(chest) && QuickStackService.Ready(chest, ContainerService.GetNetView(chest), player, range); }
        private void Save(Container chest) { QuickStackService.SaveVerified(chest, ContainerService.GetNetView(chest), player, range); }
        /// <summary>
        /// Before each debit, it checks that the stack still exists, still holds enough, and that
        /// its chest is ready. It snapshots each chest before that chest's first debit, and
        /// requires the stack to drop by exactly the debit. Chests are saved only after all debits
        /// succeed. On failure each touched chest is restored and saved, and a chest that cannot be
        /// restored pauses the feature. CraftAborted is always thrown, leaving the player rollback
        /// to Exit.
        /// </summary>
        private void Consume()
        {
            restoreOnException=true;
            // Mutate the player and all selected chest inventories as one transaction.
            Dictionary<Container, QuickStackTransfer.Snapshot> chestBefore=new Dictionary<Container, QuickStackTransfer.Snapshot>(); HashSet<Container> chests=new HashSet<Container>();
            try {
                foreach (Debit debit in debits) {
                    if (!debit.Inventory.ContainsItem(debit.Item) || debit.Item.m_stack < debit.Count || (debit.Chest != null && !IsChestReady(debit.Chest))) throw new InvalidOperationException("Materials changed before debit.");
                    if (debit.Chest != null) { if (!chestBefore.ContainsKey(debit.Chest)) chestBefore.Add(debit.Chest, new QuickStackTransfer.Snapshot(debit.Inventory)); chests.Add(debit.Chest); }
                    int oldStack=debit.Item.m_stack;
                    // Example: a stack of 10 debited by 4 must show 6. A stack removed entirely
                    // counts as 0, so a full debit of 10 passes.
                    if (!debit.Inventory.RemoveItem(debit.Item, debit.Count) || ((debit.Inventory.ContainsItem(debit.Item) ? debit.Item.m_stack : 0) != oldStack - debit.Count)) throw new InvalidOperationException("The inventory rejected the debit.");
                }
                foreach (Container chest in chests)
                {
                    Save(chest);
                }
                // Set only after every chest save returned, which tells Exit not to roll back.
                committed=true;
            } catch (Exception failure) {
                bool unsafeRollback=false;
                foreach (Container chest in chests) { try { if (!IsChestReady(chest)) throw new InvalidOperationException("Chest ownership changed during rollback."); chestBefore[chest].Restore(); Save(chest); } catch (Exception rollbackFailure) { unsafeRollback=true; Plugin.Instance?.LogError("[BRAVARO Direct Craft] Chest rollback failed: "+rollbackFailure); } }
                paused |= unsafeRollback;
                Plugin.Instance?.LogWarning("[BRAVARO Direct Craft] Craft cancelled: "+failure.Message);
                ChestAccessHandoff.Message(unsafeRollback ? "Nearby chest crafting paused after a save error." : (recipe == null ? "Nearby materials changed. Try placing again." : "Nearby materials changed. Try crafting again."));
                throw new CraftAborted();
            }
        }
        /// <summary>
        /// Marker for a cancellation already logged and shown to the player; Exit turns it into no
        /// error.
        /// </summary>
        private sealed class CraftAborted : Exception { }
        // Player.ConsumeResources is the shared deduction path.
        [HarmonyPatch(typeof(Player), "ConsumeResources")]
        private static class ConsumeDirectly
        {
            /// <summary>
            /// Acts only for the current plan, an argument __2 of -1, matching quality (__1) and
            /// amount (__3), and the recipe's own resource array. It then runs Consume and returns
            /// false to skip the game's deduction. Exceptions from Consume propagate.
            /// </summary>
            private static bool Prefix(Player __instance, Piece.Requirement[] __0, int __1, int __2, int __3)
            {
                DirectChestCraft plan=Current;
                if (plan == null || __2 != -1 || !plan.Matches(__instance,plan.recipe,__1,__3) || __0 != plan.recipe.m_resources) return true;
                plan.Consume();
                return false;
            }
        }
    }
    [HarmonyPatch(typeof(WearNTear), "Destroy")]
    internal static class EscrowDestructionGuard { private static bool Prefix(WearNTear __instance) { foreach (Container container in __instance.GetComponentsInChildren<Container>()) if (OwnerMaterialTransfer.Held(container)) return false; return true; } }
    [HarmonyPatch(typeof(Container), nameof(Container.CanBeRemoved))]
    internal static class EscrowRemovalGuard { private static void Postfix(Container __instance, ref bool __result) { if (OwnerMaterialTransfer.Held(__instance)) __result = false; } }
    [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
    internal static class ExplicitInventoryPositionPatch
    {
        // Outside temporary inventories, an add at a cell outside the grid or at an occupied cell
        // is refused and reports false, without running the original.
        internal static bool Prefix(Inventory __instance, ItemDrop.ItemData __0, Vector2i __1, ref bool __result) { if (__instance == null || InventoryCapacity.IsTemporary(__instance)) return true; int h = __instance.GetHeight(); if (__1.x < 0 || __1.y < 0 || __1.x >= __instance.GetWidth() || __1.y >= h || __instance.GetItemAt(__1.x, __1.y) != null) { __result=false; return false; } return true; }
    }
    [HarmonyPatch(typeof(Player), "Update")]
    internal static class FoodHotkeySitSuppressionPatch
    {
        /// <summary>
        /// Only for the local player, on the frame X is pressed while either Alt is held. It clears
        /// the Sit and JoySit button state, and any input exception is ignored.
        /// </summary>
        private static void Prefix(Player __instance) { if (__instance == null || __instance != Player.m_localPlayer || !(Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) || !Input.GetKeyDown(KeyCode.X)) return; try { ZInput.ResetButtonStatus("Sit"); ZInput.ResetButtonStatus("JoySit"); } catch { } }
    }
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) })]
    internal static class FullPlayerInventoryAdditionPatch
    {
        // Applies only when the inventory has no free cell and the matching stacks cannot take the
        // whole stack. The part that fits is merged, the rest stays in __0, and the method reports
        // false. Example: a stack of 30 with room for 20 adds a clone of 20, leaves 10 in __0, and
        // returns false. The inner AddItem re-enters this prefix, but the clone fits entirely, so
        // it passes through. A count that does not rise by exactly the merged amount restores the
        // inventory and rethrows.
        internal static bool Prefix(Inventory __instance, ItemDrop.ItemData __0, ref bool __result)
        {
            if (__instance == null || __0 == null || __0.m_shared == null || __0.m_stack <= 0 || InventoryCapacity.IsTemporary(__instance) || InventoryCapacity.FreeCells(__instance) > 0) return true;
            long fit = InventoryCapacity.MatchingStackSpace(__instance, __0);
            if (fit >= __0.m_stack) return true;
            if (fit > 0)
            {
                QuickStackTransfer.Snapshot before = new QuickStackTransfer.Snapshot(__instance);
                ItemDrop.ItemData part = __0.Clone(); part.m_stack = (int)fit;
                int oldCount = QuickStackTransfer.RawCount(__instance, __0);
                try
                {
                    if (!__instance.AddItem(part) || QuickStackTransfer.RawCount(__instance, __0) != oldCount + (int)fit) throw new InvalidOperationException("Partial inventory merge was not verified.");
                    __0.m_stack -= (int)fit;
                }
                catch { before.Restore(); throw; }
            }
            __result = false;
            return false;
        }
    }
}
