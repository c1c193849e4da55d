/*
 * Restores durability of worn items when the player stands near a usable repair station, at most
 * every half second. Tick fills the shared Worn list and walks every in-range station. At each
 * station, RepairAtStation fixes the items CanRepairAtStation accepts. Worn is cleared in finally,
 * so it never holds items between ticks. Station eligibility compares QoLRules tiers first and
 * falls back to matching names plus station level.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SolvaVik.QoL
{
    internal static class ProximityAutoRepairService
    {
        /// <summary>
        /// Set before any work, so a scan that throws still waits 0.5 s.
        /// </summary>
        private static float nextScan;
        private static readonly List<ItemDrop.ItemData> Worn = new();

        internal static void Tick(Player player, bool enabled)
        {
            if (!enabled || player == null || player.IsDead() || Time.time < nextScan)
                return;
            nextScan = Time.time + 0.5f;
            try
            {
                if (CraftingStation.Instances == null)
                    return;
                Inventory inventory = player.GetInventory();
                if (inventory == null)
                    return;
                Worn.Clear();
                inventory.GetWornItems(Worn);
                if (Worn.Count == 0)
                    return;
                int repaired = 0;
                foreach (var updater in CraftingStation.Instances)
                {
                    var station = updater as CraftingStation;
                    if (station == null || !station.m_canRepair ||
                        !QoLRules.IsWithinRepairRange(Vector3.Distance(player.transform.position,
                            station.transform.position), station.m_useDistance) ||
                        !station.CheckUsable(player, false))
                        continue;
                    repaired += RepairAtStation(player, station);
                    // Items repaired at one station are full and skipped later, so each item
                    // counts once.
                    if (repaired >= Worn.Count)
                        break;
                }

                if (repaired > 0 && MessageHud.instance != null)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "Equipment repaired.");
            }
            catch (Exception ex)
            {
                if (Plugin.Instance != null)
                    Plugin.Instance.LogError("[BRAVARO] Proximity auto repair failed: " + ex);
            }
            finally
            {
                Worn.Clear();
            }
        }

        /// <summary>
        /// Sets each eligible item to max durability and plays the station's effect once if any
        /// item changed. Items with no max durability or already full are skipped.
        /// </summary>
        private static int RepairAtStation(Player player, CraftingStation station)
        {
            int repaired = 0;
            for (int i = 0; i < Worn.Count; i++)
            {
                ItemDrop.ItemData item = Worn[i];
                if (item == null || item.m_shared == null)
                    continue;
                float max = item.GetMaxDurability();
                if (max <= 0f || item.m_durability >= max)
                    continue;
                if (!CanRepairAtStation(station, item))
                    continue;
                item.m_durability = max;
                repaired++;
            }
            if (repaired > 0 && station.m_repairItemDoneEffects != null)
                station.m_repairItemDoneEffects.Create(station.transform.position, Quaternion.identity);
            return repaired;
        }

        /// <summary>
        /// Uses the recipe's repair station, or else its crafting station, and tiers both stations
        /// by name and prefab. Example: for forge gear (tier 2), a tier-3 station passes outright.
        /// A tier-2 station passes only if its level, capped at 4, reaches m_minStationLevel. If
        /// either tier is 0, the names must match, then the same level check applies.
        /// </summary>
        private static bool CanRepairAtStation(CraftingStation station, ItemDrop.ItemData item)
        {
            if (station == null || item == null || item.m_shared == null || !item.m_shared.m_canBeReparied)
                return false;
            if (ObjectDB.instance == null)
                return false;
            Recipe recipe = ObjectDB.instance.GetRecipe(item);
            if (recipe == null)
                return false;
            CraftingStation required = recipe.m_repairStation != null ? recipe.m_repairStation : recipe.m_craftingStation;
            if (required == null)
                return false;
            string currentPrefab = station.gameObject != null ? station.gameObject.name : null;
            string requiredPrefab = required.gameObject != null ? required.gameObject.name : null;
            int currentTier = QoLRules.GetRepairStationTier(station.m_name, currentPrefab);
            int requiredTier = QoLRules.GetRepairStationTier(required.m_name, requiredPrefab);

            // Magetable (Galdr Table tier) is the highest repair tier.
            // It can repair any other station's requirements; its own need the level check.
            if (currentTier == 4 && requiredTier != 4)
                return true;

            if (currentTier > 0 && requiredTier > 0)
            {
                if (!QoLRules.CanRepairTierAtOrAbove(currentTier, requiredTier))
                    return false;
                // Same tier: fall through to the recipe's minStationLevel (e.g.
                // workbench level 3 repairs level-3 workbench gear).
                if (currentTier > requiredTier)
                    return true;
                int effectiveLevel = Math.Min(station.GetLevel(resourcesSpent: true), 4);
                return effectiveLevel >= recipe.m_minStationLevel;
            }
            if (!QoLRules.StationIdentifiersMatch(station.m_name, currentPrefab, required.m_name, requiredPrefab))
                return false;
            int effective = Math.Min(station.GetLevel(resourcesSpent: true), 4);
            return effective >= recipe.m_minStationLevel;
        }
    }
}
