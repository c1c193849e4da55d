/*
 * Moves items from the local player's inventory into nearby chests that already hold an item of
 * the same name, one pass at a time. Request filters a key press and passes
 * ChestAccessHandoff.Begin a settings predicate, a chest filter and a callback that calls Run. Run
 * walks each nearby chest and checks it is ready both before and after a reflected refresh. It
 * then lets QuickStackTransfer.Move handle each item, with callbacks that re-check the chest and
 * save-verify it. Eligible, Ready and StoreReady each add checks to the one before. Both entry
 * points share the static running, paused and nextPress flags, and nothing here clears paused once
 * it is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace SolvaVik.QoL
{
    /// <summary>
    /// Runs one verified, cold-refreshed transfer at a time. When the local
    /// player owns several chests each one is checked independently; when the
    /// chest is owned elsewhere it is skipped.
    /// </summary>
    internal static class QuickStackService
    {
        /// <summary>
        /// Container members found by reflection. Run refuses to start if any lookup returned null,
        /// so a missing member only disables the feature.
        /// </summary>
        private static readonly System.Reflection.MethodInfo Refresh =
            AccessTools.Method(typeof(Container), "CheckForChanges", Type.EmptyTypes);
        private static readonly System.Reflection.MethodInfo Save =
            AccessTools.Method(typeof(Container), "Save", Type.EmptyTypes);
        private static readonly System.Reflection.MethodInfo Access =
            AccessTools.Method(typeof(Container), "CheckAccess", new[] { typeof(long) });
        /// <summary>
        /// Hashed ZDO keys. A chest whose ZDO has either flag set to true is never eligible.
        /// </summary>
        private static readonly int Backpack = StringExtensionMethods.GetStableHashCode("RHSQOL_RustyBackpack");
        private static readonly int Grave = StringExtensionMethods.GetStableHashCode("RHSQOL_RustyBackpack_Grave");
        /// <summary>
        /// running blocks a second pass while one is active, paused latches after an exception, and
        /// nextPress is the unscaled time before which presses are ignored.
        /// </summary>
        private static bool running;
        private static bool paused;
        private static float nextPress;

        internal static void Request(Player player, float range)
        {
            // Request rejects the same cases Run does, and also rejects when either handoff
            // reports Busy, so only one transfer flow starts at a time.
            if (paused || running || Time.unscaledTime < nextPress ||
                ChestAccessHandoff.Busy || OwnerMaterialTransfer.Busy) return;
            // The chest filter accepts a chest only if policy allows storing and at least one safe
            // carried item has a name match there with Capacity above zero.
            ChestAccessHandoff.Begin(player, range, 0, () => Plugin.Instance != null &&
                Plugin.Instance.Effective != null && Plugin.Instance.Effective.QuickStack,
                chest => QuickStackPolicy.CanStore(chest) && player.GetInventory().GetAllItems().Any(item =>
                    Safe(item) && HasName(chest.GetInventory(), item.m_shared.m_name) &&
                    QuickStackTransfer.Capacity(chest.GetInventory(), item) > 0),
                () => Run(player, range));
        }

        internal static void Run(Player player, float range)
        {
            if (paused) { Center("Quick Stack paused after an error. Check the log before restarting."); return; }
            if (running || Time.unscaledTime < nextPress) return;
            // The cooldown is set before the remaining checks, so even a rejected press blocks
            // another press for 0.5 s.
            nextPress = Time.unscaledTime + .5f;
            if (player == null || player != Player.m_localPlayer || player.IsDead()) return;
            if (Refresh == null || Save == null || Access == null) { Center("Quick Stack unavailable: chest API missing."); return; }
            running = true;
            // moved sums item units rather than stacks. remote counts chests owned by another
            // client. other counts every other skipped or abandoned chest.
            int moved = 0, remote = 0, other = 0;
            try
            {
                var inv = player.GetInventory(); if (inv == null) return;
                foreach (var chest in ContainerService.Nearby(player, range))
                {
                    var view = ContainerService.GetNetView(chest);
                    if (view == null || !view.IsValid()) { other++; continue; }
                    if (!view.IsOwner()) { remote++; continue; }
                    if (!StoreReady(chest, view, player, range)) { other++; continue; }
                    // Readiness is checked again after the reflected refresh, so moves act only on
                    // a chest that still passes after the refresh ran.
                    Refresh.Invoke(chest, null);
                    if (!StoreReady(chest, view, player, range)) { other++; continue; }
                    var targetInv = chest.GetInventory();
                    if (!QuickStackTransfer.ValidGrid(targetInv) || !QuickStackTransfer.ValidGrid(inv))
                    {
                        other++; Log("Skipped invalid inventory slots at chest=" + view.GetZDO().m_uid +
                            ". No items were moved to this chest.", true); continue;
                    }
                    // Iterates over a copy because Move removes items from the live list. The
                    // Contains test skips items an earlier move already took out.
                    foreach (var item in new List<ItemDrop.ItemData>(inv.GetAllItems()))
                    {
                        if (!Safe(item) || !inv.GetAllItems().Contains(item) || !HasName(targetInv, item.m_shared.m_name)) continue;
                        string reason;
                        // The save callback throws if store policy no longer allows this chest.
                        // Move treats that as a failure and rolls the transfer back.
                        int result = QuickStackTransfer.Move(inv, targetInv, item,
                            () => StoreReady(chest, view, player, range),
                            () => { if(!QuickStackPolicy.CanStore(chest)) throw new InvalidOperationException("Store protection changed."); SaveVerified(chest, view, player, range); },
                            out reason);
                        moved += result;
                        // A "full" result skips only this item. Any other reason means Move
                        // already rolled back, so the chest is abandoned and counted once in
                        // other.
                        if (result > 0) Log("Saved transfer chest=" + view.GetZDO().m_uid + " item=" + item.m_shared.m_name + " count=" + result, false);
                        else if (reason != "full") { other++; Log("Transfer skipped/rolled back chest=" + view.GetZDO().m_uid + " reason=" + reason, true); break; }
                    }
                    // Pushes the chest's ZDO to the network once per chest after all its item
                    // moves, and only while this client still owns it.
                    if (view.IsValid() && view.IsOwner() && ZDOMan.instance != null) ZDOMan.instance.ForceSendZDO(view.GetZDO().m_uid);
                }
                Center(moved > 0 ? "Stored " + moved + " item(s)." : "Nothing to store.");
                Log("Complete moved=" + moved + " remote_chests_skipped=" + remote + " other_skipped=" + other, false);
            }
            catch (Exception ex)
            {
                // Do not repeat a failed spatial/container scan every press; the
                // failed pass may have already moved a subset of stacks.
                paused = true;
                Center("Quick Stack stopped after an error. Check the log before restarting.");
                if (Plugin.Instance != null) Plugin.Instance.LogError("[RHQOL QuickStack] PAUSED: " + ex);
            }
            finally { running = false; }
        }

        /// <summary>
        /// StoreReady is Ready plus the store policy, which is what both the move callback and the
        /// chest loop require.
        /// </summary>
        private static bool StoreReady(Container chest, ZNetView view, Player player, float range)
        {
            return Ready(chest, view, player, range) && QuickStackPolicy.CanStore(chest);
        }

        /// <summary>
        /// Ready is Eligible with the in-use test applied, plus ownership and no sync in progress
        /// for this chest in ChestAccessHandoff.
        /// </summary>
        internal static bool Ready(Container chest, ZNetView view, Player player, float range)
        {
            return Eligible(chest, view, player, range) && view.IsOwner() &&
                !ChestAccessHandoff.IsSynchronizing(chest);
        }

        /// <summary>
        /// allowInUse relaxes only the in-use test, and that test applies only when this client
        /// owns the view. range must lie in (0, 100]. NaN is checked explicitly because every
        /// comparison with NaN is false and would slip past range &lt;= 0f and range &gt; 100f.
        /// </summary>
        internal static bool Eligible(Container chest, ZNetView view, Player player, float range,
            bool allowInUse = false)
        {
            if (chest == null || player == null || player != Player.m_localPlayer ||
                player.IsDead() || view == null || !view.IsValid() ||
                (!allowInUse && view.IsOwner() && chest.IsInUse() ||
                chest.m_autoDestroyEmpty || chest.m_wagon != null || chest.GetInventory() == null ||
                float.IsNaN(range) || range <= 0f || range > 100f))
                return false;
            var zdo = view.GetZDO();
            if (zdo.GetBool(Backpack, false) || zdo.GetBool(Grave, false)) return false;
            // Only built pieces count, and chests under a tombstone, ship or Vagon are excluded.
            if (chest.GetComponentInParent<TombStone>() != null ||
                chest.GetComponentInParent<Ship>() != null ||
                chest.GetComponentInParent<Vagon>() != null ||
                chest.GetComponentInParent<Piece>() == null) return false;
            // Compares squared distances: with range 10 a chest 12 m away gives 144 > 100 and is
            // rejected.
            if ((player.transform.position - chest.transform.position).sqrMagnitude > range * range)
                return false;
            // Calls the reflected CheckAccess with the player ID and unboxes its bool result.
            if (!(bool)Access.Invoke(chest, new object[] { player.GetPlayerID() })) return false;
            return !chest.m_checkGuardStone ||
                PrivateArea.CheckAccess(chest.transform.position, 0f, false, false);
        }

        /// <summary>
        /// Throws instead of returning false, so Move's catch block rolls back and turns the
        /// message into a reason.
        /// </summary>
        internal static void SaveVerified(Container chest, ZNetView view, Player player, float range)
        {
            if (!Ready(chest, view, player, range))
                throw new InvalidOperationException("Chest ownership/access changed before save.");
            if (!QuickStackTransfer.ValidGrid(chest.GetInventory()))
                throw new InvalidOperationException("Invalid chest slots before save.");
            Save.Invoke(chest, null);
            // Serializes the current inventory and compares it byte by byte with the ZDO's stored
            // items. Any difference in length or content counts as a failed save.
            var package = new ZPackage(); chest.GetInventory().Save(package);
            var stored = view.GetZDO().GetByteArray(ZDOVars.s_items, null);
            var wanted = package.GetArray();
            if (stored == null || wanted.Length != stored.Length)
                throw new InvalidOperationException("Chest save did not match inventory.");
            for (int i = 0; i < wanted.Length; i++)
                if (wanted[i] != stored[i]) throw new InvalidOperationException("Chest save did not match inventory.");
            // A final Ready check catches ownership or access that changed while the save ran.
            if (!Ready(chest, view, player, range))
                throw new InvalidOperationException("Chest ownership/access changed after save.");
        }

        /// <summary>
        /// Matches on shared name only. Quality and world level are compared later, in Capacity and
        /// RawCount.
        /// </summary>
        private static bool HasName(Inventory inv, string name)
        {
            foreach (var item in inv.GetAllItems())
                if (item != null && item.m_shared != null && item.m_shared.m_name == name) return true;
            return false;
        }
        /// <summary>
        /// Rejects null items, items StandaloneInventory marks special, and items
        /// QoLRules.IsQuickStackTypeSafe refuses given their type, equipped flag and food values.
        /// </summary>
        private static bool Safe(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && !StandaloneInventory.IsSpecialItem(item) &&
                QoLRules.IsQuickStackTypeSafe(item.m_shared.m_itemType.ToString(), item.m_equipped,
                item.m_shared.m_food, item.m_shared.m_foodStamina, item.m_shared.m_foodEitr);
        }
        private static void Center(string text) { if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text); }
        private static void Log(string text, bool warning) { if (Plugin.Instance != null) { if(warning)Plugin.Instance.LogWarning("[RHQOL QuickStack] "+text); else Plugin.Instance.LogInfo("[RHQOL QuickStack] "+text); } }
    }
}
