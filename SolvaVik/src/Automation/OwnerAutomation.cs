/*
 * Runs automation jobs only on the peer that owns the objects involved. It feeds fuel and ore from
 * nearby chests into smelters, and moves ground item stacks into chests that already hold that
 * item. Handle decodes a job package, rate-limits it per object and dispatches it to Process or
 * Store. Each single-item or single-stack move goes through TransferSafety.Commit: write the
 * destination, verify it, write the source, verify it, and roll both back on failure.
 * ProcessChestHandoff checks and grants chest ownership to the peer that owns a nearby station,
 * and StoreLease holds the tick and token rules for those leases.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using SolvaVik.Backpacks;
using UnityEngine;

namespace SolvaVik.Automation;

internal static class OwnerAutomation
{
    internal const string ReadyRpc = "RHSQOL_AutomationReady_v2";
    internal const string JobRpc = "RHSQOL_AutomationJob_v2";
    /// <summary>
    /// ZDO bool keys. A chest flagged with either key is refused by EligibleChest.
    /// </summary>
    private static readonly int BackpackMarker = StringExtensionMethods.GetStableHashCode("RHSQOL_RustyBackpack");
    private static readonly int GraveMarker = StringExtensionMethods.GetStableHashCode("RHSQOL_RustyBackpack_Grave");
    /// <summary>
    /// Holds, per object, the realtime before which new jobs are ignored. It is cleared wholesale
    /// past 4096 entries, which also drops every active quiet window.
    /// </summary>
    private static readonly Dictionary<ZDOID, float> NextJob = new();
    /// <summary>
    /// Objects whose job threw. They are never serviced again until Clear.
    /// </summary>
    private static readonly HashSet<ZDOID> Blocked = new();
    /// <summary>
    /// Drops that Store emptied but could not destroy. Tick retries them.
    /// </summary>
    private static readonly List<ZDOID> EmptyDrops = new();
    /// <summary>
    /// Reflection handles that may be null if the method is not found. Each path checks its handle
    /// before use: a missing container save makes Persist throw, a missing refresh makes Process
    /// throw, a missing drop save makes Store reject, and a missing smelter method makes Feed
    /// return false.
    /// </summary>
    private static readonly MethodInfo SaveContainer = AccessTools.Method(typeof(Container), "Save", Type.EmptyTypes);
    private static readonly MethodInfo LoadContainer = AccessTools.Method(typeof(Container), "CheckForChanges", Type.EmptyTypes);
    private static readonly MethodInfo SaveDrop = AccessTools.Method(typeof(ItemDrop), "Save", Type.EmptyTypes);
    private static readonly MethodInfo QueueOre = AccessTools.Method(typeof(Smelter), "QueueOre", new[] { typeof(string), typeof(bool) });
    private static readonly MethodInfo SetFuel = AccessTools.Method(typeof(Smelter), "SetFuel", new[] { typeof(float) });
    /// <summary>
    /// Set by any exception in Handle. While set, every job is dropped; only Clear resets it.
    /// </summary>
    private static bool emergencyPaused;

    /// <summary>
    /// Resets throttles, blocks, pending drop deletions and the global pause.
    /// </summary>
    internal static void Clear()
    {
        NextJob.Clear();
        Blocked.Clear();
        EmptyDrops.Clear();
        emergencyPaused = false;
    }

    /// <summary>
    /// Only the owning peer's writes count, so every mutation and verification here is gated on
    /// this.
    /// </summary>
    private static bool Owned(ZNetView view) => view != null && view.IsValid() && view.IsOwner();
    private static ZNetView View(GameObject obj) => obj == null ? null : obj.GetComponent<ZNetView>();
    private static GameObject Instance(ZDOID id) => ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(id);
    /// <summary>
    /// Refuses wagon containers, auto-destroy-when-empty containers, chests in use (locally or per
    /// the ZDO in-use flag) and chests carrying either marker. Transfer steps call it again because
    /// any of these can change between steps.
    /// </summary>
    internal static bool EligibleChest(Container chest, ZNetView view)
    {
        if (chest == null || !Owned(view) || chest.m_wagon != null || chest.m_autoDestroyEmpty || chest.IsInUse()) return false;
        var zdo = view.GetZDO();
        return zdo.GetInt(ZDOVars.s_inUse, 0) == 0 && !zdo.GetBool(BackpackMarker) && !zdo.GetBool(GraveMarker);
    }

    /// <summary>
    /// Package layout: int type, ZDOID subject, then type fields. Type 1 (station) adds range,
    /// maxFuel, maxOre, reserveFuel, reserveOre, a chest count and that many chest ids. Type 2
    /// (ground drop) adds a target chest id and a range. Other types only set the throttle.
    /// </summary>
    internal static void Handle(ZPackage job, Action<string> log, bool verifySavedChests = false)
    {
        if (emergencyPaused || job == null || ZNetScene.instance == null) return;
        // Rewinds so the same package can be handled again.
        job.SetPos(0);
        var type = job.ReadInt();
        var id = job.ReadZDOID();
        if (Blocked.Contains(id)) return;
        var now = Time.realtimeSinceStartup;
        // The quiet window is written before any validation, so a job that is later rejected still
        // throttles its object.
        if (NextJob.TryGetValue(id, out var quietUntil) && now < quietUntil) return;
        if (NextJob.Count > 4096) NextJob.Clear();
        // Example: a station job at t=10.0 ignores that station until 11.8, while a drop job at
        // t=10.0 ignores that drop until 10.5.
        NextJob[id] = now + (type == 1 ? 1.8f : 0.5f);
        try
        {
            if (type == 1)
            {
                var range = job.ReadSingle();
                // Per-job caps clamp to 0..20, so 50 becomes 20 and -3 becomes 0. Reserves are
                // only floored at 0.
                var maxFuel = Math.Max(0, Math.Min(20, job.ReadInt()));
                var maxOre = Math.Max(0, Math.Min(20, job.ReadInt()));
                var reserveFuel = Math.Max(0, job.ReadInt());
                var reserveOre = Math.Max(0, job.ReadInt());
                var count = job.ReadInt();
                // A count outside 0..64 or a range outside (0, 64] drops the job.
                if (count < 0 || count > 64 || float.IsNaN(range) || range <= 0f || range > 64f) return;
                var chests = new List<ZDOID>(); for (var i = 0; i < count; i++) chests.Add(job.ReadZDOID());
                Process(id, chests, range, maxFuel, maxOre, reserveFuel, reserveOre, log, verifySavedChests);
            }
            else if (type == 2)
            {
                // Store's result is discarded here, and no rejection callback is passed.
                var target = job.ReadZDOID(); var range = job.ReadSingle();
                if (float.IsNaN(range) || range <= 0f || range > 64f || Blocked.Contains(target)) return;
                Store(id, target, range, log);
            }
        }
        catch (Exception error) { Blocked.Add(id); emergencyPaused = true; log("PAUSED object=" + id + ": " + error); }
    }

    /// <summary>
    /// Walks backward so RemoveAt does not skip entries. An entry is dropped once its object is
    /// unloaded, no longer owned, or no longer empty. When Destroy throws, the entry stays for the
    /// next call.
    /// </summary>
    internal static void Tick()
    {
        for (var i = EmptyDrops.Count - 1; i >= 0; i--)
        {
            var instance = Instance(EmptyDrops[i]);
            if (instance == null) { EmptyDrops.RemoveAt(i); continue; }
            var view = View(instance); var item = instance.GetComponent<ItemDrop>();
            if (!Owned(view) || item == null || item.m_itemData.m_stack != 0) { EmptyDrops.RemoveAt(i); continue; }
            try { view.Destroy(); EmptyDrops.RemoveAt(i); }
            catch { }
        }
    }

    /// <summary>
    /// Serialises the inventory in the same format the container save writes, so the bytes can be
    /// compared directly with the ZDO item blob.
    /// </summary>
    private static byte[] Bytes(Inventory inventory)
    {
        var package = new ZPackage(); inventory.Save(package); return package.GetArray();
    }
    /// <summary>
    /// A null on either side counts as a mismatch, so Persist cannot verify a chest with no saved
    /// blob.
    /// </summary>
    private static bool Same(byte[] a, byte[] b)
    {
        if (a == null || b == null || a.Length != b.Length) return false;
        for (var i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }

    /// <summary>
    /// True when the live inventory equals the saved blob, or when nothing is saved and the
    /// inventory is empty. A chest with unsaved local changes fails.
    /// </summary>
    internal static bool MatchesSavedChest(Container chest, ZNetView view)
    {
        var inv = chest.GetInventory();
        var saved = view.GetZDO().GetByteArray(ZDOVars.s_items, null);
        return inv != null && (saved != null ? Same(Bytes(inv)!, saved) : inv.NrOfItems() == 0);
    }

    /// <summary>
    /// Saves, then reads the blob back. Throwing on mismatch lets the enclosing Commit roll back.
    /// </summary>
    private static void Persist(Container chest, ZNetView view)
    {
        if (!Owned(view) || SaveContainer == null) throw new InvalidOperationException("Container ownership/save unavailable.");
        SaveContainer.Invoke(chest, null);
        if (!Same(Bytes(chest.GetInventory())!, view.GetZDO().GetByteArray(ZDOVars.s_items, null)))
            throw new InvalidOperationException("Container inventory save was not verified.");
    }

    /// <summary>
    /// Reloads a byte snapshot into the live inventory and persists it. A failure here propagates
    /// out of Commit as a rollback failure.
    /// </summary>
    private static void Restore(Container chest, ZNetView view, byte[] bytes)
    {
        var package = new ZPackage(); package.Load(bytes);
        chest.GetInventory().Load(package); Persist(chest, view);
    }

    /// <summary>
    /// Moves one item from the chest into the smelter, as fuel or as queued ore. The station is the
    /// destination and is written first; the chest is the source. Any failed precondition returns
    /// false with nothing changed; otherwise the result is Commit's.
    /// </summary>
    private static bool Feed(Smelter smelter, ZNetView station, Container chest, ZNetView chestView, string sharedName, string prefabName, int reserve, bool fuel)
    {
        if (!Owned(station) || !EligibleChest(chest, chestView)) return false;
        var inv = chest.GetInventory(); var beforeCount = inv.CountItems(sharedName);
        // Example: with 5 in the chest and a reserve of 3, two feeds succeed and the third returns
        // false here.
        if (beforeCount <= reserve) return false;
        var item = inv.GetItem(sharedName);
        if (item == null) return false;
        var zdo = station.GetZDO();
        var beforeFuel = zdo.GetFloat(ZDOVars.s_fuel);
        var beforeQueue = zdo.GetInt(ZDOVars.s_queued);
        // Fuel is rounded up before the cap check, so 9.2 fuel against a maximum of 10 counts as
        // full. Ore stops once the queued count reaches m_maxOre.
        if (fuel ? Math.Ceiling(beforeFuel) >= smelter.m_maxFuel : beforeQueue >= smelter.m_maxOre) return false;
        // && binds tighter than ||, so each mode requires only its own reflected method.
        if (fuel && SetFuel == null || !fuel && QueueOre == null) return false;
        // The new ore is expected at slot index beforeQueue, e.g. "item2" with two queued. The old
        // slot value is kept for rollback.
        var slotKey = "item" + beforeQueue;
        var oldSlot = zdo.GetString(slotKey, "");
        var oldCheated = zdo.GetBool(ZDOVars.s_cheatedQueued);
        // Snapshot used by the source rollback.
        var chestBefore = Bytes(inv)!;
        // Adds exactly one unit, capped: 9.5 with a maximum of 10 becomes 10.
        var expectedFuel = Math.Min(smelter.m_maxFuel, beforeFuel + 1f);
        return TransferSafety.Commit(
            () =>
            {
                if (!Owned(station) || !EligibleChest(chest, chestView)) throw new InvalidOperationException("Ownership changed.");
                // Ownership and eligibility are rechecked inside the transfer because they may
                // have changed since the checks above.
                if (fuel) SetFuel!.Invoke(smelter, new object[] { expectedFuel });
                else QueueOre!.Invoke(smelter, new object[] { prefabName, item.m_cheated });
            },
            () => Owned(station) && (fuel
                ? Math.Abs(zdo.GetFloat(ZDOVars.s_fuel) - expectedFuel) < 0.001f
                : zdo.GetInt(ZDOVars.s_queued) == beforeQueue + 1 && zdo.GetString(slotKey, "") == prefabName),
            () =>
            {
                // The removal is persisted and verified, so a rejected save rolls the station
                // back.
                if (!EligibleChest(chest, chestView) || !inv.RemoveItem(item, 1)) throw new InvalidOperationException("Source removal was rejected.");
                Persist(chest, chestView);
            },
            () => Owned(station) && Owned(chestView) && inv.CountItems(sharedName) == beforeCount - 1,
            () =>
            {
                // Ore rollback writes the slot, queue count and cheated flag straight to the ZDO
                // rather than calling a smelter method.
                if (!Owned(station)) throw new InvalidOperationException("Cannot restore a processor owned by another peer.");
                if (fuel) SetFuel!.Invoke(smelter, new object[] { beforeFuel });
                else
                {
                    zdo.Set(slotKey, oldSlot); zdo.Set(ZDOVars.s_queued, beforeQueue);
                    zdo.Set(ZDOVars.s_cheatedQueued, oldCheated);
                }
            },
            () => Restore(chest, chestView, chestBefore));
    }

    /// <summary>
    /// For each listed chest that is loaded, eligible, in range and accessible, refreshes it from
    /// its ZDO, optionally checks it against the saved blob, then feeds fuel and then each
    /// conversion's input. The fed and loaded counters span all chests, so maxFuel and maxOre cap
    /// the whole job.
    /// </summary>
    private static void Process(ZDOID stationId, List<ZDOID> chests, float range, int maxFuel, int maxOre, int reserveFuel, int reserveOre, Action<string> log, bool verifySavedChests)
    {
        var stationObj = Instance(stationId); var stationView = View(stationObj); var smelter = stationObj == null ? null : stationObj.GetComponent<Smelter>();
        if (!Owned(stationView) || smelter == null) return;
        var fed = 0; var loaded = 0;
        for (var n = 0; n < chests.Count; n++)
        {
            var chestObj = Instance(chests[n]); var chest = chestObj == null ? null : chestObj.GetComponent<Container>();
            var chestView = View(chestObj);
            // Compares squared distances: a range of 8 tests sqrMagnitude against 64.
            if (!EligibleChest(chest, chestView) || (chestObj.transform.position - stationObj.transform.position).sqrMagnitude > range * range) continue;
            var player = Player.m_localPlayer;
            // With no local player the id is 0, which blocks private and warded chests.
            var block = ProcessChestHandoff.AccessBlock(chest, player == null ? 0L : player.GetPlayerID());
            if (block != null) { log("PROCESS WAIT station=" + stationId + " chest=" + chests[n] + " reason=" + block); continue; }
            // This throw reaches Handle's catch, which pauses automation.
            if (LoadContainer == null) throw new InvalidOperationException("Container refresh API unavailable.");
            // Refreshes from the ZDO first so the counts match the saved state, then re-checks
            // eligibility.
            LoadContainer.Invoke(chest, null);
            if (!EligibleChest(chest, chestView)) continue;
            if (verifySavedChests && !MatchesSavedChest(chest, chestView))
            {
                log("PROCESS WAIT chest=" + chests[n] + " reason=unverified_saved_inventory");
                continue;
            }
            while (fed < maxFuel && smelter.m_fuelItem != null && Feed(smelter, stationView, chest, chestView, smelter.m_fuelItem.m_itemData.m_shared.m_name, null!, reserveFuel, true)) fed++;
            // Conversions are tried in order, so earlier inputs use up the ore cap first.
            if (smelter.m_conversion != null)
                for (var i = 0; i < smelter.m_conversion.Count && loaded < maxOre; i++)
                {
                    var c = smelter.m_conversion[i]; if (c == null || c.m_from == null) continue;
                    while (loaded < maxOre && Feed(smelter, stationView, chest, chestView, c.m_from.m_itemData.m_shared.m_name, c.m_from.gameObject.name, reserveOre, false)) loaded++;
                }
        }
        if (fed + loaded > 0) log("FED owner-verified station=" + stationId + " fuel+=" + fed + " input+=" + loaded);
    }

    /// <summary>
    /// Variant without a rejection callback; RejectStore accepts null.
    /// </summary>
    internal static bool Store(ZDOID dropId, ZDOID targetId, float range, Action<string> log) => Store(dropId, targetId, range, log, null!);

    /// <summary>
    /// Reports the stage through the callback, if any, and always returns false.
    /// </summary>
    private static bool RejectStore(Action<string> rejected, string stage)
    {
        if (rejected != null) rejected("transfer_rejected:" + stage);
        return false;
    }

    /// <summary>
    /// Loads the saved item data into a clone whose stack is preset to -1, so a load that never
    /// sets the stack cannot match the 0 or positive counts callers expect. A blob of two bytes or
    /// fewer counts as no saved data.
    /// </summary>
    private static bool SavedDropStack(ZNetView view, ItemDrop.ItemData data, int expected)
    {
        if (!Owned(view)) return false;
        var zdo = view.GetZDO(); var saved = zdo.GetByteArray(ZDOVars.s_itemData, null);
        if (saved == null || saved.Length <= 2) return false;
        var loaded = data.Clone(); loaded.m_stack = -1; ItemDrop.LoadFromZDO(loaded, zdo, -1);
        return loaded.m_stack == expected;
    }

    /// <summary>
    /// Moves a whole ground stack into a chest already holding at least one item of the same name.
    /// The chest is written first; then the drop is zeroed and saved; then it is destroyed. The
    /// rejected callback receives the last stage reached.
    /// </summary>
    internal static bool Store(ZDOID dropId, ZDOID targetId, float range, Action<string> log, Action<string> rejected)
    {
        var dropObj = Instance(dropId); var targetObj = Instance(targetId);
        var drop = dropObj == null ? null : dropObj.GetComponent<ItemDrop>();
        var chest = targetObj == null ? null : targetObj.GetComponent<Container>();
        var dropView = View(dropObj); var chestView = View(targetObj);
        if (!Owned(dropView)) return RejectStore(rejected, "drop_not_owned");
        if (!EligibleChest(chest, chestView)) return RejectStore(rejected, "chest_unavailable");
        if (drop == null || SaveDrop == null) return RejectStore(rejected, "drop_save_unavailable");
        var data = drop.m_itemData;
        if (data == null || data.m_shared == null) return RejectStore(rejected, "drop_data_unavailable");
        var stackSize = data.m_stack;
        // An empty drop is destroyed and returns false without reporting a rejection.
        if (stackSize <= 0) { dropView.Destroy(); return false; }
        if (!GroundStoreRules.IsEligible(dropView.GetZDO().GetBool(ZDOVars.s_piece), data.m_shared.m_maxStackSize, data.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable))
            return RejectStore(rejected, "drop_excluded");
        if ((dropObj.transform.position - targetObj.transform.position).sqrMagnitude > range * range) return RejectStore(rejected, "outside_range");
        var inv = chest.GetInventory(); var name = data.m_shared.m_name; var beforeCount = inv.CountItems(name);
        // Only merges into chests that already hold the item and can take the full stack.
        if (beforeCount <= 0 || !inv.CanAddItem(data, stackSize)) return RejectStore(rejected, "chest_match_or_capacity_changed");
        var before = Bytes(inv)!;
        // Each callback updates stage, so a false Commit reports the last step reached, e.g.
        // "destination_add" when AddItem fails. Rollback failures throw instead.
        var stage = "destination_ownership";
        if (!TransferSafety.Commit(
            () =>
            {
                if (!Owned(dropView) || !EligibleChest(chest, chestView)) throw new InvalidOperationException("Ownership changed.");
                var addition = data.Clone(); addition.m_stack = stackSize;
                stage = "destination_add";
                if (!inv.AddItem(addition)) throw new InvalidOperationException("Target chest rejected the stack.");
                stage = "destination_save";
                Persist(chest, chestView);
            },
            () =>
            {
                stage = "destination_verify";
                // The count must rise by exactly the stack, e.g. 10 + 25 = 35.
                return Owned(chestView) && inv.CountItems(name) == beforeCount + stackSize;
            },
            () =>
            {
                stage = "source_ownership_or_count";
                if (!Owned(dropView) || data.m_stack != stackSize) throw new InvalidOperationException("Ground stack changed.");
                stage = "source_save";
                // Zeroing before the save makes the saved drop empty even while the object still
                // exists.
                data.m_stack = 0; SaveDrop.Invoke(drop, null);
            },
            () =>
            {
                stage = "source_verify";
                // Checks both the in-memory stack and the reloaded saved stack.
                return Owned(dropView) && data.m_stack == 0 && SavedDropStack(dropView, data, 0);
            },
            () => Restore(chest, chestView, before),
            () =>
            {
                // Rolls back the stack and verifies the save; a failure makes Commit throw.
                if (!Owned(dropView)) throw new InvalidOperationException("Cannot restore another peer's ground item.");
                data.m_stack = stackSize; SaveDrop.Invoke(drop, null);
                if (!SavedDropStack(dropView, data, stackSize)) throw new InvalidOperationException("Ground item rollback save was not verified.");
            }))
            return RejectStore(rejected, stage);
        // The transfer is already committed, so a failed destroy is queued for Tick instead of
        // being undone.
        try { dropView.Destroy(); }
        catch { EmptyDrops.Add(dropId); }
        log("STORED owner-verified item=" + name + " count=" + stackSize + " drop=" + dropId + " chest=" + targetId); return true;
    }
}

/// <summary>
/// Decides whether ownership of a chest may pass to the peer that owns a nearby smelter, so that
/// peer can feed from it locally. Handle validates the request, refreshes and saves the chest,
/// verifies the saved bytes, calls replicate, and sets the new owner only if every check still
/// holds before and after that call.
/// </summary>
internal static class ProcessChestHandoff
{
    internal const string ReadyRpc = "RHSQOL_ProcessChestReady_v1";
    internal const string JobRpc = "RHSQOL_ProcessChestHandoff_v1";
    internal const string ResultRpc = "RHSQOL_ProcessChestResult_v1";
    /// <summary>
    /// Highest token seen per chest. Equal or lower tokens are replays. Clearing past 4096 entries
    /// forgets them.
    /// </summary>
    private static readonly Dictionary<ZDOID, int> Seen = new();
    private static readonly MethodInfo LoadChest = AccessTools.Method(typeof(Container), "CheckForChanges", Type.EmptyTypes);
    private static readonly MethodInfo SaveChest = AccessTools.Method(typeof(Container), "Save", Type.EmptyTypes);
    private static readonly MethodInfo CheckAccess = AccessTools.Method(typeof(Container), "CheckAccess", new[] { typeof(long) });
    private static readonly FieldInfo WardAreas = AccessTools.Field(typeof(PrivateArea), "m_allAreas");
    private static readonly MethodInfo WardEnabled = AccessTools.Method(typeof(PrivateArea), "IsEnabled", Type.EmptyTypes);
    private static readonly MethodInfo WardInside = AccessTools.Method(typeof(PrivateArea), "IsInside", new[] { typeof(Vector3), typeof(float) });
    private static readonly MethodInfo WardPermitted = AccessTools.Method(typeof(PrivateArea), "IsPermitted", new[] { typeof(long) });

    internal static void Clear() => Seen.Clear();

    /// <summary>
    /// Returns null when access is allowed, otherwise a reason. Private chests need CheckAccess to
    /// pass; group and public chests pass; any other setting is refused. Ward checks then apply
    /// only if m_checkGuardStone is set. Any enabled ward covering the chest whose creator is the
    /// player, or that permits the player, allows access at once. Otherwise the scan continues, so
    /// one allowing ward overrides other denying ones.
    /// </summary>
    internal static string AccessBlock(Container chest, long playerId)
    {
        if (chest == null) return "container_missing";
        if (chest.m_privacy == Container.PrivacySetting.Private)
        {
            if (playerId == 0 || CheckAccess == null) return "private_access_unavailable";
            if (!(bool)CheckAccess.Invoke(chest, new object[] { playerId })) return "private_access_denied";
        }
        else if (chest.m_privacy != Container.PrivacySetting.Group && chest.m_privacy != Container.PrivacySetting.Public)
            return "unknown_privacy";
        if (!chest.m_checkGuardStone) return null!;
        if (WardAreas == null || WardEnabled == null || WardInside == null || WardPermitted == null)
            return "ward_access_unavailable";
        // The static list of all ward areas, read through reflection.
        if (!(WardAreas.GetValue(null) is System.Collections.IEnumerable areas))
            return "ward_access_unavailable";
        var blocked = false;
        foreach (var area in areas)
        {
            var ward = area as PrivateArea;
            if (ward == null || !(bool)WardEnabled.Invoke(ward, null) ||
                !(bool)WardInside.Invoke(ward, new object[] { chest.transform.position, 0f })) continue;
            if (playerId == 0) return "ward_access_unavailable";
            var piece = ward.GetComponent<Piece>();
            if (piece == null) return "ward_access_unavailable";
            if (piece.GetCreator() == playerId || (bool)WardPermitted.Invoke(ward, new object[] { playerId }))
                return null!;
            blocked = true;
        }
        return blocked ? "ward_denied" : null!;
    }

    /// <summary>
    /// Mirrors Feed's caps: true if fuel is below the rounded-up maximum and the chest holds more
    /// than reserveFuel of it, or if the queue is not full and any conversion input exceeds
    /// reserveOre.
    /// </summary>
    internal static bool HasInputs(Smelter smelter, ZDO station, Inventory inv, int reserveFuel, int reserveOre)
    {
        if (smelter == null || station == null || inv == null) return false;
        if (smelter.m_fuelItem != null && smelter.m_fuelItem.m_itemData != null &&
            Math.Ceiling(station.GetFloat(ZDOVars.s_fuel)) < smelter.m_maxFuel &&
            inv.CountItems(smelter.m_fuelItem.m_itemData.m_shared.m_name) > reserveFuel) return true;
        if (station.GetInt(ZDOVars.s_queued) >= smelter.m_maxOre || smelter.m_conversion == null) return false;
        foreach (var conversion in smelter.m_conversion)
            if (conversion != null && conversion.m_from != null && conversion.m_from.m_itemData != null &&
                inv.CountItems(conversion.m_from.m_itemData.m_shared.m_name) > reserveOre) return true;
        return false;
    }

    /// <summary>
    /// Re-runs every grant condition. Handle calls it before and after replicate because state can
    /// change in between.
    /// </summary>
    private static bool ReadyToGrant(Container chest, ZNetView chestView, ZNetView stationView,
        long recipient, long playerId, float range, long deadline)
    {
        return StoreLease.IsLive(ZNet.instance.GetTime().Ticks, deadline) && OwnerAutomation.EligibleChest(chest, chestView) &&
               stationView.IsValid() && stationView.GetZDO().GetOwner() == recipient &&
               (stationView.transform.position - chestView.transform.position).sqrMagnitude <= range * range &&
               AccessBlock(chest, playerId) == null!;
    }

    /// <summary>
    /// Package layout: station, chest, token, deadline, recipient, player id, range, minFuel,
    /// minInput. The out values are set as soon as they are read, so the caller can report even
    /// rejected requests. It returns "granted" or a reason string.
    /// </summary>
    internal static string Handle(ZPackage pkg, Action<long, ZDOID> replicate, out ZDOID chestId, out int token)
    {
        chestId = ZDOID.None; token = 0;
        try
        {
            if (pkg == null || ZNet.instance == null || ZNetScene.instance == null) return "not_loaded";
            pkg.SetPos(0);
            var station = pkg.ReadZDOID(); chestId = pkg.ReadZDOID(); token = pkg.ReadInt();
            var deadline = pkg.ReadLong();
            var recipient = pkg.ReadLong(); var playerId = pkg.ReadLong(); var range = pkg.ReadSingle();
            var minFuel = pkg.ReadInt(); var minInput = pkg.ReadInt();
            var now = ZNet.instance.GetTime().Ticks;
            // The deadline must be live and no more than DurationTicks ahead of now.
            if (station.IsNone() || chestId.IsNone() || station == chestId || token <= 0 || recipient == 0 || float.IsNaN(range) || float.IsInfinity(range) ||
                range <= 0f || range > 64f || minFuel < 0 || minFuel > 999 || minInput < 0 ||
                minInput > 999 || !StoreLease.IsLive(now, deadline) || deadline - now > StoreLease.DurationTicks)
                return "invalid_or_expired";
            // The token is recorded before the later checks, so a request that fails afterwards
            // still uses up its token.
            if (Seen.TryGetValue(chestId, out var last) && last >= token) return "replayed";
            if (Seen.Count > 4096) Seen.Clear();
            Seen[chestId] = token;
            var stationObj = ZNetScene.instance.FindInstance(station); var chestObj = ZNetScene.instance.FindInstance(chestId);
            var stationView = stationObj == null ? null : stationObj.GetComponent<ZNetView>();
            var chestView = chestObj == null ? null : chestObj.GetComponent<ZNetView>();
            var smelter = stationObj == null ? null : stationObj.GetComponent<Smelter>();
            var chest = chestObj == null ? null : chestObj.GetComponent<Container>();
            if (stationView == null || !stationView.IsValid() || smelter == null) return "station_not_loaded";
            if (stationView.GetZDO().GetOwner() != recipient) return "station_owner_changed";
            if (!OwnerAutomation.EligibleChest(chest, chestView)) return "chest_unavailable";
            // Tombstones and objects whose name contains "private" (any case) are never handed
            // off.
            if (chest.GetComponent<TombStone>() != null || chestObj.name.IndexOf("private", StringComparison.OrdinalIgnoreCase) >= 0)
                return "chest_excluded";
            if (chestView.GetZDO().GetOwner() == recipient)
                return "already_owned";
            if ((stationObj.transform.position - chestObj.transform.position).sqrMagnitude > range * range) return "outside_range";
            var block = AccessBlock(chest, playerId);
            if (block != null) return block;
            if (LoadChest == null || SaveChest == null || replicate == null) return "handoff_api_unavailable";
            LoadChest.Invoke(chest, null);
            if (!OwnerAutomation.EligibleChest(chest, chestView)) return "chest_changed";
            var inv = chest.GetInventory();
            if (!HasInputs(smelter, stationView.GetZDO(), inv, minFuel, minInput)) return "no_needed_inputs";
            // Saves, then compares the serialised live inventory with the ZDO blob byte by byte,
            // so only state that is already persisted changes hands.
            SaveChest.Invoke(chest, null);
            var check = new ZPackage(); inv.Save(check); var bytes = check.GetArray();
            var saved = chestView.GetZDO().GetByteArray(ZDOVars.s_items, null);
            if (saved == null || bytes.Length != saved.Length) return "save_not_verified";
            for (var i = 0; i < saved.Length; i++) if (saved[i] != bytes[i]) return "save_not_verified";
            if (!ReadyToGrant(chest, chestView, stationView, recipient, playerId, range, deadline)) return "state_changed";
            replicate(recipient, chestId);
            if (!ReadyToGrant(chest, chestView, stationView, recipient, playerId, range, deadline)) return "state_changed";
            // Ownership is read back to confirm the change took.
            chestView.GetZDO().SetOwner(recipient);
            return chestView.GetZDO().GetOwner() == recipient ? "granted" : "grant_not_verified";
        }
        catch (Exception e) { return "handoff_error:" + e.GetType().Name; }
    }
}

/// <summary>
/// Tick arithmetic for ownership leases, in the same units as the Ticks of the network time.
/// </summary>
internal static class StoreLease
{
    /// <summary>
    /// Longest allowed lease; Handle refuses deadlines further ahead than this.
    /// </summary>
    internal const long DurationTicks = 100000000;
    /// <summary>
    /// Gap after a previous deadline before another lease may be dispatched.
    /// </summary>
    internal const long QuietTicks = 30000000;

    /// <summary>
    /// A deadline of zero or below means no lease. Example: now 50 with deadline 100 is live; now
    /// 100 is not.
    /// </summary>
    internal static bool IsLive(long now, long deadline) => deadline > 0 && now < deadline;

    /// <summary>
    /// Example: with a previous deadline of 1000, dispatch is allowed once now reaches 30001000.
    /// </summary>
    internal static bool CanDispatch(long now, long previousDeadline) =>
        previousDeadline <= 0 || now >= previousDeadline + QuietTicks;

    /// <summary>
    /// A report matches only a positive token from the same sender that holds the lease.
    /// </summary>
    internal static bool Matches(int token, long owner, int reportedToken, long sender) =>
        token > 0 && token == reportedToken && owner == sender;
}

/// <summary>
/// Two-phase transfer with compensating rollback, shared by ground stores and smelter feeding.
/// </summary>
internal static class TransferSafety
{
    /// <summary>
    /// Runs destination then source, checking each step's verifier. On any failure it restores the
    /// source first, then the destination, and returns false. If a restore throws, the other
    /// restore is still tried, and one exception combining the original error and the first restore
    /// error is thrown.
    /// </summary>
    internal static bool Commit(
        Action destination, Func<bool> destinationAccepted,
        Action source, Func<bool> sourceCommitted,
        Action restoreDestination, Action restoreSource)
    {
        var destinationChanged = false;
        var sourceChanged = false;
        try
        {
            // The flag is set before the call, so a step that throws partway through is still
            // rolled back.
            destinationChanged = true;
            destination();
            if (!destinationAccepted()) throw new InvalidOperationException("Destination did not accept the transfer.");
            sourceChanged = true;
            source();
            if (!sourceCommitted()) throw new InvalidOperationException("Source did not commit the transfer.");
            return true;
        }
        catch (Exception first)
        {
            Exception second = null!;
            if (sourceChanged) try { restoreSource(); } catch (Exception restoreFailure) { second = restoreFailure; }
            // ??= keeps the source-restore failure if both restores fail.
            if (destinationChanged) try { restoreDestination(); } catch (Exception restoreFailure) { second ??= restoreFailure; }
            if (second != null) throw new InvalidOperationException("Transfer rollback failed; automation is paused for these objects.", new AggregateException(first, second));
            return false;
        }
    }
}
