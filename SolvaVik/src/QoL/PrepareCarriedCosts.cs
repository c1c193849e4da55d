/*
 * Patches building and crafting so that costs not covered by carried items can be drawn from
 * nearby chests. For building, `UpdatePlacement` records the placing player in thread-static
 * fields. The `TryPlacePiece` transpiler then injects a payment check before the "Placed "
 * message. A refused check throws a private exception, which the finalizer turns into a false
 * result. After a chest plan has paid, the `UpdatePlacement` transpiler routes `ConsumeResources`
 * through a wrapper that skips the matching consumption once. For crafting, a last-priority prefix
 * plans and enters a chest withdrawal around `DoCrafting`, and its finalizer always exits whatever
 * was entered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace SolvaVik.QoL
{
    [HarmonyPatch(typeof(Player), "TryPlacePiece", new Type[] { typeof(Piece) })]
    static class PrepareBuildingPatch
    {
        // Set only between the `HammerPlacement` prefix and finalizer, so `PayForPlacement` acts
        // only when `TryPlacePiece` runs inside `UpdatePlacement` for the same player;
        // `ThreadStatic` gives each thread its own copy.
        [ThreadStatic] private static Player placingPlayer;
        // Requirement array already paid from chests; `ConsumePlacementResources` matches it by
        // reference and clears it, so the skip happens at most once per placement.
        [ThreadStatic] private static Piece.Requirement[] paidResources;

        // Returns true to let placement go on: not this player's placement, feature disabled, free
        // build, carried materials suffice, or a chest plan committed. Returns false after showing
        // a message.
        static bool PayForPlacement(Player player, Piece piece)
        {
            SyncedSettings settings;
            if (placingPlayer != player || !ChestCrafting.Enabled(player, out settings) ||
                NearbyCraftingPreparation.FreeBuild(player, piece) ||
                NearbyCraftingActions.HasCarriedMaterials(
                    player, piece.m_resources, 0, 1, false))
            {
                return true;
            }
            if (player.GetInventory().ItemCheated(piece.m_resources, -1, true))
            {
                ChestAccessHandoff.Message("Use carried materials to build with cheat-marked items.");
                return false;
            }
            // Refuses while another box operation is running, so two chest transactions never
            // overlap.
            if (OwnerMaterialTransfer.Busy || ChestAccessHandoff.Busy)
            {
                ChestAccessHandoff.Message("Wait for the current box operation, then place again.");
                return false;
            }
            var plan = DirectChestCraft.PlanBuilding(player, piece.m_resources, settings.CraftRange);
            // No plan means the chests could not be read yet: access is requested and this
            // placement is refused, so the player must place again.
            if (plan == null)
            {
                RequestChestAccess(player, piece.m_resources, settings.CraftRange);
                return false;
            }
            if (!plan.CommitBuilding()) return false;
            // Recorded only after a successful commit, so the later `ConsumeResources` call does
            // not charge the inventory a second time.
            paidResources = piece.m_resources;
            return true;
        }

        static void RequestChestAccess(Player player, Piece.Requirement[] resources, float range)
        {
            // Begin receives a liveness check, a filter for chests holding useful resources, and a
            // completion callback. The callback re-plans with the same range and tells the player
            // whether a retry will work. A false return from Begin reports failure at once.
            if (!ChestAccessHandoff.Begin(player, range, 1, () =>
                player != null && !player.IsDead() && ChestCrafting.Enabled(
                    player, out SyncedSettings _), chest =>
                        NearbyCraftingActions.Useful(chest, resources), () =>
                {
                    if (player == null || player.IsDead() ||
                        !ChestCrafting.Enabled(player, out SyncedSettings _))
                    {
                        return;
                    }
                    ChestAccessHandoff.Message(
                        DirectChestCraft.PlanBuilding(player, resources, range) != null
                            ? "Nearby boxes ready. Place the piece again."
                            : "Nearby materials unavailable. Close the chest and try again.");
                }))
            {
                ChestAccessHandoff.Message(
                    "Nearby materials unavailable. Close the chest and try again.");
            }
        }

        // Thrown from the injected call to unwind out of `TryPlacePiece`, because injected code
        // cannot return from the patched method.
        sealed class PlacementDenied : Exception
        {
        }

        static void RequirePayment(Player player, Piece piece)
        {
            if (!PayForPlacement(player, piece)) throw new PlacementDenied();
        }

        // Swallows only `PlacementDenied`, turning it into a false result; any other exception is
        // passed on unchanged.
        static Exception Finalizer(Exception __exception, ref bool __result)
        {
            if (__exception is PlacementDenied)
            {
                __result = false;
                return null;
            }
            return __exception;
        }

        static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var sequence = instructions.ToList();
            // `Single` throws if the "Placed " string is missing or appears twice, so patching
            // fails rather than injecting at a wrong point.
            var anchor = sequence.Single(instruction =>
                instruction.opcode == OpCodes.Ldstr &&
                Equals(instruction.operand, "Placed "));
            int index = sequence.IndexOf(anchor);
            var label = new CodeInstruction(OpCodes.Ldarg_0);
            // Labels and exception blocks move to the new first instruction, so branches that
            // targeted the anchor now run the payment check first.
            anchor.MoveLabelsTo(label);
            anchor.MoveBlocksTo(label);
            sequence.InsertRange(index, new[]
            {
                label,
                new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Call,
                    typeof(PrepareBuildingPatch).GetMethod(nameof(RequirePayment),
                        BindingFlags.NonPublic | BindingFlags.Static))
            });
            return sequence;
        }

        [HarmonyPatch(typeof(Player), "UpdatePlacement", new Type[] { typeof(bool), typeof(float) })]
        static class HammerPlacement
        {
            // The previous values are saved in `__state` so a nested call restores the outer
            // placement's values instead of clearing them.
            static void Prefix(Player __instance,
                out (Player previous, Piece.Requirement[] paid) __state)
            {
                __state = (placingPlayer, paidResources);
                placingPlayer = __instance;
                paidResources = null;
            }

            // A finalizer rather than a postfix, so the fields are restored even when
            // `UpdatePlacement` throws.
            static void Finalizer(
                (Player previous, Piece.Requirement[] paid) __state)
            {
                placingPlayer = __state.previous;
                paidResources = __state.paid;
            }

            static void ConsumePlacementResources(
                Player player, Piece.Requirement[] resources, int qualityLevel,
                int itemQuality, int multiplier)
            {
                if (placingPlayer == player && paidResources != null &&
                    paidResources == resources && qualityLevel == 0 &&
                    itemQuality == -1 && multiplier == 1)
                {
                    paidResources = null;
                    return;
                }
                player.ConsumeResources(resources, qualityLevel, itemQuality, multiplier);
            }

            static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions)
            {
                var sequence = instructions.ToList();
                var consume = typeof(Player).GetMethod("ConsumeResources",
                    new[] { typeof(Piece.Requirement[]), typeof(int), typeof(int),
                        typeof(int) });
                var call = sequence.Single(instruction =>
                    (instruction.opcode == OpCodes.Call ||
                     instruction.opcode == OpCodes.Callvirt) &&
                    Equals(instruction.operand, consume));
                // Forced to `Call` because the replacement is static; `Callvirt` would need an
                // instance method.
                call.opcode = OpCodes.Call;
                call.operand = typeof(HammerPlacement).GetMethod(
                    nameof(ConsumePlacementResources), BindingFlags.NonPublic |
                        BindingFlags.Static);
                return sequence;
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    static class PrepareCraftingPatch
    {
        /// <summary>
        /// Runs last so other prefixes decide first. `__state` becomes true only when `Enter` was
        /// called, so the finalizer exits only what was entered.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static bool Prefix(Player __0, Recipe ___m_craftRecipe,
            ItemDrop.ItemData ___m_craftUpgradeItem, bool ___m_multiCrafting,
            int ___m_multiCraftAmount, ref bool __state)
        {
            SyncedSettings settings;
            if (__0 == null || ___m_craftRecipe == null ||
                !ChestCrafting.Enabled(__0, out settings)) return true;
            // Costs are ignored under the no-cost cheat or the `NoCraftCost` global key, so no
            // chest plan is made.
            if (!__0.NoCostCheat() &&
                (ZoneSystem.instance == null ||
                 !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)))
            {
                // With multi-crafting at 5, materials for five crafts are checked and planned;
                // otherwise for one.
                int multiplier = ___m_multiCrafting ? ___m_multiCraftAmount : 1;
                if (!NearbyCraftingActions.HasCarriedMaterials(
                    __0, ___m_craftRecipe, ___m_craftUpgradeItem, multiplier))
                {
                    bool supported = DirectChestCraft.Supports(__0, ___m_craftRecipe,
                        ___m_craftUpgradeItem);
                    var plan = supported
                        ? DirectChestCraft.Plan(__0, ___m_craftRecipe, multiplier,
                            settings.CraftRange, ___m_craftUpgradeItem)
                        : null;
                    if (plan == null)
                    {
                        ChestAccessHandoff.Message(supported
                            ? "Nearby materials unavailable. Close the chest and try again."
                            : "This recipe or special upgrade station requires carried materials.");
                        return false;
                    }
                    // Entered before the original `DoCrafting` runs, so the withdrawal is in
                    // effect while the game consumes materials.
                    plan.Enter();
                }
            }
            NearbyCraftingPreparation.Enter();
            __state = true;
            return true;
        }

        static Exception Finalizer(Exception __exception, bool __state)
        {
            if (!__state) return __exception;
            NearbyCraftingPreparation.Exit();
            // When a plan is active, its `Exit` receives the exception and decides what is
            // returned; otherwise the exception passes through.
            return DirectChestCraft.Current != null
                ? DirectChestCraft.Current.Exit(__exception) : __exception;
        }
    }
}
