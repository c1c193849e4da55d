/*
 * Queues jobs that ask for one ground drop to be moved into the nearest chest from a list of
 * candidates, and retries them until each job succeeds, fails or runs out of time. Handle reads a
 * job package, checks it and removes duplicates through the shared Seen and Pending maps, then
 * runs Tick at once. Tick throttles each pending request to one attempt every quarter second and
 * calls TryStore. TryStore either records a wait reason in LastWait for a later retry, or calls
 * Finish, which removes the request and sends a result package through its Report callback. Any
 * exception pauses the whole queue until Clear runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SolvaVik.Automation
{
    internal static class GroundStoreRules
    {
        /// <summary>
        /// Pieces are never eligible, and the max stack must be positive. After that the item must
        /// be consumable or stack above one. For example, max stack 1 gives false for a
        /// non-consumable and true for a consumable, and max stack 50 gives true.
        /// </summary>
        internal static bool IsEligible(bool isPiece, int maxStackSize, bool isConsumable)
        {
            return !isPiece && maxStackSize > 0 && (isConsumable || maxStackSize > 1);
        }
    }

    internal static class LiveAutoStore
    {
        internal const string ReadyRpc = "RHSQOL_StoreReady_v3";
        internal const string JobRpc = "RHSQOL_StoreJob_v3";
        internal const string ResultRpc = "RHSQOL_StoreResult_v3";
        /// <summary>
        /// Set only when TryStore throws; while it is set, Handle and Tick return at once.
        /// </summary>
        static bool paused;
        /// <summary>
        /// Holds at most one request per drop, keyed by the drop's id.
        /// </summary>
        static readonly Dictionary<ZDOID, Request> Pending = new Dictionary<ZDOID, Request>();
        /// <summary>
        /// Highest token accepted per drop, so a repeated or older job for the same drop is
        /// ignored.
        /// </summary>
        static readonly Dictionary<ZDOID, int> Seen = new Dictionary<ZDOID, int>();
        /// <summary>
        /// Resolved once and null when the method is not found. TryStore throws if any of the first
        /// three is missing, while a missing ChestAccess only blocks private chests.
        /// </summary>
        static readonly MethodInfo LoadDrop = AccessTools.Method(typeof(ItemDrop), "Load", Type.EmptyTypes);
        static readonly MethodInfo LoadChest = AccessTools.Method(typeof(Container), "CheckForChanges", Type.EmptyTypes);
        static readonly MethodInfo RequestOwn = AccessTools.Method(typeof(ItemDrop), "RequestOwn", Type.EmptyTypes);
        static readonly MethodInfo ChestAccess = AccessTools.Method(typeof(Container), "CheckAccess", new[] { typeof(long) });

        sealed class Request
        {
            internal ZDOID Drop;
            internal int Token;
            /// <summary>
            /// Deadline is a network-time tick count checked through StoreLease.IsLive. NextAttempt
            /// is in realtimeSinceStartup seconds.
            /// </summary>
            internal long Deadline;
            internal float Range;
            internal float NextAttempt;
            internal Action<string> Log;
            internal Action<ZPackage> Report;
            internal readonly List<ZDOID> Chests = new List<ZDOID>();
            internal string Item = "unknown";
            internal string LastWait = "not_attempted";
        }

        /// <summary>
        /// Clears both maps and the pause flag, and is the only shown way to resume after a pause.
        /// </summary>
        internal static void Clear()
        {
            Pending.Clear();
            Seen.Clear();
            paused = false;
        }
        static long Now { get { return ZNet.instance == null ? 0 : ZNet.instance.GetTime().Ticks; } }
        static ZNetView View(GameObject obj) { return obj == null ? null : obj.GetComponent<ZNetView>(); }
        static GameObject Instance(ZDOID id) { return ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(id); }

        /// <summary>
        /// The package is read from position 0 in this order: drop id, token, deadline, range,
        /// chest count, then that many chest ids. Rejected packages return with no result sent.
        /// </summary>
        internal static void Handle(ZPackage pkg, Action<string> log, Action<ZPackage> report)
        {
            if (pkg == null || paused || ZNet.instance == null) return;
            pkg.SetPos(0);
            var r = new Request();
            r.Drop = pkg.ReadZDOID();
            r.Token = pkg.ReadInt();
            r.Deadline = pkg.ReadLong();
            r.Range = pkg.ReadSingle();
            int count = pkg.ReadInt();
            // Accepts 1 to 64 chests and a range above 0 and up to 64.
            if (r.Token <= 0 || r.Drop.IsNone() || count <= 0 || count > 64 || r.Range <= 0f || r.Range > 64f || !StoreLease.IsLive(Now, r.Deadline)) return;
            int seen;
            if (Seen.TryGetValue(r.Drop, out seen) && seen >= r.Token) return;
            Request active;
            // A live pending job for the same drop blocks a new one, but an expired one is
            // replaced. The Seen check above still requires a higher token.
            if (Pending.TryGetValue(r.Drop, out active) && StoreLease.IsLive(Now, active.Deadline)) return;
            for (int i = 0; i < count; ++i) r.Chests.Add(pkg.ReadZDOID());
            r.Log = log; r.Report = report;
            // Memory stays bounded because Seen is emptied past 4096 entries when nothing is
            // pending. After that, old tokens for those drops pass again.
            if (Seen.Count > 4096 && Pending.Count == 0) Seen.Clear();
            Seen[r.Drop] = r.Token;
            Pending[r.Drop] = r;
            Tick();
        }
        /// <summary>
        /// The result package holds drop, token, status, amount and chest, and every status except
        /// "stored" is also logged.
        /// </summary>
        static void Finish(Request request, string status, int amount, ZDOID chest)
        {
            Pending.Remove(request.Drop);
            if (status != "stored" && request.Log != null) request.Log("RESULT drop=" + request.Drop + " item=" + request.Item + " reason=" + status);
            var r = new ZPackage(); r.Write(request.Drop); r.Write(request.Token); r.Write(status); r.Write(amount); r.Write(chest);
            if (request.Report != null) request.Report(r);
        }
        internal static void Tick()
        {
            if (paused || Pending.Count == 0) return;
            // Works on a copy because Finish removes entries from Pending during the loop.
            var snapshot = new List<Request>(Pending.Values);
            foreach (var request in snapshot)
            {
                // Reports the last wait reason, for example "expired:drop_not_loaded".
                if (!StoreLease.IsLive(Now, request.Deadline)) { Finish(request, "expired:" + request.LastWait, 0, ZDOID.None); continue; }
                if (Time.realtimeSinceStartup < request.NextAttempt) continue;
                request.NextAttempt = Time.realtimeSinceStartup + 0.25f;
                // On an exception, only the failing request gets a "paused" result; the other
                // pending requests are dropped without one.
                try { TryStore(request); }
                catch (Exception exception) { paused = true; request.Log("AUTOSTORE PAUSED drop=" + request.Drop + ": " + exception); Finish(request, "paused", 0, ZDOID.None); Pending.Clear(); return; }
            }
        }
        /// <summary>
        /// Returns null when access is allowed and a reason string otherwise. Private chests need
        /// the local player to pass CheckAccess, and any setting other than public, group or
        /// private is refused. The ward check applies on top of the privacy check whenever
        /// m_checkGuardStone is set.
        /// </summary>
        static string AccessBlock(Container chest)
        {
            Player player = Player.m_localPlayer;
            if (chest.m_privacy == Container.PrivacySetting.Private)
            {
                if (player == null) return "private_no_local_player";
                if (ChestAccess == null) return "private_access_api_missing";
                if (!(bool)ChestAccess.Invoke(chest, new object[] { player.GetPlayerID() })) return "private_access_denied";
            }
            else if (chest.m_privacy != Container.PrivacySetting.Public && chest.m_privacy != Container.PrivacySetting.Group) return "unknown_privacy";
            if (chest.m_checkGuardStone)
            {
                if (player == null) return "ward_no_local_player";
                if (!PrivateArea.CheckAccess(chest.transform.position, 0f, false, false)) return "ward_denied";
            }
            return null;
        }

        static void Count(SortedDictionary<string, int> reasons, string reason)
        {
            // TryGetValue leaves value at 0 for a new reason, so its first count is 1.
            int value; reasons.TryGetValue(reason, out value); reasons[reason] = value + 1;
        }

        /// <summary>
        /// Keys come out in ordinal order, so counts of 2 for chest_in_use and 1 for outside_range
        /// give "chest_in_use=2,outside_range=1".
        /// </summary>
        static string Describe(SortedDictionary<string, int> reasons)
        {
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, int> pair in reasons) parts.Add(pair.Key + "=" + pair.Value);
            return string.Join(",", parts.ToArray());
        }

        static void TryStore(Request request)
        {
            // A non-server peer without a local player yet waits instead of failing.
            if (Player.m_localPlayer == null && ZNet.instance != null && !ZNet.instance.IsServer()) { request.LastWait = "local_player_loading"; return; }
            GameObject dropObject = Instance(request.Drop); ItemDrop drop = dropObject == null ? null : dropObject.GetComponent<ItemDrop>(); ZNetView dropView = View(dropObject);
            if (drop == null || dropView == null || !dropView.IsValid()) { request.LastWait = "drop_not_loaded"; return; }
            if (LoadDrop == null || LoadChest == null || RequestOwn == null) throw new InvalidOperationException("Vanilla load/ownership API unavailable.");
            // Runs Load before m_itemData is read.
            LoadDrop.Invoke(drop, null);
            ItemDrop.ItemData item = drop.m_itemData;
            if (item == null || item.m_shared == null) { request.LastWait = "drop_data_unavailable"; return; }
            request.Item = item.m_shared.m_name;
            if (item.m_stack <= 0) { Finish(request, "gone", 0, ZDOID.None); return; }
            if (!GroundStoreRules.IsEligible(dropView.GetZDO().GetBool(ZDOVars.s_piece, false), item.m_shared.m_maxStackSize, item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)) { Finish(request, "excluded", 0, ZDOID.None); return; }
            // best starts at the squared range, so squared distances can be compared directly.
            // With range 10, best is 100 and a chest 6 units away (36) qualifies.
            ZDOID chest = ZDOID.None; float best = request.Range * request.Range; bool loading = false;
            SortedDictionary<string, int> reasons = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (ZDOID id in request.Chests)
            {
                GameObject containerObject = Instance(id);
                // An unloaded chest sets loading, so finding no chest leads to a retry instead of
                // a final result.
                if (containerObject == null) { loading = true; Count(reasons, "chest_not_loaded"); continue; }
                Container container = containerObject.GetComponent<Container>(); ZNetView containerView = View(containerObject);
                if (container == null) { Count(reasons, "container_missing"); continue; }
                if (containerView == null || !containerView.IsValid()) { Count(reasons, "chest_view_invalid"); continue; }
                if (!containerView.IsOwner()) { Count(reasons, "chest_not_owned"); continue; }
                if (container.IsInUse() || containerView.GetZDO().GetInt(ZDOVars.s_inUse, 0) != 0) { Count(reasons, "chest_in_use"); continue; }
                if (!OwnerAutomation.EligibleChest(container, containerView)) { Count(reasons, "chest_excluded"); continue; }
                string accessBlock = AccessBlock(container);
                if (accessBlock != null) { Count(reasons, accessBlock); continue; }
                float distance = (containerObject.transform.position - dropObject.transform.position).sqrMagnitude;
                if (distance > request.Range * request.Range) { Count(reasons, "outside_range"); continue; }
                // Skips loading the inventory of chests farther than the current best. Since the
                // test is ">", a later chest at an equal distance replaces an earlier one.
                if (distance > best) continue;
                LoadChest.Invoke(container, null); Inventory inventory = container.GetInventory();
                if (inventory == null) { Count(reasons, "inventory_unavailable"); continue; }
                // The chest must already hold at least one item with the same name.
                if (inventory.CountItems(item.m_shared.m_name, -1, true) <= 0) { Count(reasons, "no_matching_items"); continue; }
                if (!inventory.CanAddItem(item, item.m_stack)) { Count(reasons, "matching_chest_full"); continue; }
                chest = id; best = distance;
            }
            // Keeps waiting while any candidate was unloaded, and otherwise finishes with the
            // summary of reasons.
            if (chest.IsNone()) { request.LastWait = "no_matching_chest:" + Describe(reasons); if (loading) return; Finish(request, request.LastWait, 0, ZDOID.None); return; }
            // Asks for ownership of the drop and tries again on a later tick.
            if (!dropView.IsOwner()) { RequestOwn.Invoke(drop, null); request.LastWait = "drop_owner_handoff"; return; }
            if (!drop.CanPickup(true)) { request.LastWait = "vanilla_pickup_not_ready"; return; }
            if (!StoreLease.IsLive(Now, request.Deadline)) return;
            // LastWait defaults to "transfer_rejected", and the callback below may overwrite it.
            // The stack is captured before Store, so the amount reported reflects the size before
            // the transfer.
            int stack = item.m_stack; string previous = request.LastWait; request.LastWait = "transfer_rejected";
            // A failed transfer is logged only when its reason differs from the previous attempt,
            // so the same wait is not logged every quarter second.
            if (OwnerAutomation.Store(request.Drop, chest, request.Range, request.Log, delegate(string reason) { request.LastWait = reason; })) Finish(request, "stored", stack, chest);
            else if (previous != request.LastWait && request.Log != null) request.Log("TRANSFER WAIT drop=" + request.Drop + " item=" + request.Item + " reason=" + request.LastWait);
        }
    }
}
