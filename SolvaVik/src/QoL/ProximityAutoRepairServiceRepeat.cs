/*
 * Twice a second, restores worn equipment to full durability while the player stands within use
 * distance of a usable repair station that qualifies by tier or by identity. It shows one message
 * per scan and plays each station's effect once. Errors are logged, not thrown.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SolvaVik.QoL
{
    static class ProximityAutoRepairService
    {
        /// <summary>
        /// Shared scratch list, valid only during one `Tick`; the `finally` block empties it so
        /// stale items never carry over.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Worn =
            new List<ItemDrop.ItemData>();
        private static float nextScan;

        internal static void Tick(Player player, bool enabled)
        {
            if (!enabled || player == null || player.IsDead() ||
                Time.time < nextScan) return;
            // Set before the try block, so even a failing scan waits half a second before
            // retrying.
            nextScan = Time.time + .5f;
            try
            {
                if (CraftingStation.Instances == null) return;
                var inventory = player.GetInventory();
                if (inventory == null) return;
                Worn.Clear();
                inventory.GetWornItems(Worn);
                if (Worn.Count == 0) return;
                int repaired = 0;
                // The repair count is summed across stations. A repaired item reaches max
                // durability and later stations skip it, so each item counts once.
                foreach (var updater in CraftingStation.Instances)
                {
                    var station = updater as CraftingStation;
                    if (station == null || !station.m_canRepair ||
                        !QoLRules.IsWithinRepairRange(
                            Vector3.Distance(player.transform.position,
                                station.transform.position),
                            station.m_useDistance) ||
                        !station.CheckUsable(player, false)) continue;
                    repaired += RepairAtStation(player, station);
                    // Stops early once every worn item has been counted as repaired, since further
                    // stations can do nothing.
                    if (repaired >= Worn.Count) break;
                }
                if (repaired > 0 && MessageHud.instance != null)
                {
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                        "Equipment repaired.");
                }
            }
            catch (Exception exception)
            {
                if (Plugin.Instance != null)
                    Plugin.Instance.LogError("[BRAVARO] Proximity auto repair failed: " +
                        exception);
            }
            finally
            {
                Worn.Clear();
            }
        }

        /// <summary>
        /// Sets each qualifying item straight to max durability, with no cost, and plays the
        /// station's done effect once if anything changed.
        /// </summary>
        private static int RepairAtStation(Player player, CraftingStation station)
        {
            int repaired = 0;
            for (int i = 0; i < Worn.Count; i++)
            {
                var item = Worn[i];
                if (item == null || item.m_shared == null) continue;
                float max = item.GetMaxDurability();
                // A max of zero or less marks items without durability; items already full are
                // skipped and not counted.
                if (max <= 0f || item.m_durability >= max ||
                    !CanRepairAtStation(station, item)) continue;
                item.m_durability = max;
                repaired++;
            }
            if (repaired > 0 && station.m_repairItemDoneEffects != null)
            {
                station.m_repairItemDoneEffects.Create(
                    station.transform.position, Quaternion.identity);
            }
            return repaired;
        }

        /// <summary>
        /// A tier-4 station repairs anything that has a repair or crafting station. A higher tier
        /// passes regardless of level: a forge (2) handles a workbench (1) recipe. Equal tiers need
        /// the level, capped at 4, to reach `m_minStationLevel`: forge level 3 fails a recipe
        /// needing 4. Untiered stations must match by name or prefab.
        /// </summary>
        private static bool CanRepairAtStation(CraftingStation station,
            ItemDrop.ItemData item)
        {
            if (station == null || item == null || item.m_shared == null ||
                !item.m_shared.m_canBeReparied || ObjectDB.instance == null)
            {
                return false;
            }
            var recipe = ObjectDB.instance.GetRecipe(item);
            if (recipe == null)
            {
                return false;
            }
            // The crafting station is used when the recipe names no separate repair station.
            var requiredStation = recipe.m_repairStation != null
                ? recipe.m_repairStation : recipe.m_craftingStation;
            if (requiredStation == null)
            {
                return false;
            }
            string currentPrefab = station.gameObject != null
                ? station.gameObject.name : null;
            string requiredPrefab = requiredStation.gameObject != null
                ? requiredStation.gameObject.name : null;
            int currentTier = QoLRules.GetRepairStationTier(
                station.m_name, currentPrefab);
            int requiredTier = QoLRules.GetRepairStationTier(
                requiredStation.m_name, requiredPrefab);
            if (currentTier == 4)
            {
                return true;
            }
            if (currentTier > 0 && requiredTier > 0)
            {
                if (!QoLRules.CanRepairTierAtOrAbove(currentTier, requiredTier))
                {
                    return false;
                }
                return currentTier > requiredTier ||
                    Math.Min(station.GetLevel(true), 4) >= recipe.m_minStationLevel;
            }
            return QoLRules.StationIdentifiersMatch(
                station.m_name, currentPrefab,
                requiredStation.m_name, requiredPrefab) &&
                Math.Min(station.GetLevel(true), 4) >= recipe.m_minStationLevel;
        }
    }
}
