/*
 * Lets inventory crafting take missing materials from nearby chests. The prefix runs last and can
 * leave DoCrafting alone, cancel it with a message, or enter a DirectChestCraft plan. It then
 * enters NearbyCraftingPreparation before the original runs. The finalizer exits both.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace SolvaVik.QoL;

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
internal static class PrepareCraftingPatch
{
    [HarmonyPriority(Priority.Last)]
    static bool Prefix(Player __0, Recipe ___m_craftRecipe, ItemDrop.ItemData ___m_craftUpgradeItem,
        bool ___m_multiCrafting, int ___m_multiCraftAmount, ref bool __state)
    {
        if (__0 == null || ___m_craftRecipe == null || !ChestCrafting.Enabled(__0, out var s)) return true;
        // No-cost cheat or the global no-craft-cost key skips chest planning but still enters
        // preparation.
        if (!__0.NoCostCheat() &&
            (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost)))
        {
            // Multi-craft checks and plans for the whole batch amount.
            int amount = ___m_multiCrafting ? ___m_multiCraftAmount : 1;
            if (!NearbyCraftingActions.HasCarriedMaterials(__0, ___m_craftRecipe, ___m_craftUpgradeItem, amount))
            {
                bool supported = DirectChestCraft.Supports(__0, ___m_craftRecipe, ___m_craftUpgradeItem);
                var plan = supported ? DirectChestCraft.Plan(__0, ___m_craftRecipe, amount, s.CraftRange, ___m_craftUpgradeItem) : null;
                if (plan == null)
                {
                    ChestAccessHandoff.Message(supported
                        ? "Nearby materials unavailable. Close the chest and try again."
                        : "This recipe or special upgrade station requires carried materials.");
                    return false;
                }
                plan.Enter();
            }
        }
        NearbyCraftingPreparation.Enter();
        __state = true;
        return true;
    }

    /// <summary>
    /// __state is true only once preparation was entered, so a cancelled craft never exits. A
    /// current plan's Exit decides which exception escapes.
    /// </summary>
    static Exception Finalizer(Exception __exception, bool __state)
    {
        if (__state)
        {
            NearbyCraftingPreparation.Exit();
            if (DirectChestCraft.Current != null) return DirectChestCraft.Current.Exit(__exception);
        }
        return __exception;
    }
}
