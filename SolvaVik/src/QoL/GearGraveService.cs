/*
 * Keeps red "GEAR" death pins on the minimap for the local player's own graves that still hold
 * equipment. Tombstones become known through the Awake patch, the RegisterAfterSetup coroutine and
 * a scan of the scene's network objects every 5 seconds. Tick then runs CheckGrave on each known
 * grave every 0.5 seconds. CheckGrave binds or creates a pin and saves its position in the
 * player's custom data under a per-world, per-grave key. That data lets the pin be rebound after a
 * reload, and the pin is removed once the grave's emptiness is verified. All state is static and
 * shared, and Clear resets it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SolvaVik.QoL
{
    internal static class GearGraveService
    {
        internal const string MarkerName = "GEAR";
        private static readonly Color GearRed = new Color(1f, 0.05f, 0.05f, 1f);
        /// <summary>
        /// Tracked tombstones; entries that compare equal to null (destroyed Unity objects) are
        /// removed during Tick.
        /// </summary>
        private static readonly HashSet<TombStone> Loaded = new HashSet<TombStone>();
        /// <summary>
        /// Grave ZDOID to its bound pin; pins held here are never handed out again by
        /// FindUnboundPin.
        /// </summary>
        private static readonly Dictionary<ZDOID, Minimap.PinData> Markers = new Dictionary<ZDOID, Minimap.PinData>();
        /// <summary>
        /// Graves already cleared; CheckGrave skips them until Clear runs.
        /// </summary>
        private static readonly HashSet<ZDOID> Recovered = new HashSet<ZDOID>();
        /// <summary>
        /// Reflected Container.CheckForChanges, used to load contents from the ZDO before
        /// inspection; if it is null, that load is skipped.
        /// </summary>
        private static readonly MethodInfo LoadContainer = AccessTools.Method(typeof(Container), "CheckForChanges", Type.EmptyTypes);
        private static readonly FieldInfo SceneInstances = AccessTools.Field(typeof(ZNetScene), "m_instances");
        private static float nextTick;
        private static float nextDiscovery;
        /// <summary>
        /// RegisterDeath opens a 15-second window. A marked grave within 6 units cancels it
        /// silently; otherwise Tick logs a wait message once it expires.
        /// </summary>
        private static Vector3 pendingDeathPosition;
        private static float pendingDeathUntil;

        internal static void Clear()
        {
            Loaded.Clear(); Markers.Clear(); Recovered.Clear();
            nextTick = nextDiscovery = pendingDeathUntil = 0f;
        }
        internal static void Observe(TombStone grave) { if (grave != null) Loaded.Add(grave); }
        internal static void RegisterDeath(Vector3 position)
        {
            pendingDeathPosition = position; pendingDeathUntil = Time.realtimeSinceStartup + 15f;
            if (Plugin.Instance != null) Plugin.Instance.LogGearMarker("DEATH with gear at " + position + "; waiting for the ordinary player grave.");
        }
        /// <summary>
        /// Retries CheckGrave up to 30 times, 0.1 seconds apart (about 3 seconds), stopping early
        /// once a pin is bound to this grave's ZDOID or the grave is gone.
        /// </summary>
        internal static IEnumerator RegisterAfterSetup(TombStone grave, long ownerUid)
        {
            Observe(grave);
            for (int attempt = 0; attempt < 30 && grave != null; attempt++)
            {
                CheckGrave(grave); ZNetView view = grave.GetComponent<ZNetView>();
                if (view != null && view.IsValid() && Markers.ContainsKey(view.GetZDO().m_uid)) yield break;
                yield return new WaitForSeconds(0.10f);
            }
        }
        internal static void Tick()
        {
            // Exits when the feature is off or the player or minimap is missing, and otherwise
            // runs at most every 0.5 seconds.
            if (Plugin.Instance == null || Plugin.Instance.Effective == null || !Plugin.Instance.Effective.GearGraveMarker || Player.m_localPlayer == null || Minimap.instance == null || Time.realtimeSinceStartup < nextTick) return;
            nextTick = Time.realtimeSinceStartup + 0.5f;
            if (Time.realtimeSinceStartup >= nextDiscovery)
            {
                nextDiscovery = Time.realtimeSinceStartup + 5f;
                // Reads ZNetScene's instance dictionary by reflection and copies its values before
                // iterating. Tombstones are found by comparing the prefab hash with
                // "tombstone".GetStableHashCode().
                IDictionary instances = ZNetScene.instance == null || SceneInstances == null ? null : SceneInstances.GetValue(ZNetScene.instance) as IDictionary;
                if (instances != null) foreach (object value in new System.Collections.ArrayList(instances.Values)) { ZNetView view = value as ZNetView; if (view != null && view.IsValid() && view.GetZDO().GetPrefab() == "tombstone".GetStableHashCode()) Observe(view.GetComponent<TombStone>()); }
            }
            // Iterates over a copy because destroyed graves are removed from Loaded inside the
            // loop.
            foreach (TombStone grave in new List<TombStone>(Loaded)) { if (grave == null) Loaded.Remove(grave); else CheckGrave(grave); }
            if (pendingDeathUntil > 0f && Time.realtimeSinceStartup >= pendingDeathUntil) { pendingDeathUntil = 0f; Plugin.Instance.LogGearMarker("WAIT: no loaded ordinary gear grave confirmed at " + pendingDeathPosition); }
        }
        /// <summary>
        /// Acts only on graves owned by the local player that are not backpack graves and not yet
        /// recovered.
        /// </summary>
        internal static void CheckGrave(TombStone grave)
        {
            SyncedSettings settings = Plugin.Instance == null ? null : Plugin.Instance.Effective;
            if (grave == null || settings == null || !settings.GearGraveMarker || Player.m_localPlayer == null || Minimap.instance == null) return;
            ZNetView view = grave.GetComponent<ZNetView>(); Container container = GetContainer(grave);
            if (view == null || !view.IsValid() || container == null || BackpackClient.IsGrave(container)) return;
            ZDO zdo = view.GetZDO(); if (zdo.GetLong(ZDOVars.s_owner, 0L) != Player.m_localPlayer.GetPlayerID()) return;
            ZDOID id = zdo.m_uid; if (Recovered.Contains(id)) return;
            // Reloads contents from the ZDO only while no one is using the container.
            if (LoadContainer != null && !container.IsInUse()) LoadContainer.Invoke(container, null);
            Inventory inv = container.GetInventory(); if (inv == null) return;
            Minimap.PinData pin; bool registered = Markers.TryGetValue(id, out pin);
            // The key combines the world UID and the grave's ZDOID, so graves in different worlds
            // do not collide; its value is the pin position as text.
            string key = "rhqol_geargrave_v2_" + (ZNet.instance == null ? 0L : ZNet.instance.GetWorldUID()) + "_" + id.ToString(); string saved; bool persisted = Player.m_localPlayer.m_customData.TryGetValue(key, out saved);
            // After a reload Markers is empty while the saved key remains. The nearest unbound
            // GEAR pin within 3 units of the saved position is rebound, or of the grave's position
            // if the text does not parse.
            if (!registered && persisted) { Vector3 old; pin = FindUnboundPin(TryPosition(saved, out old) ? old : grave.transform.position); if (pin != null) { Markers[id] = pin; registered = true; } }
            if (ContainsRealGear(inv)) {
                // Reuses an unbound GEAR pin near the grave before adding a new one, so a reload
                // does not stack duplicate pins.
                if (!registered) { pin = FindUnboundPin(grave.transform.position); pin = pin != null ? pin : Minimap.instance.AddPin(grave.transform.position, Minimap.PinType.Death, MarkerName, true, false); Markers[id] = pin; Plugin.Instance.LogGearMarker("MARKED own gear grave=" + id + " items=" + inv.NrOfItems()); }
                // The position is saved only once; later moves update the pin itself, not the
                // stored text.
                if (!persisted) Player.m_localPlayer.m_customData[key] = PositionText(pin.m_pos);
                pin.m_pos = grave.transform.position; Tint(pin);
                // 36 is 6 squared, so a marked grave within 6 units of the recorded death closes
                // the wait window.
                if (Time.realtimeSinceStartup < pendingDeathUntil && (pendingDeathPosition - pin.m_pos).sqrMagnitude < 36f) pendingDeathUntil = 0f;
            } else if (GearMarkerRules.ShouldClear(true, false, registered || persisted, VerifiedEmpty(inv, zdo))) {
                // Adding the grave to Recovered keeps it from being re-marked for the rest of the
                // session.
                if (pin != null) Minimap.instance.RemovePin(pin); Markers.Remove(id); Recovered.Add(id); Player.m_localPlayer.m_customData.Remove(key); Plugin.Instance.LogGearMarker("CLEARED recovered gear grave=" + id);
            }
        }
        /// <summary>
        /// Invariant "R" formatting writes dots, never commas, so TryPosition's Split(',') yields
        /// exactly three parts, e.g. "1.5,20,-3.25".
        /// </summary>
        private static string PositionText(Vector3 p) { return p.x.ToString("R", CultureInfo.InvariantCulture) + "," + p.y.ToString("R", CultureInfo.InvariantCulture) + "," + p.z.ToString("R", CultureInfo.InvariantCulture); }
        private static bool TryPosition(string value, out Vector3 position)
        {
            position = default(Vector3);
            if (string.IsNullOrEmpty(value)) return false;
            string[] parts = value.Split(','); float x, y, z;
            if (parts.Length != 3 || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y) || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z)) return false;
            position = new Vector3(x, y, z); return true;
        }

        /// <summary>
        /// An empty local inventory counts only when its serialized bytes equal the item bytes
        /// stored in the ZDO; missing ZDO data means not verified.
        /// </summary>
        private static bool VerifiedEmpty(Inventory inv, ZDO zdo)
        {
            if (inv.NrOfItems() != 0) return false;
            byte[] saved = zdo.GetByteArray(ZDOVars.s_items, null);
            if (saved == null) return false;
            ZPackage current = new ZPackage(); inv.Save(current); byte[] currentBytes = current.GetArray();
            if (saved.Length != currentBytes.Length) return false;
            for (int i = 0; i < saved.Length; i++) if (saved[i] != currentBytes[i]) return false;
            return true;
        }
        /// <summary>
        /// Returns the nearest GEAR pin not already in Markers that lies strictly within 3 units (9
        /// squared), or null.
        /// </summary>
        private static Minimap.PinData FindUnboundPin(Vector3 position)
        {
            Minimap.PinData nearest = null; float best = 9f;
            foreach (Minimap.PinData pin in GetPinsSnapshot())
            {
                float distance = (pin.m_pos - position).sqrMagnitude;
                if (IsSpecial(pin) && !Markers.ContainsValue(pin) && distance < best) { nearest = pin; best = distance; }
            }
            return nearest;
        }

        /// <summary>
        /// True as soon as any item has one of the equipment types listed; all other types, such as
        /// materials or food, do not count.
        /// </summary>
        internal static bool ContainsRealGear(Inventory inv)
        {
            if (inv == null) return false;
            List<ItemDrop.ItemData> items = inv.GetAllItems(); if (items == null) return false;
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item == null || item.m_shared == null) continue;
                switch (item.m_shared.m_itemType)
                {
                    case ItemDrop.ItemData.ItemType.Helmet:
                    case ItemDrop.ItemData.ItemType.Chest:
                    case ItemDrop.ItemData.ItemType.Legs:
                    case ItemDrop.ItemData.ItemType.Shoulder:
                    case ItemDrop.ItemData.ItemType.Utility:
                    case ItemDrop.ItemData.ItemType.Bow:
                    case ItemDrop.ItemData.ItemType.Shield:
                    case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                    case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                    case ItemDrop.ItemData.ItemType.Torch:
                    case ItemDrop.ItemData.ItemType.Tool:
                    case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                    case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    case ItemDrop.ItemData.ItemType.Hands:
                    case ItemDrop.ItemData.ItemType.Trinket:
                        return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Removes every GEAR death pin, bound or not, and forgets the bindings; Recovered and the
        /// saved custom-data keys are left untouched.
        /// </summary>
        internal static void RemoveAllSpecialPins()
        {
            if (Minimap.instance == null) return;
            foreach (Minimap.PinData pin in GetPinsSnapshot()) if (IsSpecial(pin)) Minimap.instance.RemovePin(pin);
            Markers.Clear();
        }
        /// <summary>
        /// Recolors all GEAR pins, but only while the feature is enabled.
        /// </summary>
        internal static void TintAll()
        {
            SyncedSettings settings = Plugin.Instance == null ? null : Plugin.Instance.Effective;
            if (settings == null || !settings.GearGraveMarker || Minimap.instance == null) return;
            foreach (Minimap.PinData pin in GetPinsSnapshot()) if (IsSpecial(pin)) Tint(pin);
        }
        /// <summary>
        /// Looks for a Container on the grave, then in its children including inactive ones, then
        /// in the reflected m_container field; any exception gives null.
        /// </summary>
        internal static Container GetContainer(TombStone grave)
        {
            if (grave == null) return null;
            try { Container inline = grave.GetComponent<Container>(); if (inline != null) return inline; inline = grave.GetComponentInChildren<Container>(true); if (inline != null) return inline; FieldInfo field = AccessTools.Field(typeof(TombStone), "m_container"); return field == null ? null : field.GetValue(grave) as Container; }
            catch { return null; }
        }
        /// <summary>
        /// Copies the minimap's pins into a new list so callers can remove pins while looping;
        /// returns an empty list on failure.
        /// </summary>
        private static List<Minimap.PinData> GetPinsSnapshot()
        {
            List<Minimap.PinData> result = new List<Minimap.PinData>(); if (Minimap.instance == null) return result;
            try { FieldInfo field = AccessTools.Field(typeof(Minimap), "m_pins"); IEnumerable pins = field == null ? null : field.GetValue(Minimap.instance) as IEnumerable; if (pins != null) foreach (object item in pins) { Minimap.PinData pin = item as Minimap.PinData; if (pin != null) result.Add(pin); } }
            catch { }
            return result;
        }
        /// <summary>
        /// A pin counts as a GEAR marker purely by its Death type and exact name, so a user pin
        /// with the same type and name matches too.
        /// </summary>
        private static bool IsSpecial(Minimap.PinData pin) { return pin != null && pin.m_type == Minimap.PinType.Death && string.Equals(pin.m_name, MarkerName, StringComparison.Ordinal); }
        /// <summary>
        /// SetAsLastSibling moves the icon and label to the end of their parent's order, so they
        /// draw over sibling pins.
        /// </summary>
        private static void Tint(Minimap.PinData pin)
        {
            if (pin == null) return;
            if (pin.m_iconElement != null) pin.m_iconElement.color = GearRed;
            if (pin.m_NamePinData != null && pin.m_NamePinData.PinNameText != null) pin.m_NamePinData.PinNameText.color = GearRed;
            if (pin.m_uiElement != null) pin.m_uiElement.SetAsLastSibling();
            if (pin.m_NamePinData != null && pin.m_NamePinData.PinNameGameObject != null) pin.m_NamePinData.PinNameGameObject.transform.SetAsLastSibling();
        }
    }

    [HarmonyPatch(typeof(TombStone), "Awake")]
    internal static class GearGraveAwakePatch
    {
        /// <summary>
        /// Adds every tombstone that wakes to the tracked set; ownership is checked later in
        /// CheckGrave.
        /// </summary>
        private static void Postfix(TombStone __instance) { GearGraveService.Observe(__instance); }
    }

    internal static class GearMarkerRules
    {
        /// <summary>
        /// Clearing requires all four conditions: own grave, not a backpack grave, a bound or saved
        /// marker, and confirmed emptiness.
        /// </summary>
        internal static bool ShouldClear(bool ownGrave, bool backpackGrave,
            bool registeredGearGrave, bool confirmedEmpty)
        {
            return ownGrave && !backpackGrave
                && registeredGearGrave && confirmedEmpty;
        }
    }
}
