/*
 * Manages a weightless per-player backpack container and the grave it leaves on death, through
 * Harmony patches on the game's inventory GUI, tombstones, containers and player death. When a
 * container is shown, it is registered: marked backpacks and graves get weightless inventories, a
 * marked backpack takes its height from its ZDO, and an oversized backpack is shrunk back to 8 by
 * 4 once no item sits outside that grid. On the local player's death, a snapshot of the backpack's
 * serialized items is taken before OnDeath. It is linked to any nearby inventory grave whose Setup
 * runs while the snapshot is active, then handed to Plugin.SendToServer afterwards. Take All on a
 * backpack grave is replaced by Recover, and BackpackGraveAnchor pins the grave beside its death
 * anchor. The static state in Hosts, Weightless, Recovery, Notified, AssignedId and the active
 * snapshot is reset together by BackpackClient.Clear.
 */
namespace SolvaVik.QoL;

using HarmonyLib;
using SolvaVik.Backpacks;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Recover returns true whenever it handled a backpack grave, including when it only asked the
/// player to open the backpack first. The prefix then returns false, so the game's own Take All is
/// skipped; for every other container it returns true and the normal Take All runs.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), "OnTakeAll")]
internal static class BackpackGraveTakeAllPatch
{
    private static bool Prefix(Container ___m_currentContainer) =>
        !BackpackClient.Recover(___m_currentContainer);
}
[HarmonyPatch(typeof(TombStone), "EasyFitInInventory")]
internal static class BackpackGraveAutoLootPatch
{
    /// <summary>
    /// For backpack graves this sets __result to false and returns false, so the game's method is
    /// skipped and callers see false; other tombstones run the original unchanged.
    /// </summary>
    private static bool Prefix(TombStone __instance, ref bool __result)
    {
        if (!BackpackClient.IsGrave(__instance.GetComponent<Container>())) return true;
        __result = false;
        return false;
    }
}
[HarmonyPatch(typeof(TombStone), "Awake")]
internal static class BackpackGraveAnchorAwakePatch
{
    /// <summary>
    /// Adds a BackpackGraveAnchor only when the tombstone's ZDO has both the grave flag and a
    /// non-empty death-anchor id. The null check means a tombstone never carries two anchors.
    /// </summary>
    private static void Postfix(TombStone __instance)
    {
        var view = __instance.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() ||
            !view.GetZDO().GetBool("RHSQOL_RustyBackpack_Grave", false)) return;
        if (!view.GetZDO().GetZDOID(
                BackpackDeathPlacement.AnchorKey).IsNone() &&
            __instance.GetComponent<BackpackGraveAnchor>() == null)
            __instance.gameObject.AddComponent<BackpackGraveAnchor>();
    }
}
[HarmonyPatch(typeof(TombStone), "Setup")]
internal static class BackpackDeathAnchorSetupPatch
{
    /// <summary>
    /// Runs after each tombstone Setup. RecordGrave ignores the call unless a death snapshot is
    /// active and ownerUID matches that snapshot's player id.
    /// </summary>
    private static void Postfix(TombStone __instance, long ownerUID)
    {
        BackpackDeathCapture.RecordGrave(__instance, ownerUID);
    }
}
[HarmonyPatch(typeof(InventoryGui), "Show")]
internal static class BackpackCapacityShowPatch
{
    /// <summary>
    /// __0 is the container being shown. A backpack that fails TryLoad cancels the GUI opening by
    /// returning false. Every other container is passed to Register, which itself ignores
    /// containers that are neither marked backpacks nor graves.
    /// </summary>
    private static bool Prefix(Container __0)
    {
        if (BackpackOpenSafety.IsBackpack(__0) &&
            !BackpackOpenSafety.TryLoad(__0)) return false;
        BackpackClient.Register(__0);
        return true;
    }
}
[HarmonyPatch(typeof(Container), "SetInUse")]
internal static class BackpackHideBeforeUsePatch
{
    /// <summary>
    /// In a prefix IsInUse still reports the old state, so hiding runs only on a real transition,
    /// open to closed or closed to open, and not on repeated calls with the same value.
    /// </summary>
    private static void Prefix(Container __instance, bool __0, ZNetView ___m_nview)
    {
        if (__instance.IsInUse() != __0)
            BackpackHostVisibility.HideIfRustyBackpack(___m_nview);
    }
}
[HarmonyPatch(typeof(Player), "OnDeath")]
internal static class BackpackDeathFlushPatch
{
    /// <summary>
    /// Runs before OnDeath so the backpack is serialized before the game handles the death. If
    /// Begin throws, the warning is logged and __state stays null, which makes Finish send nothing.
    /// </summary>
    private static void Prefix(Player __instance, ref BackpackDeathCapture.Snapshot __state)
    {
        try { __state = BackpackDeathCapture.Begin(__instance); }
        catch (System.Exception e)
        { if (Plugin.Instance != null) Plugin.Instance.LogWarning("[RHQOL Backpack] Death snapshot: " + e.Message); }
    }
    private static void Postfix(BackpackDeathCapture.Snapshot __state)
    {
        try { BackpackDeathCapture.Finish(__state); }
        catch (System.Exception e)
        { if (Plugin.Instance != null) Plugin.Instance.LogWarning("[RHQOL Backpack] Death report: " + e.Message); }
    }
    /// <summary>
    /// Runs after OnDeath and its postfix even when either throws, so the static active snapshot
    /// never outlives this death. A later tombstone Setup therefore cannot attach to it.
    /// </summary>
    private static void Finalizer() => BackpackDeathCapture.Clear();
}
/// <summary>
/// Runs Follow every physics step to hold a backpack grave beside its death anchor. Each failed
/// check ends in ReleaseBody, so the rigidbody is only kept kinematic while all conditions hold.
/// </summary>
internal sealed class BackpackGraveAnchor : MonoBehaviour
{
    private ZNetView view;
    private Rigidbody body;
    /// <summary>
    /// True only while this component has forced isKinematic on; wasKinematic holds the value to
    /// put back.
    /// </summary>
    private bool pinned;
    private bool wasKinematic;
    private void Awake()
    {
        view = GetComponent<ZNetView>();
        body = GetComponent<Rigidbody>();
    }
    private void ReleaseBody()
    {
        // The value is restored only if this component pinned the body, so a body it never touched
        // keeps whatever state other code set.
        if (pinned && body != null) body.isKinematic = wasKinematic;
        pinned = false;
    }
    /// <summary>
    /// Releasing on disable keeps the body from being left kinematic when the component or grave is
    /// switched off.
    /// </summary>
    private void OnDisable() => ReleaseBody();
    internal void Follow()
    {
        // Only the ZDO owner moves the grave; other clients leave its position to whatever the ZDO
        // carries.
        if (view == null || !view.IsValid() || !view.IsOwner() ||
            ZDOMan.instance == null || ZNetScene.instance == null)
        {
            ReleaseBody();
            return;
        }
        var zdo = view.GetZDO();
        if (!zdo.GetBool("RHSQOL_RustyBackpack_Grave", false))
        {
            ReleaseBody();
            return;
        }
        var id = zdo.GetZDOID(BackpackDeathPlacement.AnchorKey);
        var anchorZdo = id.IsNone() ? null : ZDOMan.instance.GetZDO(id);
        // The anchor's ZDO must pass IsInventoryGrave for the grave's stored owner, otherwise the
        // grave is released and not moved.
        if (!BackpackDeathPlacement.IsInventoryGrave(anchorZdo,
                zdo.GetLong(ZDOVars.s_owner, 0L)))
        {
            ReleaseBody();
            return;
        }
        var anchor = ZNetScene.instance.FindInstance(id);
        // The live anchor's transform is used when its instance is loaded; otherwise its last
        // stored ZDO position is used.
        var reference = anchor == null ? anchorZdo.GetPosition() :
            anchor.transform.position;
        if (!BackpackDeathPlacement.Finite(reference))
        {
            ReleaseBody();
            return;
        }
        // The grave's height is then raised to at least 0.5 above the ground at that spot. For
        // example, if Beside gives y 10 and the ground is at 12, the grave ends up at y 12.5.
        var target = BackpackDeathPlacement.Beside(reference);
        if (ZoneSystem.instance != null)
            target.y = Mathf.Max(target.y,
                ZoneSystem.instance.GetGroundHeight(target) + 0.5f);
        if (!BackpackDeathPlacement.Finite(target))
        {
            ReleaseBody();
            return;
        }
        if (body != null)
        {
            if (!pinned)
            {
                // The original kinematic flag is captured only on the first pin, so later steps
                // cannot overwrite it with the forced true. Velocities are zeroed while the body
                // is still non-kinematic, before the switch.
                wasKinematic = body.isKinematic;
                if (!wasKinematic)
                {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
                body.isKinematic = true;
                pinned = true;
            }
            // A squared distance of 0.0001 is 0.01 units, so drift smaller than that causes no
            // write.
            if ((body.position - target).sqrMagnitude > 0.0001f)
                body.position = target;
        }
        if ((transform.position - target).sqrMagnitude > 0.0001f)
            transform.position = target;
        // Both the ZDO position and the spawn point are written when either one drifts. The spawn
        // point read defaults to one unit above target, so a grave with no stored spawn point
        // always gets one on the first owned step.
        if ((zdo.GetPosition() - target).sqrMagnitude > 0.0001f ||
            (zdo.GetVec3(ZDOVars.s_spawnPoint, target + Vector3.up) - target)
                .sqrMagnitude > 0.0001f)
        {
            zdo.SetPosition(target);
            zdo.Set(ZDOVars.s_spawnPoint, target);
        }
    }
    private void FixedUpdate() => Follow();
}
/// <summary>
/// Holds a single active snapshot from OnDeath's prefix, through any matching tombstone Setup,
/// until its postfix or finalizer clears it.
/// </summary>
internal static class BackpackDeathCapture
{
    internal static void Clear() => active = null;
    internal static Snapshot Begin(Player player)
    {
        // Clearing first means any early return leaves no snapshot from an earlier death.
        active = null;
        // Only the local player's death is captured, and only when OwnedBackpack returns the
        // backpack, which requires ownership and a successful TryLoad.
        if (player == null || player != Player.m_localPlayer ||
            Plugin.Instance == null) return null;
        var view = player.GetComponent<ZNetView>();
        var container = BackpackClient.OwnedBackpack();
        if (view == null || !view.IsValid() || !view.IsOwner() ||
            container == null) return null;
        var pkg = new ZPackage();
        container.GetInventory().Save(pkg);
        var p = player.GetCenterPoint();
        // DeathPoint and GravePoint both start at the player's center point. GravePoint and
        // GraveId change only if RecordGrave accepts a grave; otherwise GraveId keeps its default
        // value.
        active = new Snapshot
        {
            Backpack = BackpackClient.AssignedId,
            Character = view.GetZDO().m_uid,
            PlayerId = player.GetPlayerID(),
            Items = pkg.GetArray(),
            Location = new BackpackDeathLocation { DeathPoint = p, GravePoint = p }
        };
        return active;
    }
    internal sealed class Snapshot
    {
        internal ZDOID Backpack;
        internal ZDOID Character;
        internal long PlayerId;
        internal byte[] Items;
        internal BackpackDeathLocation Location;
    }
    private static Snapshot active;
    internal static void RecordGrave(TombStone grave, long owner)
    {
        if (active == null || grave == null || owner != active.PlayerId) return;
        var view = grave.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() ||
            !BackpackDeathPlacement.IsInventoryGrave(view.GetZDO(), owner)) return;
        var p = grave.transform.position;
        // 16 is a squared distance, so the grave must lie within 4 units of the death point. A
        // grave 3 units east and 3 north gives 9 + 9 = 18 and is rejected.
        if (!BackpackDeathPlacement.Finite(p) ||
            (p - active.Location.DeathPoint).sqrMagnitude > 16f) return;
        active.Location.GraveId = view.GetZDO().m_uid;
        active.Location.GravePoint = p;
    }
    internal static void Finish(Snapshot snapshot)
    {
        // The static snapshot is cleared before sending, so a throw from the send cannot leave it
        // active.
        Clear();
        if (snapshot == null || Plugin.Instance == null) return;
        var pkg = new ZPackage();
        // The payload order is backpack id, serialized items, then the placement data from
        // BackpackDeathPlacement.Write; any reader of DeathRpc must consume it in that order.
        pkg.Write(snapshot.Backpack);
        pkg.Write(snapshot.Items);
        BackpackDeathPlacement.Write(pkg, snapshot.Character, snapshot.Location);
        Plugin.Instance.SendToServer(BackpackClient.DeathRpc, pkg);
    }
}
internal static class BackpackCapacity
{
    /// <summary>
    /// The limits are 8 columns by 4 rows, so a backpack holds at most 32 slots. While the
    /// per-thread Loading counter is nonzero, BlockDeposit never blocks.
    /// </summary>
    internal const int Width = 8, Rows = 4;
    [System.ThreadStatic] internal static int Loading;
    /// <summary>
    /// Recovery holds inventories still larger than 8 by 4. Notified makes the over-limit message
    /// appear once per inventory until Clear runs.
    /// </summary>
    private static readonly HashSet<Inventory> Recovery = new HashSet<Inventory>();
    private static readonly HashSet<Inventory> Notified = new HashSet<Inventory>();
    /// <summary>
    /// Reflection handles for Inventory.m_width and the parameterless Container.Save; if either is
    /// missing, TryGrow and Apply return without changing anything.
    /// </summary>
    private static readonly FieldInfo WidthField = typeof(Inventory).GetField(
        "m_width", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
    private static readonly MethodInfo SaveMethod = typeof(Container).GetMethod(
        "Save", BindingFlags.Instance | BindingFlags.NonPublic |
        BindingFlags.Public, null, System.Type.EmptyTypes, null);
    internal static void Clear()
    {
        Recovery.Clear();
        Notified.Clear();
        Loading = 0;
    }
    internal static bool BlockDeposit(Inventory inventory) =>
        Loading == 0 && inventory != null &&
        (Recovery.Contains(inventory) ||
         BackpackClient.BlockUnverifiedDeposit(inventory));
    /// <summary>
    /// Only grows a backpack, and only one that is exactly 8 wide, has fewer than 4 rows and passes
    /// TryLoad. On any failure, both the inventory height and the container height are restored.
    /// The ZDO stores the requested slot count as given, even when the rows hold more slots.
    /// </summary>
    internal static void TryGrow(Container container, ZNetView view, int desiredSlots)
    {
        var inventory = container.GetInventory();
        int width = inventory.GetWidth(), height = inventory.GetHeight();
        if (width != Width || height >= Rows || SaveMethod == null ||
            !BackpackOpenSafety.TryLoad(container)) return;
        // This rounds up to whole rows and is capped at 4. For example, 20 slots at width 8 gives
        // (20 + 7) / 8 = 3 rows, so a 2-row backpack grows to 3.
        int wanted = System.Math.Min(Rows, (desiredSlots + width - 1) / width);
        if (wanted <= height) return;
        int oldContainerHeight = container.m_height;
        try
        {
            StandaloneInventory.SetRawHeight(inventory, wanted);
            container.m_height = wanted;
            SaveMethod.Invoke(container, null);
            if (!view.IsOwner()) throw new System.InvalidOperationException(
                "Backpack ownership changed.");
            var zdo = view.GetZDO();
            zdo.Set("Container.m_width", width);
            zdo.Set("Container.m_height", wanted);
            zdo.Set("RHSQOL_RustyBackpack_Slots", desiredSlots);
        }
        catch (System.Exception exception)
        {
            StandaloneInventory.SetRawHeight(inventory, height);
            container.m_height = oldContainerHeight;
            Plugin.Instance?.LogWarning("[RHQOL Backpack] Capacity increase deferred: " +
                exception.Message);
        }
    }
    /// <summary>
    /// Shrinks a backpack larger than 8 by 4 back to the limit, but only when every item already
    /// sits inside the 8 by 4 grid. Until then the inventory stays in Recovery, so deposits are
    /// blocked. For example, an 8 by 5 backpack with items only in rows 0 to 3 becomes 8 by 4, with
    /// 32 slots written to the ZDO.
    /// </summary>
    internal static void Apply(Container container, ZNetView view)
    {
        var inventory = container.GetInventory();
        int width = inventory.GetWidth(), height = inventory.GetHeight();
        if (width <= Width && height <= Rows)
        {
            Recovery.Remove(inventory);
            return;
        }
        Recovery.Add(inventory);
        bool contained = true;
        var items = inventory.GetAllItems();
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            if (item != null && !BackpackCapacityRules.Fits(item.m_gridPos.x, item.m_gridPos.y))
            { contained = false; break; }
        }
        if (!contained)
        {
            // Only the owner sees the message, and Notified.Add returning false suppresses repeats
            // for the same inventory.
            if (Player.m_localPlayer != null && view.IsOwner() && Notified.Add(inventory))
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    "Backpack limit: 4 rows. Remove items from the extra rows, " +
                    "then reopen. Deposits are paused until recovery is complete.",
                    0, null);
            return;
        }
        if (!view.IsOwner() || WidthField == null || SaveMethod == null) return;
        int trueWidth = System.Math.Min(Width, width);
        int trueHeight = System.Math.Min(Rows, height);
        int rawWidth = container.m_width, rawHeight = container.m_height;
        try
        {
            WidthField.SetValue(inventory, trueWidth);
            StandaloneInventory.SetRawHeight(inventory, trueHeight);
            container.m_width = trueWidth;
            container.m_height = trueHeight;
            // The dimensions are read back after the reflective writes, so a change that did not
            // take effect throws before anything is saved.
            if (inventory.GetWidth() != trueWidth || inventory.GetHeight() != trueHeight)
                throw new System.InvalidOperationException(
                    "Inventory dimensions could not be changed.");
            SaveMethod.Invoke(container, null);
            if (!view.IsOwner()) throw new System.InvalidOperationException(
                "Backpack ownership changed.");
            var zdo = view.GetZDO();
            zdo.Set("Container.m_width", trueWidth);
            zdo.Set("Container.m_height", trueHeight);
            zdo.Set("RHSQOL_RustyBackpack_Slots", trueWidth * trueHeight);
            Recovery.Remove(inventory);
        }
        catch (System.Exception exception)
        {
            // The rollback restores the inventory's original dimensions and the container's raw
            // fields. The inventory stays in Recovery, so deposits remain blocked.
            WidthField.SetValue(inventory, width);
            StandaloneInventory.SetRawHeight(inventory, height);
            container.m_width = rawWidth;
            container.m_height = rawHeight;
            if (Plugin.Instance != null)
                Plugin.Instance.LogWarning(
                    "[RHQOL Backpack] Capacity recovery deferred; items retained: " +
                    exception.Message);
        }
    }
}
internal static class BackpackCapacityRules
{
    internal static bool Fits(int x, int y) =>
        x >= 0 && x < BackpackCapacity.Width && y >= 0 && y < BackpackCapacity.Rows;
    /// <summary>
    /// The initial count is at least 1, the additional count is at least 0, and the boss count is
    /// clamped to between 0 and 2; the total is capped at 32. For example, (8, 8, 3) gives 8 + 8 *
    /// 2 = 24, and (0, -5, 1) gives 1.
    /// </summary>
    internal static int CalculateBackpackSlots(int initial, int additional,
        int bosses)
    {
        long total = System.Math.Max(1, initial) +
            (long)System.Math.Max(0, additional) *
            System.Math.Min(2, System.Math.Max(0, bosses));
        return (int)System.Math.Min(32L, total);
    }
    /// <summary>
    /// Width is always 8, and the row count is the slot count clamped to between 1 and 32, divided
    /// by 8 and rounded up. For example, 20 slots gives 3 rows, and 0 slots gives 1 row.
    /// </summary>
    internal static void GetBackpackInventorySize(int slots, out int width,
        out int height)
    {
        width = BackpackCapacity.Width;
        height = (System.Math.Max(1, System.Math.Min(32, slots)) + width - 1) / width;
    }
}
internal static class BackpackClient
{
    internal static void Clear()
    {
        // Resets every static cache the backpack code shares, including the capacity sets, the
        // open-safety state, the assigned id and any pending death snapshot.
        Weightless.Clear();
        Hosts.Clear();
        BackpackOpenSafety.Clear();
        BackpackCapacity.Clear();
        AssignedId = ZDOID.None;
        BackpackDeathCapture.Clear();
    }
    internal static bool BlockUnverifiedDeposit(Inventory inventory)
    {
        // Only inventories registered as backpack hosts can be blocked here; any other inventory
        // returns false.
        if (inventory == null || !Hosts.TryGetValue(inventory, out var container))
            return false;
        return !BackpackOpenSafety.IsWritable(container);
    }
    internal const string RequestRpc = "RHSQOL_BackpackRequest_v2";
    internal const string AssignedRpc = "RHSQOL_BackpackAssigned_v2";
    internal const string DeathRpc = "RHSQOL_BackpackDeath_v2";
    /// <summary>
    /// This hashes the same marker string that BackpackHostVisibility reads, so both classes
    /// recognize the same ZDOs.
    /// </summary>
    private static readonly int Marker = "RHSQOL_RustyBackpack".GetStableHashCode();
    private static readonly int PlayerKey =
        "RHSQOL_RustyBackpack_Player".GetStableHashCode();
    /// <summary>
    /// Hosts maps marked backpack inventories to their containers, while Weightless also includes
    /// grave inventories.
    /// </summary>
    private static readonly Dictionary<Inventory, Container> Hosts =
        new Dictionary<Inventory, Container>();
    private static readonly HashSet<Inventory> Weightless = new HashSet<Inventory>();
    internal static ZDOID AssignedId = ZDOID.None;
    internal static bool IsWeightless(Inventory inv) =>
        inv != null && Weightless.Contains(inv);
    internal static bool IsGrave(Container container)
    {
        if (container == null) return false;
        var view = container.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return false;
        var zdo = view.GetZDO();
        // A container counts as a grave either through the ZDO flag or through an owner name
        // ending in " - Rusty Backpack", compared ordinally.
        return zdo.GetBool("RHSQOL_RustyBackpack_Grave", false) ||
            zdo.GetString(ZDOVars.s_ownerName, "").EndsWith(
                " - Rusty Backpack", System.StringComparison.Ordinal);
    }
    internal static void Register(Container container)
    {
        if (container == null || container.GetInventory() == null) return;
        var view = container.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return;
        var zdo = view.GetZDO();
        if (!zdo.GetBool(Marker, false) && !IsGrave(container)) return;
        Weightless.Add(container.GetInventory());
        if (zdo.GetBool(Marker, false))
        {
            // The larger of the live inventory height and the ZDO's stored height wins. A backpack
            // grown elsewhere therefore opens at the new size: a live height of 2 and a stored
            // height of 3 gives 3.
            int height = container.m_height = System.Math.Max(
                container.GetInventory().GetHeight(),
                zdo.GetInt("Container.m_height", container.m_height));
            StandaloneInventory.SetRawHeight(container.GetInventory(), height);
            Hosts[container.GetInventory()] = container;
            if (BackpackOpenSafety.IsWritable(container))
                BackpackCapacity.Apply(container, view);
            // The UI registration applies only to the backpack whose stored player key equals the
            // local player's id.
            if (Player.m_localPlayer != null &&
                zdo.GetLong(PlayerKey, 0L) == Player.m_localPlayer.GetPlayerID())
                StandaloneInventoryUI.RegisterRustyBackpack(
                    container.GetInventory());
        }
    }
    internal static Container OwnedBackpack()
    {
        // This returns the backpack only when the assigned instance is loaded, owned by this
        // client, marked, keyed to the local player and passes TryLoad.
        if (AssignedId.IsNone() || ZNetScene.instance == null ||
            Player.m_localPlayer == null) return null;
        var go = ZNetScene.instance.FindInstance(AssignedId);
        if (go == null) return null;
        var view = go.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !view.IsOwner()) return null;
        var zdo = view.GetZDO();
        if (!zdo.GetBool(Marker, false) ||
            zdo.GetLong(PlayerKey, 0L) != Player.m_localPlayer.GetPlayerID())
            return null;
        var container = go.GetComponent<Container>();
        Register(container);
        return BackpackOpenSafety.TryLoad(container) ? container : null;
    }
    private static byte[] Save(Inventory inv)
    {
        var pkg = new ZPackage();
        inv.Save(pkg);
        return pkg.GetArray();
    }
    /// <summary>
    /// A rollback image is also persisted and verified, so a failed restore throws instead of
    /// passing silently.
    /// </summary>
    private static void Restore(Container container, byte[] bytes)
    {
        var pkg = new ZPackage(); pkg.Load(bytes);
        container.GetInventory().Load(pkg);
        Persist(container);
    }
    /// <summary>
    /// Requires ownership, calls the container's Save, then compares the ZDO's items byte array
    /// with a fresh serialization of the inventory. Any length or byte difference throws.
    /// </summary>
    private static void Persist(Container container)
    {
        var view = container.GetComponent<ZNetView>();
        if (view == null || !view.IsOwner())
            throw new System.InvalidOperationException("Backpack/grave ownership changed.");
        AccessTools.Method(typeof(Container), "Save",
            System.Type.EmptyTypes).Invoke(container, null);
        var saved = view.GetZDO().GetByteArray(ZDOVars.s_items, null);
        var expected = Save(container.GetInventory());
        if (saved == null || saved.Length != expected.Length)
            throw new System.InvalidOperationException("Recovery save failed.");
        for (int i = 0; i < expected.Length; i++)
            if (saved[i] != expected[i])
                throw new System.InvalidOperationException("Recovery save failed.");
    }
    /// <summary>
    /// Returns false only when the container is not the local player's backpack grave, letting the
    /// game handle it. Every other outcome returns true, so the game's Take All never also runs on
    /// the grave.
    /// </summary>
    internal static bool Recover(Container grave)
    {
        var player = Player.m_localPlayer;
        if (player == null || Plugin.Instance?.BackpackClientEnabled != true ||
            grave == null || !IsGrave(grave)) return false;
        var view = grave.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() ||
            view.GetZDO().GetLong(ZDOVars.s_owner, 0L) != player.GetPlayerID())
            return false;
        var target = OwnedBackpack();
        // The grave is left untouched; the backpack is requested and the player is told to retry.
        if (target == null || !view.IsOwner())
        {
            if (Plugin.Instance != null) Plugin.Instance.RequestBackpack(false, "wave");
            player.Message(MessageHud.MessageType.Center,
                "Open your Rusty Backpack with Wave, then use Take All on " +
                "the backpack grave.", 0, null);
            return true;
        }
        var src = grave.GetInventory(); var dst = target.GetInventory();
        // The items are copied into a new list so that RemoveItem can change the grave's item list
        // during the loop.
        var stacks = new List<ItemDrop.ItemData>(src.GetAllItems());
        int moved = 0;
        try
        {
            foreach (var item in stacks)
            {
                // Stacks that do not fit in the backpack are skipped and remain in the grave.
                if (item == null || !dst.CanAddItem(item, item.m_stack)) continue;
                // Before-images are taken per stack, so a rollback affects only the current stack;
                // stacks already moved stay in the backpack.
                var beforeSrc = Save(src); var beforeDst = Save(dst);
                int amount = item.m_stack;
                string name = item.m_shared.m_name;
                // The name counts give the checks their targets. Moving a 50-stack of an item the
                // backpack already holds 20 of expects 70 in the backpack afterwards and 50 fewer
                // in the grave.
                int sourceCount = src.CountItems(name), destCount = dst.CountItems(name);
                // Commit receives, in order: the backpack add step and its count check, the grave
                // removal step and its count check, then a restore for the backpack and one for
                // the grave. A true result counts the stack as moved.
                if (SolvaVik.Automation.TransferSafety.Commit(() =>
                {
                    // A clone goes into the backpack, and the original stays in the grave until
                    // the removal step runs.
                    if (!dst.AddItem(item.Clone()))
                        throw new System.InvalidOperationException("Backpack is full.");
                    Persist(target);
                }, () => dst.CountItems(name) == destCount + amount, () =>
                {
                    if (!src.RemoveItem(item)) throw new System.InvalidOperationException(
                        "Grave changed.");
                    Persist(grave);
                }, () => src.CountItems(name) == sourceCount - amount, () =>
                    Restore(target, beforeDst), () => Restore(grave, beforeSrc)))
                    moved++;
            }
        }
        catch (System.Exception exception)
        {
            // Any exception that escapes stops the whole loop; stacks moved earlier are kept, and
            // true is still returned.
            if (Plugin.Instance != null)
                Plugin.Instance.LogWarning("[RHQOL Backpack] Recovery stopped: " + exception);
            player.Message(MessageHud.MessageType.Center,
                "Backpack recovery stopped. Check the log before retrying.");
            return true;
        }
        player.Message(MessageHud.MessageType.Center, moved + " stack(s) returned to Rusty Backpack." +
            (src.NrOfItems() > 0 ? " Remaining items stay in the grave until there is space." : ""));
        // A completed merge must finish the normal grave lifecycle.
        if (src.NrOfItems() == 0)
        {
            // This is reached only when every stack has left the grave; a partial move keeps the
            // grave and its remaining items.
            var tombstone = grave.GetComponent<TombStone>();
            if (tombstone != null)
            {
                try
                {
                    AccessTools.Method(typeof(TombStone), "OnTakeAllSuccess")
                        .Invoke(tombstone, null);
                }
                catch { }
            }
        }
        return true;
    }
}
/// <summary>
/// Hides a marked backpack host. It disables renderers, LOD groups, colliders and lights, including
/// inactive children, along with WearNTear, and clears the container's open and closed objects, its
/// guard-stone check and auto-destroy-empty flag.
/// </summary>
internal static class BackpackHostVisibility
{
    private static readonly int MarkerKey = "RHSQOL_RustyBackpack".GetStableHashCode();

