/*
 * Moves dropped stackable items into the nearest permitted chest that already holds the same item.
 * Jobs arrive as packages through Handle and are queued in Pending, one per drop. Tick retries
 * them at most every quarter second until they are stored, finished with a reason, or past their
 * deadline. TryStoreLocal runs one unqueued attempt instead. TryStore loads the drop and candidate
 * chests, counts why each chest was rejected, takes ownership of the drop if needed, and hands the
 * transfer to OwnerAutomation.Store. Any exception pauses the whole feature until Clear.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using UnityEngine;
namespace SolvaVik.Automation {
    static class GroundStoreRules {
        /// <summary>
        /// Example: a max stack of 1 is eligible only when consumable. A max stack of 0, or any
        /// building piece, never is.
        /// </summary>
        internal static bool IsEligible(bool isPiece, int maxStackSize, bool isConsumable) =>
            !isPiece && maxStackSize > 0 && (isConsumable || maxStackSize > 1);

        /// <summary>
        /// Example: a drop 30 seconds old with a player nearby and a grace of 45 is refused; at 50
        /// seconds it is allowed.
        /// </summary>
        internal static bool CanStoreLocalDrop(long now, long spawnedAt, bool playerNearby,
            float pickupGrace) {
            // Saved drops reload with old ticks. Drops near a player must also
            // respect the pickup grace.
            if (spawnedAt <= 0 || spawnedAt > now) return false;
            // Ticks convert to seconds, and drops younger than 1 second or older than 120 are
            // never stored.
            double seconds = (now - spawnedAt) / (double)TimeSpan.TicksPerSecond;
            return seconds >= 1.0 && seconds <= 120.0 &&
                (!playerNearby || seconds >= pickupGrace);
        }
    }

    static class LiveAutoStore {
        /// <summary>
        /// Both peers must use these exact names for jobs, readiness and results to reach each
        /// other.
        /// </summary>
        internal const string ReadyRpc = "RHSQOL_StoreReady_v3";
        internal const string JobRpc = "RHSQOL_StoreJob_v3";
        internal const string ResultRpc = "RHSQOL_StoreResult_v3";
        /// <summary>
        /// Requests still being retried, at most one per drop.
        /// </summary>
        static readonly Dictionary<ZDOID, Request> Pending = new Dictionary<ZDOID, Request>();
        /// <summary>
        /// Highest token accepted per drop; it lets repeats and older jobs be dropped.
        /// </summary>
        static readonly Dictionary<ZDOID, int> Seen = new Dictionary<ZDOID, int>();
        /// <summary>
        /// These are private game methods reached by reflection. A null LoadDrop, LoadChest or
        /// RequestOwn makes TryStore throw, which pauses the feature. A null ChestAccess only
        /// refuses private chests.
        /// </summary>
        static readonly MethodInfo LoadDrop = AccessTools.Method(typeof(ItemDrop), "Load");
        static readonly MethodInfo LoadChest = AccessTools.Method(typeof(Container), "CheckForChanges");
        static readonly MethodInfo RequestOwn = AccessTools.Method(typeof(ItemDrop), "RequestOwn");
        static readonly MethodInfo ChestAccess = AccessTools.Method(
            typeof(Container), "CheckAccess", new[] { typeof(long) });
        /// <summary>
        /// Set by any exception during a store attempt. While it is true, Handle, TryStoreLocal and
        /// Tick do nothing, until Clear resets it.
        /// </summary>
        static bool paused;

        /// <summary>
        /// Deadline is in network-time ticks, while NextAttempt is in real seconds since startup.
        /// </summary>
        sealed class Request {
            internal ZDOID Drop;
            internal int Token;
            internal long Deadline;
            internal float Range;
            internal float NextAttempt;
            internal Action<string> Log;
            internal Action<ZPackage> Report;
            internal string Item = "unknown";
            /// <summary>
            /// Latest reason the request is still waiting; it is reported in the expired status.
            /// </summary>
            internal string LastWait = "not_attempted";
            internal readonly List<ZDOID> Chests = new List<ZDOID>();
        }

        /// <summary>
        /// Network time in ticks, or 0 before the network exists.
        /// </summary>
        static long Now => ZNet.instance == null ? 0 : ZNet.instance.GetTime().Ticks;

        internal static void Clear() { Pending.Clear(); Seen.Clear(); paused = false; }
        static ZNetView View(GameObject obj) =>
            obj == null ? null : obj.GetComponent<ZNetView>();
        static GameObject Instance(ZDOID id) =>
            ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(id);

        internal static void Handle(
            ZPackage pkg, Action<string> log, Action<ZPackage> report) {
            if (pkg == null || paused || ZNet.instance == null) return;
            // Package order: drop, token, deadline, range, chest count, then that many chest IDs.
            pkg.SetPos(0);
            var request = new Request {
                Drop = pkg.ReadZDOID(), Token = pkg.ReadInt(),
                Deadline = pkg.ReadLong(), Range = pkg.ReadSingle()
            };
            int count = pkg.ReadInt();
            // The job is dropped silently unless the token is positive, the range is in (0, 64],
            // the chest count is 1 to 64, and the deadline is still live.
            if (request.Token <= 0 || request.Drop.IsNone() || count <= 0 ||
                count > 64 || float.IsNaN(request.Range) || request.Range <= 0f ||
                request.Range > 64f || !StoreLease.IsLive(Now, request.Deadline)) return;
            int seenToken;
            // Duplicates and older tokens are ignored.
            if (Seen.TryGetValue(request.Drop, out seenToken) && seenToken >= request.Token) return;
            Request old;
            // A drop that already has a live request keeps it. The new job is ignored before its
            // token is recorded, so it can be sent again later.
            if (Pending.TryGetValue(request.Drop, out old) && StoreLease.IsLive(Now, old.Deadline)) return;
            for (int i = 0; i < count; i++) request.Chests.Add(pkg.ReadZDOID());
            request.Log = log;
            request.Report = report;
            // Keep the history bounded; clear it only while nothing is pending.
            if (Seen.Count > 4096 && Pending.Count == 0) Seen.Clear();
            Seen[request.Drop] = request.Token;
            Pending[request.Drop] = request;
            // Tries at once instead of waiting for the next Tick.
            Tick();
        }

        internal static void TryStoreLocal(
            ZDOID drop, List<ZDOID> chests, float range, Action<string> log) {
            if (paused) return;
            // Local single-player needs no wire deadline.
            var request = new Request { Drop = drop, Deadline = Now + TimeSpan.TicksPerSecond,
                                        Range = range, Log = log };
            // The deadline above is ten million ticks, which is one second of network time.
            request.Chests.AddRange(chests);
            // Runs once with saved-chest verification on. The request is never queued, and since
            // Report is null no result package is sent.
            try { TryStore(request, true); }
            catch (Exception ex) {
                // A failure pauses all automation, not just this drop.
                paused = true;
                log("AUTOSTORE PAUSED drop=" + drop + ": " + ex);
            }
        }

        /// <summary>
        /// Only outcomes other than stored are logged. The result package always carries drop,
        /// token, status, amount and chest in that order.
        /// </summary>
        static void Finish(Request request, string status, int amount, ZDOID chest) {
            Pending.Remove(request.Drop);
            if (status != "stored" && request.Log != null)
                request.Log("RESULT drop=" + request.Drop + " item=" + request.Item + " reason=" + status);
            var pkg = new ZPackage();
            pkg.Write(request.Drop);
            pkg.Write(request.Token);
            pkg.Write(status);
            pkg.Write(amount);
            pkg.Write(chest);
            if (request.Report != null) request.Report(pkg);
        }

        internal static void Tick() {
            if (paused || Pending.Count == 0) return;
            // Iterates a copy because Finish removes entries from Pending inside the loop.
            foreach (var request in new List<Request>(Pending.Values)) {
                if (!StoreLease.IsLive(Now, request.Deadline)) {
                    Finish(request, "expired:" + request.LastWait, 0, ZDOID.None);
                    continue;
                }
                // Throttles each request to one attempt per 0.25 seconds of real time.
                if (Time.realtimeSinceStartup < request.NextAttempt) continue;
                request.NextAttempt = Time.realtimeSinceStartup + 0.25f;
                try { TryStore(request); }
                catch (Exception ex) {
                    paused = true;
                    request.Log("AUTOSTORE PAUSED drop=" + request.Drop + ": " + ex);
                    Finish(request, "paused", 0, ZDOID.None);
                    // The remaining requests are discarded without any result packages.
                    Pending.Clear();
                    return;
                }
            }
        }

        /// <summary>
        /// Returns null when the local player may use the chest, or else a reason that becomes a
        /// rejection count key. Private chests must pass the reflected CheckAccess for the local
        /// player ID. Group and public chests pass this step, and any other setting is refused.
        /// Chests that check guard stones also need ward access at their position.
        /// </summary>
        static string AccessBlock(Container chest) {
            var player = Player.m_localPlayer;
            if (chest.m_privacy == Container.PrivacySetting.Private) {
                if (player == null) return "private_no_local_player";
                if (ChestAccess == null) return "private_access_api_missing";
                if (!(bool)ChestAccess.Invoke(chest, new object[] { player.GetPlayerID() }))
                    return "private_access_denied";
            } else if (chest.m_privacy != Container.PrivacySetting.Group &&
                       chest.m_privacy != Container.PrivacySetting.Public)
                return "unknown_privacy";
            if (chest.m_checkGuardStone) {
                if (player == null) return "ward_no_local_player";
                if (!PrivateArea.CheckAccess(chest.transform.position, 0f, false, false)) return "ward_denied";
            }
            return null;
        }

        static void Count(SortedDictionary<string, int> reasons, string reason) {
            // A missing key reads as 0, so the first occurrence stores 1.
            int value; reasons.TryGetValue(reason, out value); reasons[reason] = value + 1;
        }

        /// <summary>
        /// Example: counts chest_in_use 2 and outside_range 1 become
        /// "chest_in_use=2,outside_range=1", in ordinal key order.
        /// </summary>
        static string Describe(SortedDictionary<string, int> reasons) {
            var values = new List<string>();
            foreach (var pair in reasons) values.Add(pair.Key + "=" + pair.Value);
            return string.Join(",", values.ToArray());
        }

        static void TryStore(Request request, bool verifySavedChests = false) {
            // ZoneSystem can instantiate distant drops before local player exists. Wait.
            if (Player.m_localPlayer == null && ZNet.instance != null &&
                !ZNet.instance.IsServer()) {
                request.LastWait = "local_player_loading";
                return;
            }
            // Servers never wait on the local player. The drop itself must be instantiated in the
            // scene before anything else happens.
            var dropObject = Instance(request.Drop);
            var drop = dropObject == null ? null : dropObject.GetComponent<ItemDrop>();
            var dropView = View(dropObject);
            if (drop == null || dropView == null || !dropView.IsValid()) {
                request.LastWait = "drop_not_loaded";
                return;
            }
            // Missing reflection targets throw so that the caller pauses the feature.
            if (LoadDrop == null || LoadChest == null || RequestOwn == null)
                throw new InvalidOperationException("Vanilla load/ownership API unavailable.");
            // Load is invoked before m_itemData is read, and the stack and name are then checked
            // on that data.
            LoadDrop.Invoke(drop, null);
            var item = drop.m_itemData;
            if (item == null || item.m_shared == null) { request.LastWait = "drop_data_unavailable"; return; }
            request.Item = item.m_shared.m_name;
            // Another nearby chest may have taken it. Do not resurrect a gone drop.
            if (item.m_stack <= 0) { Finish(request, "gone", 0, ZDOID.None); return; }
            // Building pieces, zero max stacks and unstackable non-consumables finish as excluded.
            if (!GroundStoreRules.IsEligible(
                    dropView.GetZDO().GetBool(ZDOVars.s_piece, false),
                    item.m_shared.m_maxStackSize,
                    item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)) {
                Finish(request, "excluded", 0, ZDOID.None);
                return;
            }
            ZDOID best = ZDOID.None;
            // min starts at the squared range and shrinks to the best distance found. A later
            // chest at an equal distance replaces the earlier one, because only strictly greater
            // distances are skipped.
            float min = request.Range * request.Range;
            // Set when any listed chest is not instantiated, so the request keeps waiting instead
            // of finishing.
            bool notLoaded = false;
            // Nearest valid chest that already holds the item wins.
            var reasons = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (var id in request.Chests) {
                var chestObject = Instance(id);
                if (chestObject == null) { notLoaded = true; Count(reasons, "chest_not_loaded"); continue; }
                var chest = chestObject.GetComponent<Container>();
                var view = View(chestObject);
                if (chest == null) { Count(reasons, "container_missing"); continue; }
                if (view == null || !view.IsValid()) { Count(reasons, "chest_view_invalid"); continue; }
                // Chests owned by another peer are skipped.
                if (!view.IsOwner()) { Count(reasons, "chest_not_owned"); continue; }
                // Use is checked both on the component and on the networked in-use flag.
                if (chest.IsInUse() || view.GetZDO().GetInt(ZDOVars.s_inUse, 0) != 0) { Count(reasons, "chest_in_use"); continue; }
                if (!OwnerAutomation.EligibleChest(chest, view)) { Count(reasons, "chest_excluded"); continue; }
                string blocked = AccessBlock(chest);
                if (blocked != null) { Count(reasons, blocked); continue; }
                float dist = (chestObject.transform.position - dropObject.transform.position).sqrMagnitude;
                // Out of range counts as a reason. A chest in range but farther than the current
                // best is skipped without a count.
                if (dist > request.Range * request.Range) { Count(reasons, "outside_range"); continue; }
                if (dist > min) continue;
                // Contents are loaded only for chests that are in range and no farther than the
                // best, before their inventory is read.
                LoadChest.Invoke(chest, null);
                var inv = chest.GetInventory();
                if (inv == null) { Count(reasons, "inventory_unavailable"); continue; }
                // Only the TryStoreLocal path turns this verification on; Tick calls run without
                // it.
                if (verifySavedChests && !OwnerAutomation.MatchesSavedChest(chest, view)) {
                    Count(reasons, "unverified_saved_inventory"); continue;
                }
                if (inv.CountItems(item.m_shared.m_name) <= 0) { Count(reasons, "no_matching_items"); continue; }
                // The chest must take the whole stack, so a partial fit is rejected.
                if (!inv.CanAddItem(item, item.m_stack)) { Count(reasons, "matching_chest_full"); continue; }
                best = id; min = dist;
            }
            // Example: if every chest loaded but none holds the item, the request finishes now
            // with the counted reasons. If any chest was unloaded, it waits and retries.
            if (best.IsNone()) {
                request.LastWait = "no_matching_chest:" + Describe(reasons);
                if (!notLoaded) { Finish(request, request.LastWait, 0, ZDOID.None); return; }
                return;
            }
            // Ownership of the drop is requested and the next attempt retries; the transfer runs
            // only once this client owns the drop.
            if (!dropView.IsOwner()) { RequestOwn.Invoke(drop, null); request.LastWait = "drop_owner_handoff"; return; }
            if (!drop.CanPickup(true)) { request.LastWait = "vanilla_pickup_not_ready"; return; }
            // A lapsed deadline returns with no result, and for queued requests Tick later
            // finishes them as expired.
            if (!StoreLease.IsLive(Now, request.Deadline)) return;
            // The stack is captured before the transfer, so the result reports the amount that lay
            // on the ground.
            int amount = item.m_stack;
            string before = request.LastWait;
            // This is the default reason if Store fails without calling back; the callback
            // overwrites it.
            request.LastWait = "transfer_rejected";
            if (OwnerAutomation.Store(
                    request.Drop, best, request.Range, request.Log,
                    reason => request.LastWait = reason)) {
                Finish(request, "stored", amount, best);
            } else if (before != request.LastWait && request.Log != null) {
                request.Log("TRANSFER WAIT drop=" + request.Drop + " item=" + request.Item +
                    " reason=" + request.LastWait);
            }
        }
    }
}
