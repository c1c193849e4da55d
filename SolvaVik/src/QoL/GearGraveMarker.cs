/*
 * Marks the local player's own tombstones that still hold equipment with a red map pin, and
 * removes the pin once the grave is proven empty. Graves enter Loaded through the Awake postfix,
 * RegisterAfterSetup, or a periodic scan of network scene objects, and Tick runs CheckGrave on
 * each one. Pin bindings live in Markers, keyed by the grave's ZDOID. The pin's first position is
 * also saved in the player's custom data, so a later session can rebind the existing pin instead
 * of adding a second one. Cleared graves go into Recovered and are not marked again until Clear.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SolvaVik.QoL;

[HarmonyPatch(typeof(TombStone), "Awake")]
internal static class GearGraveAwakePatch {
    private static void Postfix(TombStone __instance) => GearGraveService.Observe(__instance);
}

internal static class GearGraveService {
    internal const string MarkerName = "GEAR";
    private static readonly Color GearRed = new(1f, 0.05f, 0.05f, 1f);
    /// <summary>
    /// Graves seen this session; Tick drops destroyed ones once Unity reports them as null.
    /// </summary>
    private static readonly HashSet<TombStone> Loaded = new();
    private static readonly Dictionary<ZDOID, Minimap.PinData> Markers = new();
    private static readonly HashSet<ZDOID> Recovered = new();
    private static readonly MethodInfo? LoadContainer =
        AccessTools.Method(typeof(Container), "CheckForChanges", Type.EmptyTypes);
    private static readonly FieldInfo? SceneInstances = AccessTools.Field(typeof(ZNetScene), "m_instances");
    /// <summary>
    /// Realtime deadlines: nextTick limits Tick work to once every 0.5 s, and nextDiscovery limits
    /// the scene scan to once every 5 s.
    /// </summary>
    private static float nextTick, nextDiscovery;
    private static Vector3 pendingDeathPosition;
    /// <summary>
    /// Zero means no death is waiting; a positive value is the realtime at which an unmatched death
    /// gets logged.
    /// </summary>
    private static float pendingDeathUntil;

    /// <summary>
    /// pendingDeathPosition is left as is, because a zero pendingDeathUntil already turns it off.
    /// </summary>
    internal static void Clear() {
        Loaded.Clear();
        Markers.Clear();
        Recovered.Clear();
        nextTick = nextDiscovery = pendingDeathUntil = 0f;
    }

    internal static void Observe(TombStone grave) {
        if (grave != null) Loaded.Add(grave);
    }

    internal static void RegisterDeath(Vector3 position) {
        pendingDeathPosition = position;
        pendingDeathUntil = Time.realtimeSinceStartup + 15f;
        if (Plugin.Instance != null) Plugin.Instance.LogGearMarker("DEATH with gear at " + position +
            "; waiting for the ordinary player grave.");
    }

    /// <summary>
    /// Retries CheckGrave up to 30 times, 0.1 s apart (about three seconds), in case the grave's
    /// network view or contents are not ready at once. It stops early once a marker exists for the
    /// grave or the grave is destroyed.
    /// </summary>
    internal static IEnumerator RegisterAfterSetup(TombStone grave, long ownerUid) {
        Observe(grave);
        for (int attempt = 0; attempt < 30 && grave != null; attempt++) {
            CheckGrave(grave);
            ZNetView? view = grave.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && Markers.ContainsKey(view.GetZDO().m_uid)) break;
            yield return new WaitForSeconds(0.1f);
        }
    }

    internal static void Tick() {
        if (Plugin.Instance == null || Plugin.Instance.Effective == null
            || !Plugin.Instance.Effective.GearGraveMarker || Player.m_localPlayer == null
            || Minimap.instance == null || Time.realtimeSinceStartup < nextTick) return;
        nextTick = Time.realtimeSinceStartup + 0.5f;
        if (Time.realtimeSinceStartup >= nextDiscovery) {
            nextDiscovery = Time.realtimeSinceStartup + 5f;
            // The values are copied before looping so the scene dictionary may change meanwhile.
            // Only views whose ZDO prefab hash equals the tombstone prefab's hash are observed.
            IDictionary? instances = ZNetScene.instance == null || SceneInstances == null
                ? null : SceneInstances.GetValue(ZNetScene.instance) as IDictionary;
            if (instances != null) foreach (object v in new System.Collections.ArrayList(instances.Values)) {
                if (v is ZNetView view && view != null && view.IsValid()
                    && view.GetZDO().GetPrefab() == "Player_tombstone".GetStableHashCode())
                    Observe(view.GetComponent<TombStone>());
            }
        }
        // Loops over a copy because Loaded is modified inside the loop.
        foreach (TombStone grave in new List<TombStone>(Loaded)) {
            if (grave == null) Loaded.Remove(grave!);
            else CheckGrave(grave);
        }
        // A death not matched within 15 s by a marked grave near its position is only logged;
        // nothing else changes.
        if (pendingDeathUntil > 0f && Time.realtimeSinceStartup >= pendingDeathUntil) {
            pendingDeathUntil = 0f;
            Plugin.Instance.LogGearMarker("WAIT: no loaded ordinary gear grave confirmed at " + pendingDeathPosition);
        }
    }

    internal static void CheckGrave(TombStone grave) {
        SyncedSettings? settings = Plugin.Instance == null ? null : Plugin.Instance.Effective;
        // A grave is skipped unless the feature is on, it is not a backpack grave, its owner field
        // equals the local player ID and it was not cleared before.
        if (grave == null || settings == null || !settings.GearGraveMarker
            || Player.m_localPlayer == null || Minimap.instance == null) return;
        ZNetView? view = grave.GetComponent<ZNetView>();
        Container? container = GetContainer(grave);
        if (view == null || !view.IsValid() || container == null || BackpackClient.IsGrave(container)) return;
        ZDO zdo = view.GetZDO();
        if (zdo.GetLong(ZDOVars.s_owner, 0L) != Player.m_localPlayer.GetPlayerID()) return;
        ZDOID uid = zdo.m_uid;
        if (Recovered.Contains(uid)) return;
        // Reloads the container's contents from its network data before reading them, except while
        // the container is in use.
        if (LoadContainer != null && !container.IsInUse()) LoadContainer.Invoke(container, null);
        Inventory? inventory = container.GetInventory();
        if (inventory == null) return;

        Minimap.PinData? pin;
        bool hasMarker = Markers.TryGetValue(uid, out pin);
        string world = (ZNet.instance == null ? 0L : ZNet.instance.GetWorldUID()).ToString();
        // The key combines the world UID (0 without a network instance) and the grave's ZDOID, so
        // each world and grave gets its own saved entry.
        string key = "rhqol_geargrave_v2_" + world + "_" + uid;
        string saved;
        bool hasSaved = Player.m_localPlayer.m_customData.TryGetValue(key, out saved);
        // After a reload the pin is still on the map but Markers is empty. The nearest unbound
        // GEAR pin within 3 units of the saved position is bound to this grave; if the saved text
        // does not parse, the grave's own position is used.
        if (!hasMarker && hasSaved) {
            Vector3 savedPosition;
            pin = FindUnboundPin(TryPosition(saved, out savedPosition) ? savedPosition : grave.transform.position);
            if (pin != null) { Markers[uid] = pin; hasMarker = true; }
        }

        if (ContainsRealGear(inventory)) {
            if (!hasMarker) {
                pin = FindUnboundPin(grave.transform.position);
                if (pin == null) pin = Minimap.instance.AddPin(grave.transform.position, Minimap.PinType.Death,
                    MarkerName, true, false, 0L, default);
                Markers[uid] = pin;
                Plugin.Instance.LogGearMarker("MARKED own gear grave=" + uid + " items=" + inventory.NrOfItems());
            }
            // The position is written only once, and before the pin is moved onto the grave.
            if (!hasSaved) Player.m_localPlayer.m_customData[key] = PositionText(pin!.m_pos);
            pin!.m_pos = grave.transform.position;
            Tint(pin);
            // A marked grave within 6 units (36 squared) of the pending death position confirms
            // that death and cancels its timeout log.
            if (Time.realtimeSinceStartup < pendingDeathUntil &&
                (pendingDeathPosition - pin.m_pos).sqrMagnitude < 36f) pendingDeathUntil = 0f;
        } else if (GearMarkerRules.ShouldClear(true, false, hasMarker || hasSaved, VerifiedEmpty(inventory, zdo))) {
            if (pin != null) Minimap.instance.RemovePin(pin);
            Markers.Remove(uid);
            Recovered.Add(uid);
            Player.m_localPlayer.m_customData.Remove(key);
            Plugin.Instance.LogGearMarker("CLEARED recovered gear grave=" + uid);
        }
    }

    /// <summary>
    /// The round-trip format with invariant culture keeps commas out of the numbers, so TryPosition
    /// can split on commas and get back the exact floats.
    /// </summary>
    private static string PositionText(Vector3 p) =>
        p.x.ToString("R", CultureInfo.InvariantCulture) + "," +
        p.y.ToString("R", CultureInfo.InvariantCulture) + "," + p.z.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Anything other than exactly three invariant-culture floats fails and leaves position at its
    /// default.
    /// </summary>
    private static bool TryPosition(string value, out Vector3 position) {
        position = default;
        if (string.IsNullOrEmpty(value)) return false;
        string[] parts = value.Split(',');
        if (parts.Length != 3 || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
            || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
            || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)) return false;
        position = new Vector3(x, y, z);
        return true;
    }

    /// <summary>
    /// An empty local inventory alone is not enough. The ZDO's stored item bytes must also equal a
    /// fresh save of that empty inventory, and a ZDO with no stored items fails. A grave whose
    /// contents have not loaded therefore keeps its marker.
    /// </summary>
    private static bool VerifiedEmpty(Inventory inv, ZDO zdo) {
        if (inv.NrOfItems() != 0) return false;
        byte[]? saved = zdo.GetByteArray(ZDOVars.s_items, null);
        if (saved == null) return false;
        ZPackage package = new(); inv.Save(package);
        byte[] expected = package.GetArray();
        if (saved.Length != expected.Length) return false;
        for (int i = 0; i < saved.Length; i++) if (saved[i] != expected[i]) return false;
        return true;
    }

    private static Minimap.PinData? FindUnboundPin(Vector3 position) {
        // Starting at 9 limits the search to a squared distance under 9, so only pins closer than
        // 3 units count.
        Minimap.PinData? best = null; float bestDistance = 9f;
        foreach (Minimap.PinData pin in GetPinsSnapshot()) {
            float d = (pin.m_pos - position).sqrMagnitude;
            // A pin already bound to another grave is never taken, so two graves cannot share one
            // pin.
            if (IsSpecial(pin) && !Markers.ContainsValue(pin) && d < bestDistance) { best = pin; bestDistance = d; }
        }
        return best;
    }

    /// <summary>
    /// Returns true at the first item whose type is in the equipment list below. A grave holding
    /// only other item types counts as having no gear.
    /// </summary>
    internal static bool ContainsRealGear(Inventory inv) {
        if (inv == null) return false;
        List<ItemDrop.ItemData> items = inv.GetAllItems();
        if (items == null) return false;
        for (int i = 0; i < items.Count; i++) {
            var item = items[i];
            if (item != null && item.m_shared != null) switch (item.m_shared.m_itemType) {
                case ItemDrop.ItemData.ItemType.Bow: case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet: case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs: case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon: case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.Tool: case ItemDrop.ItemData.ItemType.Trinket:
                case ItemDrop.ItemData.ItemType.Shoulder: case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Torch: case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Removes every GEAR death pin on the map, bound or not, and forgets the bindings. Recovered
    /// and the saved custom-data entries are kept.
    /// </summary>
    internal static void RemoveAllSpecialPins() {
        if (Minimap.instance == null) return;
        foreach (Minimap.PinData pin in GetPinsSnapshot()) if (IsSpecial(pin)) Minimap.instance.RemovePin(pin);
        Markers.Clear();
    }

    internal static void TintAll() {
        SyncedSettings? settings = Plugin.Instance == null ? null : Plugin.Instance.Effective;
        if (settings == null || !settings.GearGraveMarker || Minimap.instance == null) return;
        foreach (Minimap.PinData pin in GetPinsSnapshot()) if (IsSpecial(pin)) Tint(pin);
    }

    /// <summary>
    /// Looks for the container on the grave, then on its children (inactive ones included), then in
    /// TombStone's m_container field. Any exception yields null, and CheckGrave then skips the
    /// grave.
    /// </summary>
    internal static Container? GetContainer(TombStone grave) {
        if (grave == null) return null;
        try {
            Container? c = grave.GetComponent<Container>();
            if (c != null) return c;
            c = grave.GetComponentInChildren<Container>(true);
            if (c != null) return c;
            FieldInfo? f = AccessTools.Field(typeof(TombStone), "m_container");
            return f == null ? null : f.GetValue(grave) as Container;
        } catch { return null; }
    }

    /// <summary>
    /// Copies the map's private pin list so callers can remove pins while looping. A failed
    /// reflection read yields an empty list.
    /// </summary>
    private static List<Minimap.PinData> GetPinsSnapshot() {
        List<Minimap.PinData> list = new();
        if (Minimap.instance == null) return list;
        try {
            FieldInfo? f = AccessTools.Field(typeof(Minimap), "m_pins");
            var value = f == null ? null : f.GetValue(Minimap.instance) as System.Collections.IEnumerable;
            if (value != null) foreach (object item in value) if (item is Minimap.PinData pin) list.Add(pin);
        } catch { }
        return list;
    }

    /// <summary>
    /// Pins are recognised only by Death type and the exact name GEAR, which is what lets them be
    /// found again after a reload.
    /// </summary>
    private static bool IsSpecial(Minimap.PinData pin) =>
        pin != null && pin.m_type == Minimap.PinType.Death && string.Equals(pin.m_name, MarkerName, StringComparison.Ordinal);

    private static void Tint(Minimap.PinData pin) {
        if (pin == null) return;
        if (pin.m_iconElement != null) pin.m_iconElement.color = GearRed;
        if (pin.m_NamePinData != null && pin.m_NamePinData.PinNameText != null)
            pin.m_NamePinData.PinNameText.color = GearRed;
        // Moving the icon and name to last sibling draws them above the other map elements under
        // the same parent.
        if (pin.m_uiElement != null) pin.m_uiElement.SetAsLastSibling();
        if (pin.m_NamePinData != null && pin.m_NamePinData.PinNameGameObject != null)
            pin.m_NamePinData.PinNameGameObject.transform.SetAsLastSibling();
    }
}

/// <summary>
/// All four must hold. For example, own, not backpack, registered and empty gives true; any single
/// false input keeps the marker.
/// </summary>
internal static class GearMarkerRules {
    internal static bool ShouldClear(bool ownGrave, bool backpackGrave, bool registeredGearGrave, bool confirmedEmpty) =>
        ownGrave && !backpackGrave && registeredGearGrave && confirmedEmpty;
}

[HarmonyPatch(typeof(Player), "OnDeath")]
internal static class PlayerGearDeathMarkerPatch
{
    internal sealed class DeathMarkerState
    {
        internal bool AddMarker;
        internal Vector3 Position;
    }

    private static void Prefix(Player __instance, ref DeathMarkerState __state)
    {
        __state = new DeathMarkerState();
        if (__instance == null || __instance != Player.m_localPlayer) return;
        SyncedSettings s = Plugin.Instance == null ? null : Plugin.Instance.Effective;
        if (s == null || !s.GearGraveMarker) return;
        if (!GearGraveService.ContainsRealGear(__instance.GetInventory())) return;
        __state.AddMarker = true;
        __state.Position = __instance.transform.position;
    }

    private static void Postfix(DeathMarkerState __state)
    {
        if (__state != null && __state.AddMarker) GearGraveService.RegisterDeath(__state.Position);
    }
}
