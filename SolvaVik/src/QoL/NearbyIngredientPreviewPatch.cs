/*
 * Replaces the game's choice of first usable ingredient with one that also counts materials in
 * nearby boxes. It acts only while the materials UI context is active and preparation is not
 * running. Returning false skips the original method, and returning true lets it run unchanged.
 */
using System;
using HarmonyLib;
using UnityEngine;
namespace SolvaVik.QoL;

[HarmonyPatch(typeof(Player), nameof(Player.GetFirstRequiredItem))]
internal static class NearbyIngredientPreviewPatch
{
    private static bool Prefix(Player __instance, Recipe __1, int __2, ref int __3, ref int __4, int __5, ref ItemDrop.ItemData __result)
    {
        if (NearbyCraftingPreparation.Executing || !NearbyMaterialsUiContext.Active || __1 == null || !ChestCrafting.Enabled(__instance, out SyncedSettings s)) return true;
        CraftingStation station = ChestCrafting.GetStation(__instance);
        foreach (Piece.Requirement req in __1.m_resources)
        {
            if (req == null || req.m_resItem == null || (station != null && station.m_upgrader != req.m_upgraderResource) || (station == null && req.m_upgraderResource)) continue;
            int amount = req.GetAmount(__2) * __5;
            if (amount <= 0) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            // Qualities are tried from 0 upward. The first is used whose count on the player and
            // in boxes reaches the amount and for which a matching item can be found.
            for (int q = 0; q <= req.m_resItem.m_itemData.m_shared.m_maxQuality; q++)
            {
                if (ChestCrafting.Count(__instance, name, s.CraftRange, q, true) < amount) continue;
                ItemDrop.ItemData sample = null;
                // The player's inventory is searched before the available boxes, and the item must
                // be at least the current world level.
                foreach (ItemDrop.ItemData item in __instance.GetInventory().GetAllItems()) if (item.m_shared.m_name == name && item.m_quality == q && item.m_worldLevel >= Game.m_worldLevel) { sample = item; break; }
                if (sample == null) foreach (Container c in NearbyCraftingPreparation.Available(__instance, s.CraftRange))
                    {
                        foreach (ItemDrop.ItemData item in c.GetInventory().GetAllItems()) if (item.m_shared.m_name == name && item.m_quality == q && item.m_worldLevel >= Game.m_worldLevel) { sample = item; break; }
                        if (sample != null) break;
                    }
                if (sample == null) continue;
                // The caller receives a clone rather than the stored item itself.
                __3 = amount; __4 = req.m_extraAmountOnlyOneIngredient; __result = sample.Clone(); return false;
            }
        }
        return true;
    }
}
