/*
 * Reports items that the local client has crafted or upgraded to the server. A Harmony prefix on
 * InventoryGui.DoCrafting records the local player's inventory, with stacks summed per item name
 * and quality, and the postfix compares that record with the inventory after the call. If some
 * entry has grown, one RPC record is sent; if not, the state is parked in the static pending
 * fields and Tick retries it until a 2-second real-time deadline passes. Nothing is captured or
 * sent when ZNet reports this instance as the server, and Clear drops any parked state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SolvaVik.QoL
{
    internal static class CraftAuditClient
    {
        /// <summary>
        /// RPC name passed to SendToServer; the package sent under it starts with the int 1,
        /// followed by the fields in the order Send writes them.
        /// </summary>
        internal const string ReportRpc = "RHSQOL_CraftAudit_v1";

        /// <summary>
        /// Reflected station name field; when it is null or the value is blank, ResolveStation
        /// falls back to the station's game object name.
        /// </summary>
        private static readonly FieldInfo StationNameField = AccessTools.Field(typeof(CraftingStation), "m_name");

        /// <summary>
        /// State captured before crafting; Before maps MakeKey(name, quality) to that pair's total
        /// stack count.
        /// </summary>
        internal sealed class AuditState
        {
            internal Player Player;
            internal Inventory Inventory;
            internal string Station;
            internal Dictionary<string, int> Before;
        }

        /// <summary>
        /// One entry per item name and quality pair, with Count summed across all stacks of that
        /// pair.
        /// </summary>
        private sealed class ItemSnapshot
        {
            internal string ItemKey;
            internal int Quality;
            internal int Count;
        }

        /// <summary>
        /// Only one verification can wait at a time, so a later Complete replaces an earlier one;
        /// pendingUntil is a realtimeSinceStartup deadline.
        /// </summary>
        private static AuditState pending;
        private static float pendingUntil;

        internal static void Clear()
        {
            pending = null;
            pendingUntil = 0f;
        }

        /// <summary>
        /// Rechecks the parked state and clears it once a report is sent or once the deadline
        /// passes, so each parked state sends at most one report.
        /// </summary>
        internal static void Tick()
        {
            AuditState current = pending;
            if (current == null) return;
            if (TryComplete(current))
            {
                pending = null;
                pendingUntil = 0f;
                return;
            }
            if (Time.realtimeSinceStartup >= pendingUntil)
            {
                if (Plugin.Instance != null) Plugin.Instance.LogVerbose("CraftAudit verification expired without a positive inventory delta.");
                pending = null;
                pendingUntil = 0f;
            }
        }

        /// <summary>
        /// Returns null when no audit applies: on the server, or without a GUI, plugin, local
        /// player or inventory. Harmony hands that null to the postfix, where Complete ignores it.
        /// Exceptions are logged and turned into null so crafting itself continues.
        /// </summary>
        internal static AuditState Begin(InventoryGui gui)
        {
            try
            {
                if (gui == null || Plugin.Instance == null || ZNet.instance == null || ZNet.instance.IsServer()) return null;
                Player player = Player.m_localPlayer;
                if (player == null) return null;
                Inventory inventory = player.GetInventory();
                if (inventory == null) return null;
                // The station is resolved here, before crafting, and is carried in the state until
                // a report is sent.
                AuditState state = new AuditState { Player = player, Inventory = inventory, Station = ResolveStation(player), Before = SnapshotInventory(inventory) };
                Plugin.Instance.LogCraftAuditClient("HOOK DoCrafting station=" + state.Station + " stacks=" + state.Before.Count + ".");
                return state;
            }
            catch (Exception exception)
            {
                if (Plugin.Instance != null) Plugin.Instance.LogCraftAuditClient("CAPTURE-ERROR " + exception.GetType().Name + ": " + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Tries at once after DoCrafting. If the inventory has not grown yet, the state is parked
        /// for Tick for 2 seconds, replacing any state already parked.
        /// </summary>
        internal static void Complete(AuditState state)
        {
            try
            {
                if (state == null || state.Player == null || state.Inventory == null || Plugin.Instance == null) return;
                // The state is dropped if the local player object has changed since capture.
                if (!ReferenceEquals(state.Player, Player.m_localPlayer)) return;
                if (TryComplete(state)) return;
                pending = state;
                pendingUntil = Time.realtimeSinceStartup + 2f;
            }
            catch (Exception exception)
            {
                if (Plugin.Instance != null) Plugin.Instance.LogCraftAuditClient("COMPLETE-ERROR " + exception.GetType().Name + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Walks the current totals and reports the first pair whose count rose above its Before
        /// value, then stops, so at most one item type is reported per check. That pair is
        /// whichever the dictionary enumeration reaches first.
        /// </summary>
        private static bool TryComplete(AuditState state)
        {
            try
            {
                if (state == null || state.Player == null || state.Inventory == null || Plugin.Instance == null) return false;
                if (!ReferenceEquals(state.Player, Player.m_localPlayer)) return false;
                List<ItemSnapshot> after = SnapshotItems(state.Inventory);
                for (int i = 0; i < after.Count; i++)
                {
                    ItemSnapshot item = after[i];
                    // A missing key reads as 0, so an item or quality level that is new to the
                    // inventory counts in full as produced.
                    int before = Read(state.Before, MakeKey(item.ItemKey, item.Quality));
                    // Example: 3 arrows before and 8 after gives produced = 5.
                    int produced = item.Count - before;
                    if (produced <= 0) continue;

                    bool upgrade = false;
                    int qualityBefore = 0;
                    int qualityAfter = 0;
                    // An upgrade is a rise at quality q together with a drop at q-1. Example: a
                    // sword at quality 1 goes from 1 to 0 and quality 2 goes from 0 to 1, so
                    // previousBefore 1 > previousAfter 0 and the report is UPGRADE 1→2.
                    if (item.Quality > 1)
                    {
                        string previousKey = MakeKey(item.ItemKey, item.Quality - 1);
                        int previousBefore = Read(state.Before, previousKey);
                        int previousAfter = Count(after, item.ItemKey, item.Quality - 1);
                        if (previousBefore > previousAfter)
                        {
                            upgrade = true;
                            qualityBefore = item.Quality - 1;
                            qualityAfter = item.Quality;
                        }
                    }
                    // Upgrades always report amount 1 with both qualities; crafts report the
                    // produced delta with both qualities set to 0.
                    if (upgrade) Send("UPGRADE", item.ItemKey, Localize(item.ItemKey), 1, qualityBefore, qualityAfter, state.Station);
                    else Send("CRAFT", item.ItemKey, Localize(item.ItemKey), produced, 0, 0, state.Station);
                    return true;
                }
                return false;
            }
            catch (Exception exception)
            {
                if (Plugin.Instance != null) Plugin.Instance.LogCraftAuditClient("VERIFY-ERROR " + exception.GetType().Name + ": " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Flattens SnapshotItems into the key-to-count map stored as Before.
        /// </summary>
        private static Dictionary<string, int> SnapshotInventory(Inventory inventory)
        {
            Dictionary<string, int> result = new Dictionary<string, int>(StringComparer.Ordinal);
            List<ItemSnapshot> items = SnapshotItems(inventory);
            for (int i = 0; i < items.Count; i++) result[MakeKey(items[i].ItemKey, items[i].Quality)] = items[i].Count;
            return result;
        }

        /// <summary>
        /// Skips null items, items without shared data or a name, and stacks of zero or less, then
        /// merges stacks by name and quality. A null inventory or item list gives an empty result.
        /// </summary>
        private static List<ItemSnapshot> SnapshotItems(Inventory inventory)
        {
            Dictionary<string, ItemSnapshot> map = new Dictionary<string, ItemSnapshot>(StringComparer.Ordinal);
            if (inventory == null) return new List<ItemSnapshot>();
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            if (items == null) return new List<ItemSnapshot>();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item == null || item.m_shared == null || string.IsNullOrWhiteSpace(item.m_shared.m_name) || item.m_stack <= 0) continue;
                string key = MakeKey(item.m_shared.m_name, item.m_quality);
                ItemSnapshot snapshot;
                if (!map.TryGetValue(key, out snapshot))
                {
                    snapshot = new ItemSnapshot { ItemKey = item.m_shared.m_name, Quality = item.m_quality, Count = 0 };
                    map.Add(key, snapshot);
                }
                snapshot.Count += item.m_stack;
            }
            return new List<ItemSnapshot>(map.Values);
        }

        /// <summary>
        /// Linear search of the after list; returns 0 when the pair is absent.
        /// </summary>
        private static int Count(List<ItemSnapshot> items, string itemKey, int quality)
        {
            if (items == null || string.IsNullOrEmpty(itemKey)) return 0;
            for (int i = 0; i < items.Count; i++)
            {
                ItemSnapshot item = items[i];
                if (item != null && item.Quality == quality && string.Equals(item.ItemKey, itemKey, StringComparison.Ordinal)) return item.Count;
            }
            return 0;
        }

        /// <summary>
        /// Joins the name and quality with a control-character separator; a null name becomes
        /// empty.
        /// </summary>
        private static string MakeKey(string itemKey, int quality)
        {
            return (itemKey ?? string.Empty) + "\u001F" + quality;
        }

        private static int Read(Dictionary<string, int> map, string key)
        {
            int value;
            return map != null && key != null && map.TryGetValue(key, out value) ? value : 0;
        }

        /// <summary>
        /// Does nothing on the server. Writes the int 1, then action, item key, display name,
        /// amount, quality before, quality after and station, with null strings written as empty,
        /// so the receiver must read in this order.
        /// </summary>
        private static void Send(string action, string itemKey, string itemDisplay, int amount, int qualityBefore, int qualityAfter, string station)
        {
            if (Plugin.Instance == null || ZNet.instance == null || ZNet.instance.IsServer()) return;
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
        /// Returns "Handcraft" when GetStation finds no station, otherwise the localized station
        /// name; any exception gives "Unknown".
        /// </summary>
        private static string ResolveStation(Player player)
        {
            try
            {
                CraftingStation station = ChestCrafting.GetStation(player);
                if (station == null) return "Handcraft";
                string raw = StationNameField == null ? null : StationNameField.GetValue(station) as string;
                if (string.IsNullOrWhiteSpace(raw) && station.gameObject != null) raw = station.gameObject.name;
                return Localize(raw);
            }
            catch { return "Unknown"; }
        }

        /// <summary>
        /// Blank input gives "Unknown"; a non-blank translation is returned, otherwise the input
        /// unchanged, which is also the result when Localize throws.
        /// </summary>
        private static string Localize(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "Unknown";
            try
            {
                if (Localization.instance != null)
                {
                    string translated = Localization.instance.Localize(text);
                    if (!string.IsNullOrWhiteSpace(translated)) return translated;
                }
            }
            catch { }
            return text;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class CraftAuditDoCraftingPatch
    {
        /// <summary>
        /// Harmony's __state carries Begin's result from this prefix to the postfix of the same
        /// DoCrafting call.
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
