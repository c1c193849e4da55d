/*
 * Tracks every live Container through Awake and OnDestroyed patches. Answers range queries with a
 * short cache and filters out containers the player cannot or should not use. Takes network
 * ownership and persists inventory changes. QuickStackService moves backpack items into nearby
 * chests that already hold the same item. ProximityAutoRepairService checks about twice a second
 * and restores worn equipment to full durability at repair stations in range whose tier or
 * identity fits each item's recipe.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SolvaVik.QoL
{
    internal static class ContainerService
    {
        /// <summary>
        /// The set is filled by ContainerAwakePatch and emptied by ContainerDestroyedPatch. A
        /// HashSet ignores duplicate adds.
        /// </summary>
        private static readonly HashSet<Container> Containers = new HashSet<Container>();
        /// <summary>
        /// If this is null, ContainerAccessAllowed treats every container as accessible.
        /// </summary>
        private static readonly System.Reflection.MethodInfo CheckAccessMethod =
            AccessTools.Method(typeof(Container), "CheckAccess", new Type[] { typeof(long) });
        private static readonly System.Reflection.MethodInfo SaveMethod =
            AccessTools.Method(typeof(Container), "Save");
        /// <summary>
        /// The cache is reused only for the same player, a range within 0.01, movement under one
        /// unit, before expiry, and when not marked dirty.
        /// </summary>
        private static readonly List<Container> CachedNearby = new List<Container>();
        private static Player cachedPlayer;
        private static Vector3 cachedPosition;
        private static float cachedRange;
        private static float cacheExpiresAt;
        private static bool cacheDirty = true;

        /// <summary>
        /// Any add or remove marks the cache dirty, so the next query rescans.
        /// </summary>
        internal static void Add(Container c) { if (c != null) { Containers.Add(c); cacheDirty = true; } }

        internal static void Remove(Container c)
        {
            if (c == null) return;
            Containers.Remove(c);
            cacheDirty = true;
        }

        internal static List<Container> Nearby(Player player, float range)
        {
            // Each call returns a new list, so callers cannot alter CachedNearby.
            var result = new List<Container>();
            if (player == null) return result;
            var origin = player.transform.position;
            float now = Time.unscaledTime;
            if (!cacheDirty &&
                cachedPlayer == player &&
                Math.Abs(cachedRange - range) < 0.01f &&
                now < cacheExpiresAt &&
                (origin - cachedPosition).sqrMagnitude < 1f)
            {
                result.AddRange(CachedNearby);
                return result;
            }
            long uid = player.GetPlayerID();
            float r2 = range * range;
            var stale = new List<Container>();
            foreach (var c in Containers)
            {
                // Destroyed Unity objects compare equal to null. They are gathered here and
                // removed after the loop, because a HashSet cannot change during foreach.
                if (c == null) { stale.Add(c); continue; }
                try
                {
                    // Compares squared distances to skip a square root. A range of 20 tests
                    // against 400.
                    if ((origin - c.transform.position).sqrMagnitude > r2) continue;
                    if (c.GetInventory() == null) continue;
                    if (c.IsInUse()) continue;
                    // Tombstones, ships and Vagon containers are excluded. Requiring a Piece keeps
                    // only player-built containers.
                    if (c.GetComponentInParent<TombStone>() != null) continue;
                    if (c.GetComponentInParent<Ship>() != null || c.GetComponentInParent<Vagon>() != null) continue;
                    if (c.GetComponentInParent<Piece>() == null) continue;
                    if (!ContainerAccessAllowed(c, uid)) continue;
                    // Containers that ask for a guard-stone check must also pass PrivateArea
                    // access at their position.
                    if (c.m_checkGuardStone && !PrivateArea.CheckAccess(c.transform.position, 0f, false, false)) continue;
                    result.Add(c);
                }
                catch { }
            }
            for (int i = 0; i < stale.Count; i++) Containers.Remove(stale[i]);
            // Nearest first, so consumption and quick stacking empty or fill closer chests before
            // farther ones.
            result.Sort((a, b) =>
            {
                float da = (origin - a.transform.position).sqrMagnitude;
                float db = (origin - b.transform.position).sqrMagnitude;
                return da.CompareTo(db);
            });
            CachedNearby.Clear();
            CachedNearby.AddRange(result);
            cachedPlayer = player;
            cachedPosition = origin;
            cachedRange = range;
            // Uses unscaled time, so the 0.35 s lifetime is not changed by the game's time scale.
            cacheExpiresAt = now + 0.35f;
            cacheDirty = false;
            return result;
        }

        internal static ZNetView GetNetView(Container c)
        {
            if (c == null) return null;
            try
            {
                // Uses the net view on m_rootObjectOverride when it is set, otherwise the
                // container's own.
                return c.m_rootObjectOverride != null ? c.m_rootObjectOverride.GetComponent<ZNetView>() : c.GetComponent<ZNetView>();
            }
            catch { return null; }
        }

        internal static bool TryTakeOwnership(Container c)
        {
            var nv = GetNetView(c);
            if (nv == null || !nv.IsValid()) return false;
            try
            {
                // Claims ownership if needed, then reports whether this peer is now the owner. An
                // invalid view or an exception gives false.
                if (!nv.IsOwner()) nv.ClaimOwnership();
                return nv.IsOwner();
            }
            catch { return false; }
        }

        internal static void Persist(Container c)
        {
            if (c == null) return;
            try
            {
                // Save is called by reflection. The ZDO is then force-sent through ZDOMan, so
                // peers receive the changed inventory.
                if (SaveMethod != null) SaveMethod.Invoke(c, null);
                var nv = GetNetView(c);
                if (nv != null && nv.IsValid() && nv.GetZDO() != null && ZDOMan.instance != null)
                    ZDOMan.instance.ForceSendZDO(nv.GetZDO().m_uid);
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.LogError("[BRAVARO] Failed to persist nearby chest inventory change: " + e.Message);
            }
        }

        private static bool ContainerAccessAllowed(Container c, long playerId)
        {
            try
            {
                if (CheckAccessMethod == null) return true;
                object result = CheckAccessMethod.Invoke(c, new object[] { playerId });
                // A result that is not a bool counts as allowed. An exception counts as denied.
                return !(result is bool) || (bool)result;
            }
            catch { return false; }
        }
    }

    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class ContainerAwakePatch
    {
        private static void Postfix(Container __instance) { ContainerService.Add(__instance); }
    }

    [HarmonyPatch(typeof(Container), "OnDestroyed")]
    internal static class ContainerDestroyedPatch
    {
        private static void Prefix(Container __instance) { ContainerService.Remove(__instance); }
    }

    internal static class QuickStackService
    {
        /// <summary>
        /// Moves items only into chests that already contain an item of the same name, trying
        /// chests nearest first. It reports the number moved, measured from backpack counts.
        /// </summary>
        internal static void Run(Player player, float range)
        {
            try
            {
                var inventory = player.GetInventory();
                if (inventory == null) return;
                var containers = ContainerService.Nearby(player, range);
                if (containers.Count == 0) { Center("No matching nearby chests."); return; }
                // A copy, because moving items changes the backpack's own list during the loop.
                var items = new List<ItemDrop.ItemData>(inventory.GetAllItems());
                int moved = 0;
                for (int i2 = 0; i2 < items.Count; i2++)
                {
                    var item = items[i2];
                    if (!Safe(item)) continue;
                    for (int j2 = 0; j2 < containers.Count; j2++)
                    {
                        // Once the whole stack has left the backpack, the remaining chests are
                        // skipped.
                        if (!inventory.GetAllItems().Contains(item)) break;
                        var active = containers[j2].GetInventory();
                        if (active == null) continue;
                        string itemName = item.m_shared.m_name;
                        if (active.CountItems(itemName, -1, true) <= 0) continue;
                        if (!ContainerService.TryTakeOwnership(containers[j2])) continue;
                        int beforePlayer = inventory.CountItems(itemName, -1, true);
                        active.MoveItemToThis(inventory, item);
                        int afterPlayer = inventory.CountItems(itemName, -1, true);
                        // Counts the drop in the backpack total, so a partial move into a full
                        // chest counts only what went in.
                        if (afterPlayer < beforePlayer) moved += beforePlayer - afterPlayer;
                    }
                }
                Center(moved > 0 ? "Quick stacked " + moved + " item(s)." : "Nothing to quick stack.");
                if (Plugin.Instance != null) Plugin.Instance.LogVerbose("Quick stack moved=" + moved + " chests=" + containers.Count);
            }
            catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.LogError("[BRAVARO] Quick stack failed: " + e); }
        }

        private static bool Safe(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            // Special items are never stacked away. Type, equipped and food flags are then judged
            // by QoLRules.
            if (StandaloneInventory.IsSpecialItem(item)) return false;
            return QoLRules.IsQuickStackTypeSafe(item.m_shared.m_itemType.ToString(),
                item.m_equipped, item.m_shared.m_food, item.m_shared.m_foodStamina, item.m_shared.m_foodEitr);
        }

        private static void Center(string text)
        {
            if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
        }
    }

    internal static class ProximityAutoRepairService
    {
        /// <summary>
        /// Reused buffer to avoid allocating every scan. The finally in Tick clears it.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Worn = new List<ItemDrop.ItemData>();
        private static float nextScan;

        internal static void Tick(Player player, bool enabled)
        {
            if (!enabled || player == null || player.IsDead()) return;
            if (Time.time < nextScan) return;
            // Throttled to one scan every 0.5 s of game time.
            nextScan = Time.time + 0.5f;

            try
            {
                if (CraftingStation.Instances == null) return;
                var inventory = player.GetInventory();
                if (inventory == null) return;

                Worn.Clear();
                inventory.GetWornItems(Worn);
                if (Worn.Count == 0) return;

                int repairedCount = 0;
                foreach (var updater in CraftingStation.Instances)
                {
                    var station = updater as CraftingStation;
                    // Needs a station that can repair, lies within its use distance as judged by
                    // QoLRules, and passes CheckUsable.
                    if (station == null || !station.m_canRepair || !QoLRules.IsWithinRepairRange(
                        Vector3.Distance(player.transform.position, station.transform.position),
                        station.m_useDistance)) continue;
                    if (!station.CheckUsable(player, false)) continue;

                    repairedCount += RepairAtStation(player, station);
                    // Stops once the repairs reach the worn-item count. Later stations would only
                    // find full-durability items anyway.
                    if (repairedCount >= Worn.Count) break;
                }

                if (repairedCount > 0 && MessageHud.instance != null)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "Equipment repaired.");
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.LogError("[BRAVARO] Proximity auto repair failed: " + e);
            }
            finally
            {
                Worn.Clear();
            }
        }

        private static int RepairAtStation(Player player, CraftingStation station)
        {
            int repaired = 0;
            for (int i = 0; i < Worn.Count; i++)
            {
                var item = Worn[i];
                if (item == null || item.m_shared == null) continue;
                float maxDurability = item.GetMaxDurability();
                if (maxDurability <= 0f || item.m_durability >= maxDurability) continue;
                if (!CanRepairAtStation(station, item)) continue;
                // Sets durability straight to full. No repair cost is charged here.
                item.m_durability = maxDurability;
                repaired++;
            }
            // The done effect plays once per station that repaired anything, not once per item.
            if (repaired > 0 && station.m_repairItemDoneEffects != null)
                station.m_repairItemDoneEffects.Create(station.transform.position, Quaternion.identity);
            return repaired;
        }

        private static bool CanRepairAtStation(CraftingStation station, ItemDrop.ItemData item)
        {
            if (station == null || item == null || item.m_shared == null || !item.m_shared.m_canBeReparied) return false;
            if (ObjectDB.instance == null) return false;
            Recipe recipe = ObjectDB.instance.GetRecipe(item);
            if (recipe == null) return false;
            // The recipe's repair station is preferred, falling back to its crafting station.
            CraftingStation requiredStation = recipe.m_repairStation != null ? recipe.m_repairStation : recipe.m_craftingStation;
            if (requiredStation == null) return false;

            string stationObject = station.gameObject != null ? station.gameObject.name : null;
            string requiredObject = requiredStation.gameObject != null ? requiredStation.gameObject.name : null;
            int stationTier = QoLRules.GetRepairStationTier(station.m_name, stationObject);
            int requiredTier = QoLRules.GetRepairStationTier(requiredStation.m_name, requiredObject);

            // A station of tier 4 repairs any item this check reaches.
            if (stationTier == 4) return true;
            if (stationTier > 0 && requiredTier > 0)
            {
                if (!QoLRules.CanRepairTierAtOrAbove(stationTier, requiredTier)) return false;
                if (stationTier > requiredTier) return true;
                // At equal tier, the station level (capped at 4) must reach the recipe's minimum.
                // Example: level 5 counts as 4, which meets a minimum of 3.
                return Math.Min(station.GetLevel(true), 4) >= recipe.m_minStationLevel;
            }

            // If either tier is unknown, the station identifiers must match and the capped level
            // must meet the recipe's minimum.
            return QoLRules.StationIdentifiersMatch(station.m_name, stationObject, requiredStation.m_name, requiredObject) &&
                Math.Min(station.GetLevel(true), 4) >= recipe.m_minStationLevel;
        }
    }
}
