/*
 * Counts crafting materials across the player and nearby boxes, and keeps the box list, panel
 * position and handoff checks that the rest of the add-on relies on. Harmony patches add each box
 * to ContainerService on Awake, register its handoff RPCs, and remove it on destruction.
 * ContainerService finds boxes in range that the player may open, sorts them nearest first, caches
 * the result briefly, and can claim and save a box. ChestHandoffGate compares inventory bytes for
 * the handoff, and ContainerPanelPlacement moves the box panel every inventory frame.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using SolvaVik.Automation;

namespace SolvaVik.QoL
{
    internal static class ChestCrafting
    {
        /// <summary>
        /// True only for the local player with crafting from boxes switched on; s is still set when
        /// the result is false.
        /// </summary>
        internal static bool Enabled(Player p, out SyncedSettings s)
        {
            s = Plugin.Instance == null ? null : Plugin.Instance.Effective;
            return s != null && s.CraftFromChests && p != null && p == Player.m_localPlayer;
        }
        /// <summary>
        /// The suppression scope is exited in a finally block, so an exception from CountItems
        /// cannot leave it entered.
        /// </summary>
        internal static int RawCount(Inventory inv, string name, int itemQuality, bool worldLevelBased)
        {
            if (inv == null || string.IsNullOrEmpty(name)) return 0;
            NearbyMaterialsUiContext.SuppressEnter();
            try { return inv.CountItems(name, itemQuality, worldLevelBased); }
            finally { NearbyMaterialsUiContext.SuppressExit(); }
        }
        /// <summary>
        /// Sums the player's own inventory plus every box that Available returns. For example, 3
        /// carried plus boxes holding 10 and 5 gives 18.
        /// </summary>
        internal static int Count(Player p, string name, float range, int quality = -1, bool world = true)
        {
            int count = RawCount(p.GetInventory(), name, quality, world);
            var containers = NearbyCraftingPreparation.Available(p, range, false, false);
            for (int i = 0; i < containers.Count; i++)
            {
                var inv = containers[i] == null ? null : containers[i].GetInventory();
                if (inv != null) count += RawCount(inv, name, quality, world);
            }
            return count;
        }
        /// <summary>
        /// This is the same sum as Count without the player's inventory, e.g. 15 for the example
        /// above.
        /// </summary>
        internal static int CountContainersOnly(Player p, string name, float range,
            int quality = -1, bool world = true)
        {
            int count = 0;
            var containers = NearbyCraftingPreparation.Available(p, range, false, false);
            for (int i = 0; i < containers.Count; i++)
            {
                var inv = containers[i] == null ? null : containers[i].GetInventory();
                if (inv != null) count += RawCount(inv, name, quality, world);
            }
            return count;
        }
        /// <summary>
        /// Returns null when the reflected method was not found or its result is not a
        /// CraftingStation.
        /// </summary>
        internal static CraftingStation GetStation(Player p)
        {
            return CurrentStation == null
                ? null : CurrentStation.Invoke(p, null) as CraftingStation;
        }
        private static readonly MethodInfo CurrentStation = AccessTools.Method(
            typeof(Player), "GetCurrentCraftingStation");
    }
    internal static class ChestHandoffGate
    {
        /// <summary>
        /// Null or empty arrays never match, even each other, so a missing snapshot cannot pass.
        /// {1,2} against {1,2} gives true; {} against {} gives false.
        /// </summary>
        internal static bool Same(byte[] a, byte[] b)
        {
            if (a == null || b == null || a.Length == 0 || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
        /// <summary>
        /// A requester may use a box only with an acknowledged reply, local ownership and
        /// replicated bytes equal to the expected snapshot.
        /// </summary>
        internal static bool CanUse(bool acknowledged, bool owned, byte[] expected, byte[] replicated)
        {
            return acknowledged && owned && Same(expected, replicated);
        }
    }
    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class ContainerAwakePatch
    {
        private static void Postfix(Container __instance) { ContainerService.Add(__instance); ChestAccessHandoff.Register(__instance); OwnerMaterialTransfer.Register(__instance); }
    }
    [HarmonyPatch(typeof(Container), "OnDestroyed")]
    internal static class ContainerDestroyedPatch
    {
        /// <summary>
        /// This runs before destruction so that Nearby stops returning the box; Remove also marks
        /// the cache dirty.
        /// </summary>
        private static void Prefix(Container __instance) { ContainerService.Remove(__instance); }
    }
    [HarmonyPatch(typeof(InventoryGui), "Update")]
    internal static class ContainerPanelPlacement
    {
        private const float Gap = 12f;
        /// <summary>
        /// A shared buffer reused by every Edge call, so each result is read before the next call
        /// overwrites it.
        /// </summary>
        private static readonly UnityEngine.Vector3[] Corners = new UnityEngine.Vector3[4];
        /// <summary>
        /// Returns the highest (top) or lowest y among the rect's four world corners, expressed in
        /// the local space of space.
        /// </summary>
        private static float Edge(UnityEngine.RectTransform rect, UnityEngine.Transform space, bool top)
        {
            rect.GetWorldCorners(Corners);
            float value = top ? float.MinValue : float.MaxValue;
            for (int i = 0; i < Corners.Length; i++)
            {
                float y = space.InverseTransformPoint(Corners[i]).y;
                value = top ? UnityEngine.Mathf.Max(value, y)
                    : UnityEngine.Mathf.Min(value, y);
            }
            return value;
        }
        /// <summary>
        /// A control raises the top only when it is active and a child of the panel, so buttons or
        /// the name extending above the panel are counted.
        /// </summary>
        private static float IncludeControl(UnityEngine.Component control,
            UnityEngine.RectTransform panel, UnityEngine.Transform space, float top)
        {
            if (control == null || !control.gameObject.activeInHierarchy
                || !control.transform.IsChildOf(panel)) return top;
            var rect = control.transform as UnityEngine.RectTransform;
            return rect == null ? top : UnityEngine.Mathf.Max(top, Edge(rect, space, true));
        }
        /// <summary>
        /// Priority Last puts this after other Update postfixes, so this placement is the one
        /// applied each frame.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(InventoryGui __instance)
        {
            if (!StandaloneInventory.Active || __instance == null) return;
            var playerWindow = __instance.m_player;
            var chest = __instance.m_container;
            if (playerWindow == null || chest == null || !playerWindow.gameObject.activeInHierarchy
                || !chest.gameObject.activeInHierarchy) return;
            var canvas = chest.parent;
            if (canvas == null) return;

            float existingTop = Edge(chest, canvas, true);
            existingTop = IncludeControl(__instance.m_takeAllButton, chest, canvas, existingTop);
            existingTop = IncludeControl(__instance.m_stackAllButton, chest, canvas, existingTop);
            existingTop = IncludeControl(__instance.m_containerName, chest, canvas, existingTop);
            // Moves the panel so that its top ends Gap units lower in y than the player window's
            // bottom. Example: player bottom -200 and panel top -150 give delta -200 - 12 - (-150)
            // = -62, leaving the top at -212.
            float delta = Edge(playerWindow, canvas, false) - Gap - existingTop;
            // Shifts smaller than 0.1 are skipped, so the panel stops moving once it is in place.
            if (float.IsNaN(delta) || float.IsInfinity(delta) || UnityEngine.Mathf.Abs(delta) < 0.1f) return;
            var local = chest.localPosition;
            local.y += delta;
            chest.localPosition = local;
        }
    }
    internal static class ContainerService
    {
        private static readonly HashSet<Container> Containers = new HashSet<Container>();
        private static readonly MethodInfo CheckAccessMethod = AccessTools.Method(
            typeof(Container), "CheckAccess", new[] { typeof(long) });
        private static readonly MethodInfo SaveMethod = AccessTools.Method(
            typeof(Container), "Save");
        /// <summary>
        /// The last Nearby result is reused when the player matches, the range is within 0.01, the
        /// player has moved less than one unit, 0.35 seconds have not passed, and no box was added
        /// or removed.
        /// </summary>
        private static readonly List<Container> CachedNearby = new List<Container>();
        private static Player cachedPlayer;
        private static UnityEngine.Vector3 cachedPosition;
        private static float cachedRange;
        private static float cacheExpiresAt;
        private static bool cacheDirty = true;
        internal static void Add(Container c) { if (c != null) { Containers.Add(c); cacheDirty = true; } }
        internal static void Remove(Container c) { if (c != null) { Containers.Remove(c); cacheDirty = true; } }
        /// <summary>
        /// Returns a new list on every call, so callers can change it without touching the cache.
        /// The list holds boxes in range with an inventory, on a built piece, not on a tombstone,
        /// ship or wagon, passing the access check and, where required, the guard-stone check,
        /// sorted nearest first.
        /// </summary>
        internal static System.Collections.Generic.List<Container> Nearby(Player player, float range)
        {
            var result = new System.Collections.Generic.List<Container>();
            if (player == null) return result;
            UnityEngine.Vector3 p = player.transform.position;
            float now = UnityEngine.Time.unscaledTime;
            if (!cacheDirty && ReferenceEquals(cachedPlayer, player)
                && Math.Abs(cachedRange - range) < 0.01f && now < cacheExpiresAt
                && (p - cachedPosition).sqrMagnitude < 1f)
            {
                result.AddRange(CachedNearby);
                return result;
            }
            long id = player.GetPlayerID();
            float rangeSquared = range * range;
            var remove = new System.Collections.Generic.List<Container>();
            foreach (var c in Containers)
            {
                // Destroyed boxes compare equal to null in Unity. They are collected and removed
                // after the loop, because the set cannot change during foreach.
                if (c == null) { remove.Add(c); continue; }
                try
                {
                    if ((p - c.transform.position).sqrMagnitude > rangeSquared) continue;
                    var view = GetNetView(c);
                    if (c.GetInventory() == null || c.GetComponentInParent<TombStone>() != null
                        || c.GetComponentInParent<Ship>() != null
                        || c.GetComponentInParent<Vagon>() != null
                        || c.GetComponentInParent<Piece>() == null
                        || !ContainerAccessAllowed(c, id)) continue;
                    if (!c.m_checkGuardStone || PrivateArea.CheckAccess(c.transform.position, 0f, false, false))
                        result.Add(c);
                }
                catch { }
            }
            for (int i = 0; i < remove.Count; i++) Containers.Remove(remove[i]);
            result.Sort((a, b) => (p - a.transform.position).sqrMagnitude.CompareTo((p - b.transform.position).sqrMagnitude));
            CachedNearby.Clear();
            CachedNearby.AddRange(result);
            cachedPlayer = player;
            cachedPosition = p;
            cachedRange = range;
            cacheExpiresAt = now + 0.35f;
            cacheDirty = false;
            return result;
        }
        /// <summary>
        /// Reads the ZNetView from m_rootObjectOverride when that is set and otherwise from the box
        /// itself; any exception returns null.
        /// </summary>
        internal static ZNetView GetNetView(Container c)
        {
            if (c == null) return null;
            try
            {
                return c.m_rootObjectOverride != null ? c.m_rootObjectOverride.GetComponent<ZNetView>()
                    : c.GetComponent<ZNetView>();
            }
            catch { return null; }
        }
        /// <summary>
        /// Claims the box when it is not owned here, then reports actual ownership after the claim;
        /// returns false for an invalid view or an exception.
        /// </summary>
        internal static bool TryTakeOwnership(Container c)
        {
            var view = GetNetView(c);
            if (view == null || !view.IsValid()) return false;
            try
            {
                if (!view.IsOwner()) view.ClaimOwnership();
                return view.IsOwner();
            }
            catch { return false; }
        }
        /// <summary>
        /// Saves through reflection, then force-sends the box's ZDO. Failures are logged rather
        /// than thrown.
        /// </summary>
        internal static void Persist(Container c)
        {
            if (c == null) return;
            try
            {
                if (SaveMethod != null) SaveMethod.Invoke(c, null);
                var view = GetNetView(c);
                if (view != null && view.IsValid() && view.GetZDO() != null && ZDOMan.instance != null)
                    ZDOMan.instance.ForceSendZDO(view.GetZDO().m_uid);
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null)
                    Plugin.Instance.LogError("[RHQOL] Failed to persist nearby chest inventory change: " + e.Message);
            }
        }
        /// <summary>
        /// Allows access when the reflected method is missing or returns something other than a
        /// bool, and denies it when the call throws.
        /// </summary>
        private static bool ContainerAccessAllowed(Container c, long playerId)
        {
            try
            {
                if (CheckAccessMethod == null) return true;
                object result = CheckAccessMethod.Invoke(c, new object[] { playerId });
                return !(result is bool) || (bool)result;
            }
            catch { return false; }
        }
    }
}
