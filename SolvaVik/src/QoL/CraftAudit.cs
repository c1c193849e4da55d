/*
 * Detects what a craft produced by comparing the local player's inventory before and after
 * InventoryGui.DoCrafting, then reports one craft or upgrade to the server. The Harmony prefix
 * takes a snapshot through Begin, and the postfix hands it to Complete. If no positive change is
 * visible yet, the state is parked in the single static pending slot, and Tick keeps retrying it
 * until two real-time seconds pass. A newer Complete overwrites any earlier pending audit, and
 * Clear drops it. Snapshots sum stacks per unlocalized item name and quality, so stack splits and
 * merges do not count as gains.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace SolvaVik.QoL
{
    internal static class CraftAuditClient
    {
        /// <summary>
        /// Name the report package is sent under through Plugin.SendToServer.
        /// </summary>
        internal const string ReportRpc = "PELRERA_CraftAudit_v1";
        /// <summary>
        /// Reflected handle on the station's private m_name field. It may be null, and
        /// ResolveStation then falls back to the GameObject name.
        /// </summary>
        private static readonly FieldInfo StationNameField = AccessTools.Field(typeof(CraftingStation), "m_name");
        /// <summary>
        /// The one audit waiting for its inventory change. Null together with pendingUntil 0 means
        /// nothing is pending.
        /// </summary>
        private static AuditState pending;
        private static float pendingUntil;

        internal static void Clear()
        {
            pending = null;
            pendingUntil = 0f;
        }

        /// <summary>
        /// Retries the parked audit once per call. It clears the slot either after a successful
        /// report or once Time.realtimeSinceStartup reaches the deadline, so a stale audit cannot
        /// report a later, unrelated gain.
        /// </summary>
        internal static void Tick()
        {
            AuditState state = pending;
            if (state == null)
                return;
            if (TryComplete(state))
            {
                pending = null;
                pendingUntil = 0f;
            }
            else if (Time.realtimeSinceStartup >= pendingUntil)
            {
                if (Plugin.Instance != null)
                    Plugin.Instance.LogVerbose("CraftAudit verification expired without a positive inventory delta.");
                pending = null;
                pendingUntil = 0f;
            }
        }

        /// <summary>
        /// Returns null on a server, or when the GUI, plugin, player or inventory is missing.
        /// Complete treats null as nothing to do. Every exception is caught and logged, so a failed
        /// capture never disturbs the craft itself.
        /// </summary>
        internal static AuditState Begin(InventoryGui gui)
        {
            try
            {
                if (gui == null || Plugin.Instance == null || ZNet.instance == null || ZNet.instance.IsServer())
                    return null;
                Player player = Player.m_localPlayer;
                if (player == null)
                    return null;
                Inventory inventory = player.GetInventory();
                if (inventory == null)
                    return null;
                AuditState state = new AuditState
                {
                    Player = player,
                    Inventory = inventory,
                    Station = ResolveStation(player),
                    Before = SnapshotInventory(inventory)
                };
                Plugin.Instance.LogCraftAuditClient("HOOK DoCrafting station=" + state.Station + " stacks=" + state.Before.Count + ".");
                return state;
            }
            catch (Exception ex)
            {
                if (Plugin.Instance != null)
                    Plugin.Instance.LogCraftAuditClient("CAPTURE-ERROR " + ex.GetType().Name + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Ignores the state if the local player changed since Begin. When TryComplete finds no
        /// gain yet, the state waits in the pending slot for Tick instead of being discarded.
        /// </summary>
        internal static void Complete(AuditState state)
        {
            try
            {
                if (state == null || state.Player == null || state.Inventory == null || Plugin.Instance == null)
                    return;
                if (state.Player != Player.m_localPlayer)
                    return;
                if (!TryComplete(state))
                {
                    pending = state;
                    // Example: a craft finishing at realtime 100.0 s stays verifiable until 102.0
                    // s.
                    pendingUntil = Time.realtimeSinceStartup + 2.0f;
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Instance != null)
                    Plugin.Instance.LogCraftAuditClient("COMPLETE-ERROR " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Reports only the first aggregated entry whose count grew, then returns true; it returns
        /// false when nothing grew. An entry counts as an upgrade only when its quality is above 1
        /// and the same item one quality lower shrank. Example: before, one item at quality 1;
        /// after, none at quality 1 and one at quality 2. The delta at quality 2 is 1 and the lower
        /// count fell from 1 to 0, so UPGRADE 1→2 is sent. A fresh 20-item stack with no
        /// lower-quality loss is sent as CRAFT with amount 20.
        /// </summary>
        private static bool TryComplete(AuditState state)
        {
            try
            {
                if (state == null || state.Player == null || state.Inventory == null || Plugin.Instance == null)
                    return false;
                if (state.Player != Player.m_localPlayer)
                    return false;

                List<ItemSnapshot> after = SnapshotItems(state.Inventory);
                for (int i = 0; i < after.Count; i++)
                {
                    ItemSnapshot item = after[i];
                    int oldCount = Read(state.Before, MakeKey(item.ItemKey, item.Quality));
                    int delta = item.Count - oldCount;
                    if (delta <= 0)
                        continue;

                    bool isUpgrade = false;
                    int qualityBefore = 0;
                    int qualityAfter = 0;
                    if (item.Quality > 1)
                    {
                        string oldKey = MakeKey(item.ItemKey, item.Quality - 1);
                        int oldLower = Read(state.Before, oldKey);
                        int newLower = Count(after, item.ItemKey, item.Quality - 1);
                        if (oldLower > newLower)
                        {
                            isUpgrade = true;
                            qualityBefore = item.Quality - 1;
                            qualityAfter = item.Quality;
                        }
                    }

                    if (isUpgrade)
                        Send("UPGRADE", item.ItemKey, Localize(item.ItemKey), 1, qualityBefore, qualityAfter, state.Station);
                    else
                        Send("CRAFT", item.ItemKey, Localize(item.ItemKey), delta, 0, 0, state.Station);
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                if (Plugin.Instance != null)
                    Plugin.Instance.LogCraftAuditClient("VERIFY-ERROR " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }


        /// <summary>
        /// Flattens a snapshot into MakeKey → total count, the form stored in AuditState.Before.
        /// </summary>
        private static Dictionary<string, int> SnapshotInventory(Inventory inventory)
        {
            Dictionary<string, int> result = new Dictionary<string, int>(StringComparer.Ordinal);
            List<ItemSnapshot> items = SnapshotItems(inventory);
            for (int i = 0; i < items.Count; i++)
            {
                ItemSnapshot item = items[i];
                result[MakeKey(item.ItemKey, item.Quality)] = item.Count;
            }
            return result;
        }

        /// <summary>
        /// Merges every stack with the same name and quality into one entry. Null items, items with
        /// a blank shared name and stacks of zero or fewer are skipped. A null inventory or item
        /// list yields an empty list.
        /// </summary>
        private static List<ItemSnapshot> SnapshotItems(Inventory inventory)
        {
            Dictionary<string, ItemSnapshot> map = new Dictionary<string, ItemSnapshot>(StringComparer.Ordinal);
            if (inventory == null)
                return new List<ItemSnapshot>();
            List<ItemDrop.ItemData> all = inventory.GetAllItems();
            if (all == null)
                return new List<ItemSnapshot>();

            for (int i = 0; i < all.Count; i++)
            {
                ItemDrop.ItemData item = all[i];
                if (item == null || item.m_shared == null || string.IsNullOrWhiteSpace(item.m_shared.m_name))
                    continue;
                if (item.m_stack <= 0)
                    continue;
                string key = MakeKey(item.m_shared.m_name, item.m_quality);
                ItemSnapshot existing;
                if (!map.TryGetValue(key, out existing))
                {
                    existing = new ItemSnapshot
                    {
                        ItemKey = item.m_shared.m_name,
                        Quality = item.m_quality,
                        Count = 0
                    };
                    map.Add(key, existing);
                }
                existing.Count += item.m_stack;
            }

            return new List<ItemSnapshot>(map.Values);
        }

        /// <summary>
        /// Linear lookup in an aggregated list; returns 0 when the name and quality pair is absent.
        /// </summary>
        private static int Count(List<ItemSnapshot> items, string itemKey, int quality)
        {
            if (items == null || string.IsNullOrEmpty(itemKey))
                return 0;
            for (int i = 0; i < items.Count; i++)
            {
                ItemSnapshot item = items[i];
                if (item != null && item.Quality == quality && string.Equals(item.ItemKey, itemKey, StringComparison.Ordinal))
                    return item.Count;
            }
            return 0;
        }

        /// <summary>
        /// Joins the name and quality with the U+001F unit separator, so the two parts cannot run
        /// together. Example: name X at quality 2 becomes X, the separator, then 2.
        /// </summary>
        private static string MakeKey(string itemKey, int quality)
        {
            return (itemKey ?? string.Empty) + "\u001f" + quality;
        }

        /// <summary>
        /// A missing map, key or entry all read as 0, so items new since the snapshot count as pure
        /// gains.
        /// </summary>
        private static int Read(Dictionary<string, int> map, string key)
        {
            if (map == null || key == null)
                return 0;
            int value;
            return map.TryGetValue(key, out value) ? value : 0;
        }

        /// <summary>
        /// Does nothing on the server. The package holds a leading integer 1, then action, item
        /// key, display name, amount, quality before, quality after and station, in that order.
        /// Null strings are written as empty.
        /// </summary>
        private static void Send(string action, string itemKey, string itemDisplay, int amount, int qualityBefore, int qualityAfter, string station)
        {
            if (Plugin.Instance == null || ZNet.instance == null)
                return;
            if (ZNet.instance.IsServer())
                return;

            ZPackage package = new ZPackage();
            package.Write(1);
            package.Write(action ?? string.Empty);
            package.Write(itemKey ?? string.Empty);
            package.Write(itemDisplay ?? string.Empty);
            package.Write(amount);
            package.Write(qualityBefore);
            package.Write(qualityAfter);
            package.Write(station ?? string.Empty);
            Plugin.Instance.SendToServer(ReportRpc, package);
            Plugin.Instance.LogCraftAuditClient("SENT " + action + " item=" + (itemDisplay ?? itemKey) + " qty=" + amount + " station=" + (station ?? "Unknown") + ".");
        }

        /// <summary>
        /// Returns Handcraft when ChestCrafting.GetStation finds no station. Otherwise it returns
        /// the station's m_name, or its GameObject name when that is blank, passed through
        /// Localize. Any exception gives Unknown.
        /// </summary>
        private static string ResolveStation(Player player)
        {
            try
            {
                CraftingStation station = ChestCrafting.GetStation(player);
                if (station == null)
                    return "Handcraft";
                string name = StationNameField == null ? null : StationNameField.GetValue(station) as string;
                if (string.IsNullOrWhiteSpace(name) && station.gameObject != null)
                    name = station.gameObject.name;
                return Localize(name);
            }
            catch
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// A blank input gives Unknown. If localization is unavailable, throws, or returns blank,
        /// the raw text is returned.
        /// </summary>
        private static string Localize(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "Unknown";
            try
            {
                if (Localization.instance != null)
                {
                    string localized = Localization.instance.Localize(text);
                    if (!string.IsNullOrWhiteSpace(localized))
                        return localized;
                }
            }
            catch
            {
            }
            return text;
        }

        /// <summary>
        /// Captured before DoCrafting runs. Before is keyed by MakeKey.
        /// </summary>
        internal sealed class AuditState
        {
            internal Player Player;
            internal Inventory Inventory;
            internal string Station;
            internal Dictionary<string, int> Before;
        }

        /// <summary>
        /// Mutable, so SnapshotItems can add to Count in place while merging stacks.
        /// </summary>
        private sealed class ItemSnapshot
        {
            internal string ItemKey;
            internal int Quality;
            internal int Count;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class CraftAuditDoCraftingPatch
    {
        /// <summary>
        /// Harmony carries __state from this prefix to the postfix of the same call. A null state
        /// from Begin makes Complete a no-op.
        /// </summary>
        private static void Prefix(InventoryGui __instance, ref CraftAuditClient.AuditState __state)
        {
            __state = CraftAuditClient.Begin(__instance);
        }

        private static void Postfix(CraftAuditClient.AuditState __state)
        {
            CraftAuditClient.Complete(__state);
        }
    }

}
