/*
 * Moves network ownership of nearby storage boxes to the local player before quick-stacking (kind
 * 0) or crafting (kind 1) uses them. Begin gathers eligible boxes owned by other peers into one
 * Session, records a Request for each in Pending and sends a request RPC to each current owner. On
 * the owning peer, Grant validates the request, saves and verifies the inventory, passes the ZDO
 * to the requester and replies with a byte snapshot. Reply records that outcome or redirects the
 * request to a new owner. Tick must be called repeatedly: it resends requests, marks a box
 * complete once its replicated items match the snapshot, and runs Done when nothing is still
 * waiting.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SolvaVik.QoL
{
    internal static class ChestAccessHandoff
    {
        private const string RequestRpc = "RHQOL_ChestAccessRequest_v1";
        private const string ReplyRpc = "RHQOL_ChestAccessReply_v1";
        /// <summary>
        /// Private Container members are called by reflection: Refresh runs before an inventory is
        /// read, Save runs before the owner snapshots it, and Access is the per-player check used
        /// in OwnerEligible.
        /// </summary>
        private static readonly MethodInfo Refresh = AccessTools.Method(typeof(Container), "CheckForChanges", Type.EmptyTypes);
        private static readonly MethodInfo Save = AccessTools.Method(typeof(Container), "Save", Type.EmptyTypes);
        private static readonly MethodInfo Access = AccessTools.Method(typeof(Container), "CheckAccess", new[] { typeof(long) });
        /// <summary>
        /// Hashed ZDO flag keys; OwnerEligible refuses to hand over any box that has either flag
        /// set.
        /// </summary>
        private static readonly int Backpack = "RHSQOL_RustyBackpack".GetStableHashCode();
        private static readonly int Grave = "RHSQOL_RustyBackpack_Grave".GetStableHashCode();
        /// <summary>
        /// This is requester-side state, one Request per box. Entries outlive a session until Tick
        /// sees them complete or their view invalid, so a later Begin can reuse them. Granted is
        /// owner-side state: it keeps the last successful grant per box for 30 seconds.
        /// </summary>
        private static readonly Dictionary<Container, Request> Pending = new Dictionary<Container, Request>();
        private static readonly Dictionary<Container, GrantRecord> Granted = new Dictionary<Container, GrantRecord>();
        private static Session active;
        internal static bool Busy { get { return active != null; } }
        internal static void Clear() { active = null; Pending.Clear(); Granted.Clear(); }
        /// <summary>
        /// This also stays true for a failed request that is still held in Pending, because only
        /// completion, an invalid view or certain replies remove it.
        /// </summary>
        internal static bool IsSynchronizing(Container chest)
        {
            Request request;
            return chest != null && Pending.TryGetValue(chest, out request) && !request.Complete;
        }
        /// <summary>
        /// Both RPCs are registered on every box so that the same code can act as requester or
        /// owner. Registration is skipped when the net view is not yet valid.
        /// </summary>
        internal static void Register(Container chest)
        {
            var view = ContainerService.GetNetView(chest);
            if (view == null || !view.IsValid()) return;
            view.Register<ZPackage>(RequestRpc, (sender, p) => Grant(chest, view, sender, p));
            view.Register<ZPackage>(ReplyRpc, (sender, p) => Reply(chest, sender, p));
        }
        /// <summary>
        /// Returns false only when nothing could start: a session is already active, or there is no
        /// player or the player is dead. When no box needs a handoff, done runs at once and the
        /// result is true. Tick polls valid to cancel the session, and useful filters out boxes not
        /// worth transferring.
        /// </summary>
        internal static bool Begin(Player player, float range, int kind,
            Func<bool> valid, Func<Container, bool> useful, Action done)
        {
            if (Busy || player == null || player.IsDead()) return false;
            var session = new Session { Player = player, Range = range,
                Kind = kind, Expires = Time.unscaledTime + 6f, Token = Guid.NewGuid().ToString("N"), Valid = valid, Done = done };
            foreach (var container in ContainerService.Nearby(player, range))
            {
                var view = ContainerService.GetNetView(container);
                if (!QuickStackService.Eligible(container, view, player, range, false))
                    continue;
                if (kind == 0 && !QuickStackPolicy.CanStore(container)) continue;
                // A box already owned here needs no request. Only an unfinished Pending request
                // from the same player and kind is pulled in, with its failure and attempt count
                // reset so that Tick drives it again.
                if (view.IsOwner())
                {
                    Request existing;
                    if (Pending.TryGetValue(container, out existing) && !existing.Complete
                        && existing.Player == player && existing.Kind == kind)
                    {
                        existing.Failed = false;
                        existing.Attempts = 0;
                        session.Requests.Add(existing);
                    }
                    continue;
                }
                Refresh.Invoke(container, null);
                if (!QuickStackTransfer.ValidGrid(container.GetInventory()) || !useful(container)) continue;
                // The session is capped at 64 requests. Nearby returns boxes nearest first, so the
                // farthest boxes are the ones dropped.
                if (session.Requests.Count >= 64) break;
                // Each request gets its own 32-character token (a GUID in "N" format), which Grant
                // checks by length and Reply matches exactly.
                session.Requests.Add(new Request { Chest = container, View = view,
                    Owner = view.GetZDO().GetOwner(), Token = Guid.NewGuid().ToString("N"),
                    Player = player, Kind = kind });
            }
            if (session.Requests.Count == 0) { if (done != null) done(); return true; }
            active = session;
            // This overwrites any older Pending entry for the same box with the new request.
            foreach (var request in session.Requests) Pending[request.Chest] = request;
            if (kind != 0) Message("Connecting to nearby boxes...");
            // Reused requests that already have a reply are not resent; Tick only waits for their
            // data to arrive.
            foreach (var request in session.Requests) if (!request.Replied) Send(request);
            return true;
        }
        /// <summary>
        /// The attempt is counted and the retry is scheduled one second ahead before sending, so a
        /// send that throws still counts toward the three-attempt limit. The write order (token,
        /// player ZDOID, kind, expiry ticks) must match the read order in Grant.
        /// </summary>
        private static void Send(Request r)
        {
            r.Attempts++;
            r.RetryAt = Time.unscaledTime + 1f;
            try
            {
                var p = new ZPackage();
                p.Write(r.Token);
                p.Write(r.Player.GetZDOID());
                p.Write(r.Kind);
                // The expiry is network time plus 6 seconds. Grant rejects it when it is already
                // past or more than 8 seconds ahead, so the requester's clock may run up to 2
                // seconds ahead of the owner's.
                p.Write(ZNet.instance.GetTime().AddSeconds(6).Ticks);
                r.View.InvokeRPC(r.Owner, RequestRpc, p);
            }
            catch (Exception e) { Log("request_send_failed: " + e.Message); }
        }
        /// <summary>
        /// Runs on the owning peer. The box must be owned here, not in use, part of a built piece,
        /// not on a tombstone, ship or wagon, and not flagged as a backpack or grave. The player
        /// object must be owned by the sender and within range, and must pass both the access check
        /// and AccessBlock.
        /// </summary>
        private static bool OwnerEligible(Container c, ZNetView v, Player p, long sender, float range)
        {
            if (c == null || v == null || !v.IsValid() || !v.IsOwner() || p == null || p.IsDead()
                || c.GetInventory() == null || c.IsInUse() || c.m_autoDestroyEmpty
                || c.m_wagon != null || c.GetComponentInParent<Piece>() == null
                || c.GetComponentInParent<TombStone>() != null
                || c.GetComponentInParent<Ship>() != null
                || c.GetComponentInParent<Vagon>() != null) return false;
            var playerView = p.GetComponent<ZNetView>();
            var zdo = v.GetZDO();
            if (playerView == null || !playerView.IsValid() || playerView.GetZDO().GetOwner() != sender
                || sender == 0L || zdo.GetBool(Backpack, false) || zdo.GetBool(Grave, false)
                || (p.transform.position - c.transform.position).sqrMagnitude > range * range) return false;
            return Access != null && (bool)Access.Invoke(c, new object[] { p.GetPlayerID() })
                && SolvaVik.Automation.ProcessChestHandoff.AccessBlock(c, p.GetPlayerID()) == null;
        }
        /// <summary>
        /// Malformed, expired, wrong-kind or disabled requests return without any reply, and the
        /// requester keeps retrying from Tick until its attempts run out. Every other path ends at
        /// the final SendReply with a reason.
        /// </summary>
        private static void Grant(Container chest, ZNetView view, long sender, ZPackage pkg)
        {
            string token = "";
            string reason = "unavailable";
            byte[] snapshot = null;
            try
            {
                if (pkg == null || ZNet.instance == null || ZNetScene.instance == null) return;
                pkg.SetPos(0);
                token = pkg.ReadString();
                ZDOID playerId = pkg.ReadZDOID();
                int kind = pkg.ReadInt();
                long expiry = pkg.ReadLong();
                long now = ZNet.instance.GetTime().Ticks;
                if (token.Length != 32 || expiry < now
                    || expiry - now > TimeSpan.FromSeconds(8).Ticks || (kind != 0 && kind != 1)) return;
                GrantRecord record;
                // A repeat of an already granted request (same token, sender, kind and player
                // within 30 seconds) gets the stored snapshot again, because the box is no longer
                // owned here and would otherwise report not_owner.
                if (Granted.TryGetValue(chest, out record) && record.Token == token
                    && record.Sender == sender && record.Kind == kind && record.PlayerId.Equals(playerId)
                    && Time.unscaledTime <= record.Expires)
                {
                    SendReply(view, sender, token, "granted", record.Snapshot);
                    return;
                }
                var settings = Plugin.Instance == null ? null : Plugin.Instance.Effective;
                if (settings == null || (kind == 0 ? !settings.QuickStack : !settings.CraftFromChests)) return;
                float range = kind == 0 ? settings.QuickStackRange : settings.CraftRange;
                // The range comes from this peer's effective settings, not from the request. NaN
                // and values outside the interval from zero (exclusive) to 100 are refused.
                if (float.IsNaN(range) || range <= 0f || range > 100f) return;
                GameObject character = ZNetScene.instance.FindInstance(playerId);
                var candidate = character == null ? null : character.GetComponent<Player>();
                // These checks run in order. Reply on the requester retries on not_owner, and on
                // in_use only for crafting.
                if (view == null || !view.IsValid() || !view.IsOwner()) reason = "not_owner";
                else if (chest.IsInUse()) reason = "in_use";
                else if (kind == 0 && !QuickStackPolicy.CanStore(chest)) reason = "access_or_state_denied";
                else if (!OwnerEligible(chest, view, candidate, sender, range)) reason = "access_or_state_denied";
                else
                {
                    Refresh.Invoke(chest, null);
                    if (!QuickStackTransfer.ValidGrid(chest.GetInventory())) reason = "invalid_chest_slots";
                    else
                    {
                        // The inventory is saved and then serialized, and the bytes must equal the
                        // ZDO's stored items exactly. Otherwise the throw aborts the handoff
                        // before ownership moves.
                        Save.Invoke(chest, null);
                        var save = new ZPackage();
                        chest.GetInventory().Save(save);
                        snapshot = save.GetArray();
                        if (!ChestHandoffGate.Same(snapshot, view.GetZDO().GetByteArray(ZDOVars.s_items, null)))
                            throw new InvalidOperationException("save_not_verified");
                        // Eligibility is checked again just before ownership moves, because the
                        // reflected Refresh and Save calls ran after the first check.
                        if (!OwnerEligible(chest, view, candidate, sender, range) || kind == 0 && !QuickStackPolicy.CanStore(chest))
                            throw new InvalidOperationException("chest_changed");
                        // The ZDO is force-sent to the requester before ownership is handed over.
                        // Granted is emptied all at once when it reaches 256 entries.
                        ZDOMan.instance.ForceSendZDO(sender, view.GetZDO().m_uid);
                        view.GetZDO().SetOwner(sender);
                        if (Granted.Count >= 256) Granted.Clear();
                        Granted[chest] = new GrantRecord { Sender = sender,
                            Token = token, PlayerId = playerId, Kind = kind,
                            Snapshot = snapshot, Expires = Time.unscaledTime + 30f };
                        reason = "granted";
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, including the two verification throws, results in a
                // handoff_failed reply with no snapshot.
                reason = "handoff_failed";
                snapshot = null;
                Log(reason + ": " + e.Message);
            }
            // The requester matches replies by token. If the failure happened before a valid token
            // was read, no reply is sent.
            if (token.Length == 32 && view != null && view.IsValid())
                SendReply(view, sender, token, reason, snapshot);
        }
        /// <summary>
        /// A null snapshot is sent as an empty array, which Same never matches, so a failed reply
        /// cannot complete a request.
        /// </summary>
        private static void SendReply(ZNetView view, long sender, string token, string reason, byte[] snapshot)
        {
            var p = new ZPackage();
            p.Write(token); p.Write(reason); p.Write(snapshot ?? new byte[0]);
            view.InvokeRPC(sender, ReplyRpc, p);
        }
        /// <summary>
        /// Only the first reply counts, and only if it comes from the peer the request was last
        /// sent to and carries the current token.
        /// </summary>
        private static void Reply(Container chest, long sender, ZPackage pkg)
        {
            Request record;
            if (chest == null || pkg == null || !Pending.TryGetValue(chest, out record)
                || sender != record.Owner || record.Replied) return;
            try
            {
                pkg.SetPos(0);
                if (pkg.ReadString() != record.Token) return;
                string reason = pkg.ReadString();
                byte[] content = pkg.ReadByteArray();
                // The retry path applies only to requests in the active session that still have
                // attempts left and whose box is not yet owned here.
                if (active != null && active.Requests.Contains(record)
                    && !record.View.IsOwner() && record.Attempts < 3
                    && (reason == "not_owner" || record.Kind == 1 && reason == "in_use"))
                {
                    long owner = record.View.GetZDO().GetOwner();
                    // Ownership moved elsewhere, so the request is redirected. Example: the
                    // request went to peer A with token T1, A answers not_owner, and the ZDO now
                    // names B. Owner becomes B, the token becomes T2 so late replies to T1 are
                    // ignored, and Tick resends at once.
                    if (owner != 0L && owner != record.Owner)
                    {
                        record.Owner = owner;
                        record.Token = Guid.NewGuid().ToString("N");
                        record.RetryAt = Time.unscaledTime;
                        return;
                    }
                    if (record.Kind == 1 && owner != 0L)
                    {
                        // The crafting request is backed off while the same owner is busy: after
                        // the second attempt, for example, the next one waits 0.7 seconds.
                        record.RetryAt = Time.unscaledTime + 0.35f * record.Attempts;
                        return;
                    }
                }
                // Any other reply is final: granted keeps the snapshot for CheckArrived, and every
                // other reason marks the request failed.
                record.Replied = true;
                record.Failed = reason != "granted";
                record.Snapshot = content;
                if (!record.Failed) return;
                var uid = record.View.GetZDO().m_uid;
                Log("chest=" + uid + " " + reason);
                // For these reasons, when the box is still owned elsewhere, the entry is dropped
                // from Pending so that IsSynchronizing clears and a later Begin sends a fresh
                // request.
                if ((reason == "busy_or_access_denied" && record.Attempts == 1 || reason == "in_use"
                    || reason == "access_or_state_denied" || reason == "invalid_chest_slots")
                    && !record.View.IsOwner()) Pending.Remove(chest);
            }
            catch (Exception e) { Log("invalid_reply: " + e.Message); }
        }
        /// <summary>
        /// A request completes only after a granted reply, once this peer owns the box, the
        /// replicated ZDO items equal the snapshot, and the refreshed inventory serializes to those
        /// same bytes with a valid grid. Until then it is rechecked on each Tick.
        /// </summary>
        private static void CheckArrived(Request r)
        {
            if (r.Complete || r.Chest == null || r.View == null || !r.View.IsValid()) return;
            if (!ChestHandoffGate.CanUse(r.Replied, r.View.IsOwner(), r.Snapshot,
                r.View.GetZDO().GetByteArray(ZDOVars.s_items, null))) return;
            Refresh.Invoke(r.Chest, null);
            var p = new ZPackage();
            r.Chest.GetInventory().Save(p);
            r.Complete = ChestHandoffGate.Same(r.Snapshot, p.GetArray()) && QuickStackTransfer.ValidGrid(r.Chest.GetInventory());
        }
        /// <summary>
        /// The sweep covers all of Pending, including requests outside the active session, removing
        /// completed ones and those whose box is gone.
        /// </summary>
        internal static void Tick()
        {
            var remove = new List<Container>();
            foreach (var pair in Pending)
            {
                CheckArrived(pair.Value);
                if (pair.Key == null || pair.Value.View == null || !pair.Value.View.IsValid()
                    || pair.Value.Complete) remove.Add(pair.Key);
            }
            foreach (var chest in remove) Pending.Remove(chest);
            var current = active;
            if (current == null) return;
            // The session is dropped without calling Done when the player changed or died, or when
            // valid returns false.
            if (current.Player == null || current.Player != Player.m_localPlayer
                || current.Player.IsDead() || !current.Valid())
            { active = null; return; }
            bool waiting = false;
            int failed = 0;
            foreach (var request in current.Requests)
            {
                if (!request.Complete && !request.Failed)
                {
                    if (request.Chest == null || request.View == null || !request.View.IsValid()
                        || !QuickStackService.Eligible(request.Chest, request.View, current.Player, current.Range, false))
                        request.Failed = true;
                    // Once the session has expired, every unfinished request fails, so a session
                    // ends at most about 6 seconds after Begin.
                    if (!request.Complete && Time.unscaledTime >= current.Expires) request.Failed = true;
                    // A request with no reply is resent each time its retry time passes, up to
                    // three attempts in total.
                    if (!request.Failed && !request.Replied && request.Attempts < 3
                        && Time.unscaledTime >= request.RetryAt) Send(request);
                }
                if (request.Failed) failed++;
                else if (!request.Complete) waiting = true;
            }
            // Done runs once no request is still waiting, whether every request completed, failed,
            // or a mix of both; failures are only logged here.
            if (waiting) return;
            foreach (var request in current.Requests)
                if (request.Failed)
                    Log("handoff_not_ready chest=" + (request.View != null && request.View.IsValid()
                        ? request.View.GetZDO().m_uid.ToString() : "unloaded"));
            // The session is cleared even if Done throws. The identity check leaves alone any
            // session that Done itself started after clearing this one.
            try { if (current.Done != null) current.Done(); }
            finally { if (active == current) active = null; }
        }
        private static void Log(string message)
        {
            if (Plugin.Instance != null) Plugin.Instance.LogWarning("[RHQOL ChestAccess] " + message);
        }
        internal static void Message(string message)
        {
            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, message, 0, null, false, true);
        }
        /// <summary>
        /// Owner is the peer currently being asked; Attempts and RetryAt drive resending from Tick
        /// and the backoff in Reply.
        /// </summary>
        private sealed class Request
        {
            internal Container Chest; internal ZNetView View;
            internal long Owner; internal string Token; internal bool Replied;
            internal bool Failed; internal bool Complete; internal byte[] Snapshot;
            internal Player Player; internal int Kind;
            internal int Attempts; internal float RetryAt;
        }
        private sealed class GrantRecord
        {
            internal long Sender; internal string Token; internal ZDOID PlayerId;
            internal int Kind; internal byte[] Snapshot; internal float Expires;
        }
        private sealed class Session
        {
            internal Player Player; internal float Range; internal float Expires;
            internal int Kind; internal string Token; internal Func<bool> Valid; internal Action Done;
            internal readonly List<Request> Requests = new List<Request>();
        }
    }
}