    internal static void HideIfRustyBackpack(ZNetView view)
    {
        if (view == null || !view.IsValid() || !view.GetZDO().GetBool(MarkerKey, false)) return;
        var host = view.gameObject;
        foreach (var renderer in host.GetComponentsInChildren<Renderer>(true))
            renderer.enabled = false;
        foreach (var group in host.GetComponentsInChildren<LODGroup>(true))
            group.enabled = false;
        foreach (var collider in host.GetComponentsInChildren<Collider>(true))
            collider.enabled = false;
        foreach (var light in host.GetComponentsInChildren<Light>(true))
            light.enabled = false;
        var wear = host.GetComponent<WearNTear>();
        if (wear != null) wear.enabled = false;

        var container = host.GetComponent<Container>();
        if (container == null) return;
        container.m_open = null;
        container.m_closed = null;
        container.m_name = "Rusty Backpack";
        container.m_checkGuardStone = false;
        container.m_autoDestroyEmpty = false;
    }
}

[HarmonyPatch(typeof(Player), "StartEmote", new Type[] { typeof(string), typeof(bool) })]
internal static class PlayerBackpackWaveFallbackPatch
{
    private static void Prefix(Player __instance, string emote)
    {
        if (__instance == null || __instance != Player.m_localPlayer || Plugin.Instance == null) return;
        Plugin.Instance.QueueLocalBackpackFallback(emote);
    }
}
