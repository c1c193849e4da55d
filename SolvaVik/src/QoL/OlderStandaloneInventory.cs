/*
 * Extends the local player's inventory grid with reserved rows below a fixed six-row backpack, and
 * keeps equipment, food and ammo bound to specific cells in those rows. Tick drives the lifecycle.
 * For a new local player it fixes the base rows, computes the granted rows, resizes the grid
 * through the private height field, migrates older layouts, reconciles the reserved cells and
 * snapshots the item set; on later frames it only reapplies the height and re-equips reserved
 * gear. Slot indexes 0 to 10 map to cells in row-major order starting at the first row after the
 * ordinary rows, so placement, equipping and labels all go through PositionForSlot and
 * SlotIndexForPosition. A second utility item in slot 4 is tracked in static state, equipped by
 * setting its flag directly, and has its status effects rebuilt by reflection. Inventory change
 * callbacks are diffed against a remembered item set to auto-equip newly added armour, with a
 * guard against re-entry because the moves fire the same callback.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SolvaVik.QoL
{
    // Personal-inventory backpack with six ordinary rows followed by reserved rows that form a
    // dedicated equipment, food and ammo grid. Only the local player's inventory uses the reserved
    // rows; every other inventory remains vanilla. Runtime slot indexes are derived from the
    // inventory width.
    internal static class StandaloneInventory
    {
        /// <summary>
        /// Number of reserved rows requested below the ordinary backpack; RecalculateGrant grants
        /// fewer when the row ceiling leaves no room for both.
        /// </summary>
        internal const int RequestedRows = 2;
        /// <summary>
        /// Ordinary row count applied to every character whatever value is stored; with 2 granted
        /// rows the grid height becomes 8.
        /// </summary>
        internal const int FixedBackpackRows = 6;
        /// <summary>
        /// Fallback old row count for migration when no layout marker and no rows key can be read.
        /// </summary>
        internal const int PreviousBackpackRows = 4;
        internal const int RustyBackpackVisibleRows = 4;
        /// <summary>
        /// Written after migration with the value of FixedBackpackRows; reading that same value
        /// back makes later logins skip migration.
        /// </summary>
        internal const string LayoutMigrationKey = "rhqol_layout_6x8_r35";
        /// <summary>
        /// Older layout markers, read in this order before the rows key, to learn how many ordinary
        /// rows the previous layout had.
        /// </summary>
        internal const string PreviousLayoutMigrationKey = "rhqol_layout_4x8_r34";
        internal const string LegacyLayoutMigrationKey = "rhqol_layout_rows";
        /// <summary>
        /// Upper bound on grid height; every computed height and every stored row count read here
        /// is clamped to it.
        /// </summary>
        internal const int VanillaRowCeiling = 9;
        /// <summary>
        /// Per-character unique key holding a row count; RestoreVanillaRowsKey keeps it at the
        /// ordinary count.
        /// </summary>
        internal const string RowsKey = "invrows";

        private const BindingFlags AllInstance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Reflection handle on the private height so the grid can be resized in place; when the
        /// lookup yields null, EnsureHeight and SetRawHeight do nothing.
        /// </summary>
        private static readonly FieldInfo InventoryHeightField = AccessTools.Field(typeof(Inventory), "m_height");
        /// <summary>
        /// Private humanoid method invoked to rebuild equipment status effects after the extra
        /// utility item changes.
        /// </summary>
        private static readonly MethodInfo UpdateEquipmentStatusEffectsMethod = AccessTools.Method(typeof(Humanoid), "UpdateEquipmentStatusEffects");

        /// <summary>
        /// Player for whom setup last ran; a different reference seen by Tick triggers full setup
        /// again.
        /// </summary>
        private static Player trackedPlayer;
        /// <summary>
        /// -1 means no player is set up; while it is negative, many methods bail out or return the
        /// inventory's own values.
        /// </summary>
        private static int baseRows = -1;
        /// <summary>
        /// Reserved rows actually granted; 0 disables all slot mapping, because
        /// SlotIndexForPosition and PositionForSlot then find no slots.
        /// </summary>
        private static int grantedRows = 0;
        private static bool initialized;

        // Tail-equipment projection
        private static ItemDrop.ItemData extraUtilityEquipped;
        /// <summary>
        /// Items present at the last snapshot; OnInventoryChanged treats anything missing from it
        /// as newly added.
        /// </summary>
        private static readonly HashSet<ItemDrop.ItemData> knownInventoryItems = new HashSet<ItemDrop.ItemData>();
        /// <summary>
        /// Owner of the snapshot; a mismatch forces a fresh snapshot instead of a diff, so the
        /// first change after a player switch does not auto-equip the whole inventory.
        /// </summary>
        private static Player knownItemsPlayer;
        /// <summary>
        /// Re-entry guard: auto-equip moves items and fires the change callback, which would
        /// otherwise run OnInventoryChanged again mid-pass.
        /// </summary>
        private static bool processingInventoryChange;

        /// <summary>
        /// Becomes true on the first Initialize and never resets; most entry points do nothing
        /// before then.
        /// </summary>
        internal static bool Active { get { return initialized; } }
        internal static int BaseRows { get { return baseRows; } }
        internal static int GrantedRows { get { return grantedRows; } }

        internal static void Initialize()
        {
            if (initialized) return;
            initialized = true;
        }

        internal static void Tick()
        {
            // Lazy initialisation, so Tick works even if Initialize was never called.
            if (!initialized) Initialize();
            Player player = Player.m_localPlayer;
            // With no local player, all per-character state is cleared and the UI hidden, so the
            // next player reference, even the same character after a reload, goes through full
            // setup.
            if (player == null)
            {
                trackedPlayer = null;
                baseRows = -1;
                grantedRows = 0;
                extraUtilityEquipped = null;
                knownItemsPlayer = null;
                knownInventoryItems.Clear();
                StandaloneInventoryUI.Hide();
                return;
            }

            // Setup order matters: the grant must be known before EnsureHeight sizes the grid, the
            // grid must be tall enough before migration moves items into reserved rows, and the
            // snapshot comes last so moves made here are not treated as new pickups.
            if (!ReferenceEquals(trackedPlayer, player))
            {
                trackedPlayer = player;
                baseRows = FixedBackpackRows;
                RecalculateGrant();
                EnsureHeight(player.GetInventory());
                MigratePreviousLayoutIfNeeded(player);
                ReconcileAll(player);
                RestoreVanillaRowsKey(player);
                ResetKnownInventory(player);
                StandaloneInventoryUI.MarkDirty();
            }
            else
            {
                // Same player: the height is reapplied every frame in case it was reset, and gear
                // sitting in reserved equipment cells is re-equipped.
                EnsureHeight(player.GetInventory());
                EnsureDedicatedSlotEquipment(player);
            }
        }

        internal static void LearnVanillaRows(Player p, int rows)
        {
            // The fixed backpack deliberately ignores the stored rows value.
            if (p == null || !ReferenceEquals(p, Player.m_localPlayer)) return;
            // Updates the tracked player and the grant but does not resize the grid; Tick or
            // LearnRowsFromCharacter does that.
            trackedPlayer = p;
            baseRows = FixedBackpackRows;
            RecalculateGrant();
            StandaloneInventoryUI.MarkDirty();
        }

        internal static void LearnRowsFromCharacter(Player p)
        {
            // Runs the same sequence as Tick's new-player branch, except that it requires Active
            // and does not mark the UI dirty.
            if (!Active || p == null || !ReferenceEquals(p, Player.m_localPlayer)) return;
            trackedPlayer = p;
            baseRows = FixedBackpackRows;
            RecalculateGrant();
            EnsureHeight(p.GetInventory());
            MigratePreviousLayoutIfNeeded(p);
            ReconcileAll(p);
            RestoreVanillaRowsKey(p);
            ResetKnownInventory(p);
        }

        // Store the ordinary row count, not the standalone height, under the rows key.
        internal static void RestoreVanillaRowsKey(Player p)
        {
            if (!Active || p == null || !ReferenceEquals(p, Player.m_localPlayer)) return;
            // Always writes 6, so the stored value never reflects the taller standalone grid;
            // failures are ignored.
            try { p.AddUniqueKeyValue(RowsKey, FixedBackpackRows.ToString()); }
            catch { }
        }

        private static int ReadVanillaRows(Player p)
        {
            // Returns -1 for a null player or a missing or non-numeric value; a parsed value is
            // clamped to 1..9, so "0" reads as 1 and "12" as 9.
            if (p == null) return -1;
            try
            {
                string s;
                int rows;
                if (p.TryGetUniqueKeyValue(RowsKey, out s) && int.TryParse(s, out rows))
                    return Math.Max(1, Math.Min(VanillaRowCeiling, rows));
            }
            catch { }
            return -1;
        }

        private static void RecalculateGrant()
        {
            // Example: baseRows 6 leaves 9 - 6 = 3 available, so all 2 requested rows are granted;
            // baseRows 8 would leave 1 and log the shortfall.
            if (baseRows < 0) { grantedRows = 0; return; }
            int available = VanillaRowCeiling - baseRows;
            if (available < 0) available = 0;
            grantedRows = Math.Min(RequestedRows, available);
            if (grantedRows < RequestedRows && Plugin.Instance != null)
                Plugin.Instance.LogVerbose("Standalone inventory: vanilla rows leave room for only " + grantedRows + " of " + RequestedRows + " reserved rows.");
        }

        internal static int DesiredHeight(Inventory inv)
        {
            // Falls back to the current height when inactive or not set up, so callers see no
            // change; a null inventory gives 0.
            if (!Active || inv == null || baseRows < 0) return inv == null ? 0 : inv.GetHeight();
            // Example: 6 ordinary + 2 granted = 8, never above 9.
            return Math.Min(VanillaRowCeiling, baseRows + grantedRows);
        }

        internal static bool IsPlayerInventory(Inventory inv)
        {
            Player p = Player.m_localPlayer;
            // Reference identity: only the exact inventory object of the current local player
            // counts, so containers and other characters' inventories are excluded.
            return Active && p != null && inv != null && ReferenceEquals(inv, p.GetInventory());
        }

        internal static void EnsureHeight(Inventory inv)
        {
            if (!IsPlayerInventory(inv) || InventoryHeightField == null || baseRows < 0) return;
            int desired = DesiredHeight(inv);
            // Never shrinks below the deepest occupied row, so an item at y = 8 keeps the height
            // at 9 even though 8 is desired; the result is still capped at the ceiling.
            int occupied = OccupiedRows(inv);
            int target = Math.Max(desired, occupied);
            if (target > VanillaRowCeiling) target = VanillaRowCeiling;
            if (inv.GetHeight() != target)
            {
                // Writes the private field directly; on failure the height stays as it was.
                try { InventoryHeightField.SetValue(inv, target); } catch { }
            }
        }

        internal static int OccupiedRows(Inventory inv)
        {
            if (inv == null) return 0;
            int rows = 0;
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item == null) continue;
                // Rows needed is one past the deepest y, so an empty inventory gives 0.
                int needed = item.m_gridPos.y + 1;
                if (needed > rows) rows = needed;
            }
            return rows;
        }

        internal static int NormalRows(Inventory inv)
        {
            if (inv == null) return 0;
            int height = inv.GetHeight();
            // For the player inventory the result is baseRows capped by the current height, with a
            // minimum of 1; baseRows 6 and height 8 give 6.
            if (IsPlayerInventory(inv) && baseRows > 0) return Math.Max(1, Math.Min(baseRows, height));
            // Once baseRows is known, the same cap applies to any inventory passed in; before
            // setup, the full height counts.
            return baseRows > 0 ? Math.Min(baseRows, height) : height;
        }

        internal static Vector2i FindEmptyNormal(Inventory inv, bool topFirst)
        {
            if (inv == null) return new Vector2i(-1, -1);
            int width = inv.GetWidth();
            int rows = NormalRows(inv);
            // Scans only ordinary rows, each left to right; topFirst goes from row 0 down,
            // otherwise from the last ordinary row up, and a full backpack returns (-1, -1).
            if (topFirst)
            {
                for (int y = 0; y < rows; y++)
                    for (int x = 0; x < width; x++)
                        if (inv.GetItemAt(x, y) == null) return new Vector2i(x, y);
            }
            else
            {
                for (int y = rows - 1; y >= 0; y--)
                    for (int x = 0; x < width; x++)
                        if (inv.GetItemAt(x, y) == null) return new Vector2i(x, y);
            }
            return new Vector2i(-1, -1);
        }

        // Vanilla adding and stacking must never consume permanent equipment slots. Additions to the
        // local player's inventory only use the ordinary rows; other inventories use vanilla's search.
        internal static Vector2i FindEmptyForAddition(Inventory inv, bool topFirst)
        {
            if (IsPlayerInventory(inv)) return FindEmptyNormal(inv, topFirst);
            // Non-player inventories use the game's private FindEmptySlot, looked up by reflection
            // on every call.
            return (Vector2i)AccessTools.Method(typeof(Inventory), "FindEmptySlot", new Type[] { typeof(bool) }).Invoke(inv, new object[] { topFirst });
        }

        internal static int CountNormalFree(Inventory inv)
        {
            if (inv == null) return 0;
            int width = inv.GetWidth();
            int rows = NormalRows(inv);
            int free = 0;
            // Counts only ordinary cells, so reserved cells never add to the reported free space.
            for (int y = 0; y < rows; y++)
                for (int x = 0; x < width; x++)
                    if (inv.GetItemAt(x, y) == null) free++;
            return free;
        }

        internal static int SlotIndexForPosition(Inventory inv, Vector2i pos)
        {
            if (!IsPlayerInventory(inv) || grantedRows <= 0) return -1;
            int normalRows = NormalRows(inv);
            // Example with width 8, six ordinary rows and two granted rows: (2,7) gives yOffset 1
            // and index 1*8+2 = 10, while (3,5) gives a negative offset and -1.
            int yOffset = pos.y - normalRows;
            if (yOffset < 0 || yOffset >= grantedRows) return -1;
            if (pos.x < 0 || pos.x >= inv.GetWidth()) return -1;
            return yOffset * inv.GetWidth() + pos.x;
        }

        internal static bool IsReservedPosition(Inventory inv, Vector2i pos)
        {
            return SlotIndexForPosition(inv, pos) >= 0;
        }

        internal static bool IsEnabledSpecialPosition(Inventory inv, Vector2i pos)
        {
            int index = SlotIndexForPosition(inv, pos);
            // Also requires the slot to be switched on in QoLRules; a disabled slot's cell is
            // still reserved but not special.
            return index >= 0 && QoLRules.IsStandaloneSlotEnabled(index) && index < grantedRows * inv.GetWidth();
        }

        internal static bool IsSpecialItem(ItemDrop.ItemData item)
        {
            Player p = Player.m_localPlayer;
            if (!Active || p == null || item == null) return false;
            Inventory inv = p.GetInventory();
            // Decided by the item's grid position in the local player's inventory, not by its
            // type.
            return inv != null && IsEnabledSpecialPosition(inv, item.m_gridPos);
        }

        internal static bool ItemFitsSlot(ItemDrop.ItemData item, int slotIndex)
        {
            if (item == null || item.m_shared == null) return false;
            // Passes the item type by enum name, together with its food values, so QoLRules
            // decides which items belong in each slot index.
            string itemType = item.m_shared.m_itemType.ToString();
            return QoLRules.ItemFitsStandaloneSlot(slotIndex, itemType, item.m_shared.m_food, item.m_shared.m_foodStamina, item.m_shared.m_foodEitr);
        }

        internal static string SlotLabel(int slotIndex)
        {
            // Indices 0–6 are equipment, 7–9 food and 10 ammo; both 2 and 4 are labelled Utility,
            // and any other index gets an empty label.
            return slotIndex == 0 ? "Head" : slotIndex == 1 ? "Back" : slotIndex == 2 ? "Utility" :
                slotIndex == 3 ? "Chest" : slotIndex == 4 ? "Utility" : slotIndex == 5 ? "Legs" :
                slotIndex == 6 ? "Trinket" : slotIndex == 7 ? "Food\nAlt+Z" : slotIndex == 8 ? "Food\nAlt+X" :
                slotIndex == 9 ? "Food\nAlt+C" : slotIndex == 10 ? "Ammo" : string.Empty;
        }

        internal static bool IsEquipmentSlot(int slotIndex) { return slotIndex >= 0 && slotIndex <= 6; }
        internal static bool IsFoodSlot(int slotIndex) { return slotIndex >= 7 && slotIndex <= 9; }
        internal static bool IsAmmoSlot(int slotIndex) { return slotIndex == 10; }

        internal static ItemDrop.ItemData GetItemInSlot(Player p, int slotIndex)
        {
            // Returns null when the slot lies outside the grant, its cell is empty, or its cell
            // holds an item that does not fit the slot.
            if (!Active || p == null || slotIndex < 0) return null;
            Inventory inv = p.GetInventory();
            if (inv == null) return null;
            Vector2i pos = PositionForSlot(inv, slotIndex);
            if (pos.x < 0 || pos.y < 0) return null;
            ItemDrop.ItemData item = inv.GetItemAt(pos.x, pos.y);
            return item != null && ItemFitsSlot(item, slotIndex) ? item : null;
        }

        // Returns true iff the item is the standalone inventory's extra-utility slot occupant
        internal static bool IsExtraUtilitySlot(ItemDrop.ItemData item)
        {
            Player p = Player.m_localPlayer;
            if (!Active || p == null || item == null) return false;
            Inventory inv = p.GetInventory();
            // Position alone decides; the item need not be equipped or fit the slot.
            return inv != null && SlotIndexForPosition(inv, item.m_gridPos) == 4;
        }

        // Returns true iff item is currently the equipped extra-utility item
        internal static bool IsExtraUtilityEquipped(ItemDrop.ItemData item)
        {
            return item != null && item.m_equipped && IsExtraUtilitySlot(item);
        }

        // Returns the item currently sitting in the extra-utility slot, or null
        internal static ItemDrop.ItemData GetExtraUtility(Player p)
        {
            // Same lookup as GetItemInSlot for index 4, but it also requires setup to have run and
            // rows to be granted.
            if (!Active || p == null || baseRows < 0) return null;
            Inventory inv = p.GetInventory();
            if (inv == null || grantedRows <= 0) return null;
            Vector2i pos = PositionForSlot(inv, 4);
            if (pos.x < 0) return null;
            ItemDrop.ItemData item = inv.GetItemAt(pos.x, pos.y);
            return item != null && ItemFitsSlot(item, 4) ? item : null;
        }

        // Grid position of a reserved slot, or (-1, -1) when the slot is not available.
        internal static Vector2i PositionForSlot(Inventory inv, int slotIndex)
        {
            if (inv == null || slotIndex < 0) return new Vector2i(-1, -1);
            int width = inv.GetWidth();
            // Inverse of SlotIndexForPosition. With width 8 and six ordinary rows, slot 10 gives
            // row 1 and x 2, so (2, 7); any slot past the granted rows returns (-1, -1).
            int row = slotIndex / width;
            if (row >= grantedRows) return new Vector2i(-1, -1);
            int normalRows = NormalRows(inv);
            return new Vector2i(slotIndex % width, normalRows + row);
        }

        // The repair pass that keeps equipped gear projected into the permanent backpack equipment slots. A swap picks up the
        // displaced backpack item before the equipped item lands in that equipment slot.
        internal static void ProjectEquippedIntoTail(Player p)
        {
            if (!Active || p == null || !ReferenceEquals(p, Player.m_localPlayer)) return;
            Inventory inv = p.GetInventory();
            if (inv == null || grantedRows <= 0) return;
            bool changed = false;
            // Only equipment indices 0–6 are projected; food and ammo cells are never filled by
            // this pass.
            for (int slot = 0; slot <= 6; slot++)
            {
                if (!QoLRules.IsStandaloneSlotEnabled(slot)) continue;
                // Finds the equipped item that belongs to this slot, so equipping from anywhere in
                // the grid ends with the item in its reserved cell.
                ItemDrop.ItemData eq = GetEquippedForSlot(inv, slot);
                if (eq == null) continue;
                Vector2i target = PositionForSlot(inv, slot);
                if (target.x < 0) continue;
                // Already in its cell, so there is nothing to swap.
                if (eq.m_gridPos == target) continue;
                Vector2i previous = eq.m_gridPos;
                ItemDrop.ItemData displaced = inv.GetItemAt(target.x, target.y);
                if (displaced != null && !ReferenceEquals(displaced, eq))
                {
                    // Prefer the equipped item's former cell if it was ordinary backpack space.
                    // Falling back to any empty normal cell is safer than refusing the move.
                    if (previous.y < NormalRows(inv) && ReferenceEquals(inv.GetItemAt(previous.x, previous.y), eq))
                        displaced.m_gridPos = previous;
                    else
                    {
                        Vector2i free = FindEmptyNormal(inv, true);
                        // When the backpack is full this slot is skipped and the equipped item
                        // stays where it is.
                        if (free.x < 0) continue;
                        displaced.m_gridPos = free;
                    }
                }
                // Positions are assigned by field rather than through inventory moves; one
                // NotifyInventory at the end covers all slots.
                eq.m_gridPos = target;
                changed = true;
            }
            if (changed) NotifyInventory(inv);
        }

        private static ItemDrop.ItemData GetEquippedForSlot(Inventory inv, int slotIndex)
        {
            if (inv == null) return null;
            // Slot 4 comes only from the tracked extra utility, never from a scan, because a
            // single equipped flag marks both utility items.
            if (slotIndex == 4)
            {
                if (extraUtilityEquipped != null && extraUtilityEquipped.m_equipped && ItemFitsSlot(extraUtilityEquipped, 4))
                    return extraUtilityEquipped;
                return null;
            }
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                // Skipping the extra utility lets the normally equipped utility item map to slot
                // 2; the first fitting equipped item in inventory order wins.
                if (item == null || !item.m_equipped || ReferenceEquals(item, extraUtilityEquipped)) continue;
                if (ItemFitsSlot(item, slotIndex)) return item;
            }
            return null;
        }

        // Move gear from an earlier layout's reserved rows into the new permanent slots. The previous
        // row count comes from the older layout markers or the invrows key. Runs once per character.
        private static void MigratePreviousLayoutIfNeeded(Player p)
        {
            if (!Active || p == null || !ReferenceEquals(p, Player.m_localPlayer)) return;
            Inventory inv = p.GetInventory();
            if (inv == null) return;

            int oldRows = PreviousBackpackRows;
            try
            {
                string migrated;
                // A marker equal to 6 means this layout is already in place; any other value falls
                // through, and migration runs again.
                if (p.TryGetUniqueKeyValue(LayoutMigrationKey, out migrated))
                {
                    int previousVersion;
                    if (int.TryParse(migrated, out previousVersion) && previousVersion == FixedBackpackRows)
                        return; // already migrated to the six-row layout
                }
            }
            catch { }

            try
            {
                string s;
                int stored;
                // The old row count comes from the newest marker found, then the legacy one, then
                // the rows key; values below 1 are ignored, and 4 is used when none qualify.
                if (p.TryGetUniqueKeyValue(PreviousLayoutMigrationKey, out s) && int.TryParse(s, out stored) && stored >= 1)
                    oldRows = stored;
                else if (p.TryGetUniqueKeyValue(LegacyLayoutMigrationKey, out s) && int.TryParse(s, out stored) && stored >= 1)
                    oldRows = stored;
                else if (p.TryGetUniqueKeyValue(RowsKey, out s) && int.TryParse(s, out stored) && stored >= 1)
                    oldRows = stored;
            }
            catch { }

            // Clamped to 1..9 so the old-row arithmetic below stays within a possible grid.
            if (oldRows < 1) oldRows = 1;
            if (oldRows > VanillaRowCeiling) oldRows = VanillaRowCeiling;

            bool changed = false;
            int width = inv.GetWidth();
            int overflow = 0;
            // Old reserved rows lie at or below the new reserved area. Example with width 8 and
            // oldRows 8: old slots 0–7 were on row 8 and slots 8–10 on row 9.
            if (oldRows > FixedBackpackRows)
            {
                // Collect distinct valid items in a deterministic order, evacuate everything else below
                // the ordinary area, assign reserved slots, then either move blockers to the ordinary
                // area or drop them under the player.
                Dictionary<ItemDrop.ItemData, int> preferredGear = new Dictionary<ItemDrop.ItemData, int>();
                for (int i = 0; i <= 10; i++)
                {
                    // Old slot i sat at row oldRows + i / width, column i % width: the same
                    // row-major mapping as PositionForSlot, but from the old base row.
                    int oldY = oldRows + i / width;
                    int oldX = i % width;
                    ItemDrop.ItemData oldItem = inv.GetItemAt(oldX, oldY);
                    // Only items that fit the index they occupied are kept as gear, each recorded
                    // with its old slot index.
                    if (oldItem != null && ItemFitsSlot(oldItem, i) && !preferredGear.ContainsKey(oldItem))
                        preferredGear.Add(oldItem, i);
                }

                // Copied because positions change and drops remove items while the loop runs.
                List<ItemDrop.ItemData> allItems = new List<ItemDrop.ItemData>(inv.GetAllItems());
                for (int i = 0; i < allItems.Count; i++)
                {
                    ItemDrop.ItemData item = allItems[i];
                    // Every item at or below row 6 that was not chosen as gear goes into the
                    // ordinary rows or, when those are full, is dropped; this clears the new
                    // reserved rows before the gear lands there.
                    if (item != null && item.m_gridPos.y >= FixedBackpackRows && !preferredGear.ContainsKey(item))
                    {
                        Vector2i free = FindEmptyNormal(inv, true);
                        if (free.x >= 0) { item.m_gridPos = free; changed = true; }
                        else if (DropOverflowAtFeet(p, inv, item, overflow)) { overflow++; changed = true; }
                    }
                }
                // Each gear item is placed at its index in the new layout; a blocker, which may be
                // another gear item already placed, is moved or dropped first.
                foreach (KeyValuePair<ItemDrop.ItemData, int> assignment in preferredGear)
                {
                    ItemDrop.ItemData item = assignment.Key;
                    // Skips items that were dropped earlier in this pass.
                    if (item == null || !inv.ContainsItem(item)) continue;
                    Vector2i target = PositionForSlot(inv, assignment.Value);
                    if (target.x < 0) continue;
                    ItemDrop.ItemData blocker = inv.GetItemAt(target.x, target.y);
                    if (blocker != null && !ReferenceEquals(blocker, item))
                    {
                        Vector2i free = FindEmptyNormal(inv, true);
                        if (free.x >= 0) { blocker.m_gridPos = free; changed = true; }
                        else if (DropOverflowAtFeet(p, inv, blocker, overflow)) { overflow++; changed = true; }
                    }
                    item.m_gridPos = target;
                    changed = true;
                }
            }
            else if (oldRows < FixedBackpackRows)
            {
                for (int i = 0; i <= 10; i++)
                {
                    int oldY = oldRows + i / width;
                    int oldX = i % width;
                    ItemDrop.ItemData oldItem = inv.GetItemAt(oldX, oldY);
                    if (oldItem != null && ItemFitsSlot(oldItem, i))
                    {
                        Vector2i target = PositionForSlot(inv, i);
                        if (target.x >= 0 && inv.GetItemAt(target.x, target.y) == null)
                        {
                            oldItem.m_gridPos = target;
                            changed = true;
                        }
                    }
                }
            }

            // Height is rechecked after the moves so it tracks the deepest occupied row.
            if (changed) NotifyInventory(inv);
            EnsureHeight(inv);

            // Advance the marker only after all legacy relocation work has completed successfully.
            try { p.AddUniqueKeyValue(LayoutMigrationKey, FixedBackpackRows.ToString()); } catch { }

            // Players are told how many stacks left the inventory; the count only includes drops
            // whose removal succeeded.
            if (overflow > 0)
            {
                try { p.Message(MessageHud.MessageType.Center, "Inventory adjusted to 6x8. " + overflow + " overflow stack(s) were dropped safely at your feet.", 0, null); }
                catch { }
            }
        }

        private static bool DropOverflowAtFeet(Player p, Inventory inv, ItemDrop.ItemData item, int index)
        {
            if (p == null || inv == null || item == null || !inv.ContainsItem(item)) return false;
            try
            {
                // Drops fan out in rows of five: index % 5 - 2 gives -2..2 sideways steps of 0.30,
                // and every five drops move 0.30 further forward. Index 7 lands 0 sideways, 0.30
                // forward and 0.75 up.
                Vector3 spread = p.transform.right * ((index % 5 - 2) * 0.30f);
                Vector3 depth = p.transform.forward * ((index / 5) * 0.30f);
                Vector3 position = p.transform.position + Vector3.up * 0.75f + spread + depth;
                // Remove from the inventory after creating the vanilla drop.
                ItemDrop.DropItem(item, item.m_stack, position, p.transform.rotation);
                // Returns the removal result, so the caller counts only items actually removed.
                return inv.RemoveItem(item);
            }
            catch (Exception ex)
            {
                if (Plugin.Instance != null) Plugin.Instance.LogError("[RHQOL] Could not safely drop inventory migration overflow item: " + ex.Message);
                return false;
            }
        }

        internal static void ReconcileAll(Player p)
        {
            if (!Active || p == null || !ReferenceEquals(p, Player.m_localPlayer)) return;
            Inventory inv = p.GetInventory();
            if (inv == null) return;
            // Out-of-range items are fixed first so the per-slot pass sees their final positions.
            MigrateLegacyRows(inv);

            // For each enabled slot 0–10, a misfitting occupant is moved out and fitting equipment
            // is equipped; food and ammo are left as stored.
            for (int slot = 0; slot <= 10; slot++)
            {
                if (!QoLRules.IsStandaloneSlotEnabled(slot)) continue;
                Vector2i pos = PositionForSlot(inv, slot);
                if (pos.x < 0) continue;
                ItemDrop.ItemData item = inv.GetItemAt(pos.x, pos.y);
                if (item == null) continue;
                // If the backpack is full, the misfit stays in the reserved cell and an error is
                // logged.
                if (!ItemFitsSlot(item, slot)) { MoveInvalidSpecialItemToNormal(inv, item); continue; }

                if (slot == 4) EquipExtraUtility(p, item);
                else if (IsEquipmentSlot(slot))
                {
                    try { if (!p.IsItemEquiped(item)) p.EquipItem(item, false); } catch { }
                }
            }
            // Effects are refreshed and projection runs after the equips, so equipped items
            // sitting elsewhere are moved into their slot cells.
            RefreshExtraUtilityEffects(p);
            ProjectEquippedIntoTail(p);
            StandaloneInventoryUI.MarkDirty();
            CharacterPreview.MarkDirty();
        }

        // Move items that ended up below the active rows into either their fixed slot or the
        // ordinary backpack.
        private static void MigrateLegacyRows(Inventory inv)
        {
            if (inv == null || baseRows < 0) return;
            // The threshold is the full active height, 6 + 2 = 8 in the usual case, so only items
            // at y ≥ 8 are moved.
            int normalRows = baseRows + grantedRows;
            if (normalRows <= 0) return;

            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(inv.GetAllItems());
            bool changed = false;
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item != null && item.m_gridPos.y >= normalRows)
                {
                    // A matching empty reserved slot is tried first, then the first empty ordinary
                    // cell; if neither exists, the item keeps its row.
                    int target = FindOpenSpecialSlot(inv, item);
                    if (target >= 0)
                    {
                        Vector2i pos = PositionForSlot(inv, target);
                        if (pos.x >= 0 && inv.GetItemAt(pos.x, pos.y) == null)
                        {
                            item.m_gridPos = pos;
                            changed = true;
                            continue;
                        }
                    }
                    Vector2i fallback = FindEmptyNormal(inv, true);
                    if (fallback.x >= 0) { item.m_gridPos = fallback; changed = true; }
                    else if (Plugin.Instance != null) Plugin.Instance.LogError("[RHQOL] Legacy inventory item could not be migrated because both the Wren slots and normal backpack are full. The old row was kept so the item cannot be lost.");
                }
            }
            if (changed) NotifyInventory(inv);
        }

        private static int FindOpenSpecialSlot(Inventory inv, ItemDrop.ItemData item)
        {
            if (inv == null || item == null) return -1;
            int preferred = PreferredStorageSlot(item);
            if (preferred >= 0)
            {
                Vector2i preferredPos = PositionForSlot(inv, preferred);
                // A preferred slot must be empty and fit the item; occupied cells are never
                // overwritten.
                if (preferredPos.x >= 0 && inv.GetItemAt(preferredPos.x, preferredPos.y) == null && ItemFitsSlot(item, preferred)) return preferred;
                if (item.m_shared != null && item.m_shared.m_itemType.ToString() == "Utility")
                {
                    // Utility items try the other utility slot when their preferred one is taken.
                    int alternate = preferred == 2 ? 4 : 2;
                    Vector2i alternatePos = PositionForSlot(inv, alternate);
                    if (alternatePos.x >= 0 && inv.GetItemAt(alternatePos.x, alternatePos.y) == null && ItemFitsSlot(item, alternate)) return alternate;
                }
            }
            // Then food slots 7–9 and ammo slot 10; only enabled slots are tried, and the first
            // empty fitting one wins.
            for (int slot = 7; slot <= 10; slot++)
            {
                if (!QoLRules.IsStandaloneSlotEnabled(slot) || !ItemFitsSlot(item, slot)) continue;
                Vector2i pos = PositionForSlot(inv, slot);
                if (pos.x >= 0 && inv.GetItemAt(pos.x, pos.y) == null) return slot;
            }
            return -1;
        }

        private static int PreferredStorageSlot(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return -1;
            // Maps an item type to its dedicated slot; the second utility slot 4 is reached only
            // as an alternate.
            switch (item.m_shared.m_itemType.ToString())
            {
                case "Helmet": return 0;
                case "Shoulder": return 1;
                case "Utility": return 2;
                case "Chest": return 3;
                case "Legs": return 5;
                case "Trinket": return 6;
                default: return -1;
            }
        }

        internal static void ResetKnownInventory(Player p)
        {
            // Records the current items and their owner as the baseline for the next diff.
            knownItemsPlayer = p;
            knownInventoryItems.Clear();
            if (p == null) return;
            Inventory inv = p.GetInventory();
            if (inv == null) return;
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            for (int i = 0; i < all.Count; i++)
                if (all[i] != null) knownInventoryItems.Add(all[i]);
        }

        internal static void OnInventoryChanged(Inventory inv)
        {
            if (!Active || processingInventoryChange || inv == null) return;
            Player p = Player.m_localPlayer;
            // Only the tracked local player's own inventory is diffed; other inventories are
            // ignored.
            if (p == null || !ReferenceEquals(trackedPlayer, p) || !ReferenceEquals(inv, p.GetInventory())) return;
            if (!ReferenceEquals(knownItemsPlayer, p)) { ResetKnownInventory(p); return; }

            List<ItemDrop.ItemData> current = inv.GetAllItems();
            List<ItemDrop.ItemData> added = null;
            // Holds the current items; the known set is replaced with it before auto-equipping, so
            // removed items drop out of the baseline.
            HashSet<ItemDrop.ItemData> seen = new HashSet<ItemDrop.ItemData>();
            for (int i = 0; i < current.Count; i++)
            {
                ItemDrop.ItemData item = current[i];
                if (item == null) continue;
                seen.Add(item);
                if (!knownInventoryItems.Contains(item))
                {
                    if (added == null) added = new List<ItemDrop.ItemData>();
                    added.Add(item);
                }
            }

            knownInventoryItems.Clear();
            foreach (ItemDrop.ItemData item in seen) knownInventoryItems.Add(item);
            // Nothing was added, so there is nothing to auto-equip.
            if (added == null || added.Count == 0) return;

            // The guard stays on while each added item is tried; finally clears it and takes a
            // fresh snapshot, so the positions set here become the new baseline.
            processingInventoryChange = true;
            try
            {
                for (int i = 0; i < added.Count; i++) TryAutoEquipAddedItem(inv, added[i]);
            }
            finally
            {
                processingInventoryChange = false;
                ResetKnownInventory(p);
            }
        }

        internal static void EnsureDedicatedSlotEquipment(Player p)
        {
            if (!Active || p == null || !ReferenceEquals(p, Player.m_localPlayer)) return;
            // Dead players are skipped; if the death check throws, the pass continues.
            try { if (p.IsDead()) return; } catch { }
            Inventory inv = p.GetInventory();
            if (inv == null) return;
            for (int slot = 0; slot <= 6; slot++)
            {
                if (!QoLRules.IsStandaloneSlotEnabled(slot)) continue;
                Vector2i pos = PositionForSlot(inv, slot);
                if (pos.x < 0) continue;
                ItemDrop.ItemData item = inv.GetItemAt(pos.x, pos.y);
                if (item == null || !ItemFitsSlot(item, slot)) continue;
                // Slot 4 uses its own equip path; other slots go through EquipItem, and only when
                // the item is not already equipped.
                if (slot == 4) { if (!IsExtraUtilityEquipped(item)) EquipExtraUtility(p, item); }
                else
                {
                    try { if (!p.IsItemEquiped(item)) p.EquipItem(item, false); } catch { }
                }
            }
        }

        internal static bool TryAutoEquipAddedItem(Inventory inv, ItemDrop.ItemData item)
        {
            if (!Active || inv == null || item == null || item.m_shared == null) return false;
            Player p = Player.m_localPlayer;
            if (p == null || !ReferenceEquals(inv, p.GetInventory()) || !inv.ContainsItem(item)) return false;
            // Already-equipped items are left alone; ProjectEquippedIntoTail handles their
            // placement.
            if (item.m_equipped) return false;

            int slot = FindFreeAutoEquipSlot(inv, item);
            if (slot < 0) return false;
            Vector2i target = PositionForSlot(inv, slot);
            if (target.x < 0) return false;
            ItemDrop.ItemData occupant = inv.GetItemAt(target.x, target.y);
            // If another item occupies the cell, nothing is moved or equipped.
            if (occupant != null && !ReferenceEquals(occupant, item)) return false;

            // Place item into the target slot grid cell exclusively.
            item.m_gridPos = target;
            // Fires the change callback before equipping; when this runs from OnInventoryChanged,
            // the guard keeps that callback from re-entering.
            NotifyInventory(inv);
            if (slot == 4) EquipExtraUtility(p, item);
            else
            {
                // The item has already been placed in its reserved cell, so a failed EquipItem
                // returns false with the item still there.
                try { if (!p.IsItemEquiped(item) && !p.EquipItem(item, false)) return false; }
                catch { return false; }
            }
            // Projection then aligns all equipped gear with its slot cells.
            ProjectEquippedIntoTail(p);
            StandaloneInventoryUI.MarkDirty();
            CharacterPreview.MarkDirty();
            return true;
        }

        private static int FindFreeAutoEquipSlot(Inventory inv, ItemDrop.ItemData item)
        {
            if (inv == null || item == null || item.m_shared == null) return -1;
            string itemType = item.m_shared.m_itemType.ToString();
            int preferred = -1;
            int alternate = -1;
            switch (itemType)
            {
                case "Helmet": preferred = 0; break;
                case "Shoulder": preferred = 1; break;
                // Utility tries slot 2 and then slot 4; every other listed type has one slot, and
                // any unlisted type, such as weapons, food or ammo, is never auto-equipped.
                case "Utility": preferred = 2; alternate = 4; break;
                case "Chest": preferred = 3; break;
                case "Legs": preferred = 5; break;
                case "Trinket": preferred = 6; break;
                default: return -1;
            }
            if (AutoEquipSlotAvailable(inv, item, preferred)) return preferred;
            if (alternate >= 0 && AutoEquipSlotAvailable(inv, item, alternate)) return alternate;
            return -1;
        }

        private static bool AutoEquipSlotAvailable(Inventory inv, ItemDrop.ItemData item, int slot)
        {
            if (slot < 0 || !QoLRules.IsStandaloneSlotEnabled(slot) || !ItemFitsSlot(item, slot)) return false;
            Vector2i target = PositionForSlot(inv, slot);
            if (target.x < 0) return false;
            ItemDrop.ItemData occupant = inv.GetItemAt(target.x, target.y);
            // Available when the cell is empty or already holds this item.
            return occupant == null || ReferenceEquals(occupant, item);
        }

        // One-time login sweep for effective gear already sitting in normal backpack cells. The
        // vanilla inventory delta remains the normal path for later pickups.
        internal static void AutoEquipEligibleBackpackGear(Player p)
        {
            if (!Active || p == null || !ReferenceEquals(p, Player.m_localPlayer)) return;
            Inventory inv = p.GetInventory();
            if (inv == null) return;
            // Copied because positions change during the loop. Only unequipped items in ordinary
            // rows are tried, and each lands only if its slot is free, so the first eligible item
            // of each type in inventory order wins.
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(inv.GetAllItems());
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item != null && !item.m_equipped && item.m_gridPos.y < NormalRows(inv))
                    TryAutoEquipAddedItem(inv, item);
            }
        }

        // After a successful vanilla equip, move the item into its dedicated equipment slot.
        internal static void AfterVanillaEquip(Player p, ItemDrop.ItemData item, bool result)
        {
            // Only successful equips by the local player trigger projection.
            if (!Active || !result || p == null || item == null || !ReferenceEquals(p, Player.m_localPlayer)) return;
            ProjectEquippedIntoTail(p);
            StandaloneInventoryUI.MarkDirty();
            CharacterPreview.MarkDirty();
        }

        private static int PreferredVanillaEquipmentSlot(ItemDrop.ItemData item)
        {
            // Uses the same type-to-slot mapping as PreferredStorageSlot.
            if (item == null || item.m_shared == null) return -1;
            switch (item.m_shared.m_itemType.ToString())
            {
                case "Helmet": return 0;
                case "Shoulder": return 1;
                case "Utility": return 2;
                case "Chest": return 3;
                case "Legs": return 5;
                case "Trinket": return 6;
                default: return -1;
            }
        }

        private static void MoveEquippedItemIntoSlot(Player p, ItemDrop.ItemData item, int slotIndex)
        {
            Inventory inv = p.GetInventory();
            // Swaps the item with the cell's occupant: the occupant is unequipped and takes the
            // item's old position, which may itself be a reserved cell.
            if (inv == null || !inv.ContainsItem(item)) return;
            Vector2i target = PositionForSlot(inv, slotIndex);
            if (target.x < 0) return;
            ItemDrop.ItemData occupant = inv.GetItemAt(target.x, target.y);
            if (ReferenceEquals(occupant, item)) return;
            Vector2i previous = item.m_gridPos;
            if (occupant != null)
            {
                try { p.UnequipItem(occupant, false); } catch { }
                occupant.m_gridPos = previous;
            }
            item.m_gridPos = target;
            NotifyInventory(inv);
        }

        private static void MoveInvalidSpecialItemToNormal(Inventory inv, ItemDrop.ItemData item)
        {
            if (inv == null || item == null) return;
            // Moves the misfit to the first empty ordinary cell from the top; when none exists, it
            // logs an error and leaves the item in place.
            Vector2i free = FindEmptyNormal(inv, true);
            if (free.x < 0)
            {
                if (Plugin.Instance != null) Plugin.Instance.LogError("[RHQOL] A non-matching item is in a reserved inventory slot but the normal backpack is full. It was left in place to avoid item loss.");
                return;
            }
            item.m_gridPos = free;
            NotifyInventory(inv);
        }

        internal static void EquipExtraUtility(Player p, ItemDrop.ItemData item)
        {
            if (!Active || p == null || item == null || !ReferenceEquals(p, Player.m_localPlayer)) return;
            // The item must sit in slot 4's cell and fit that slot.
            if (!IsExtraUtilitySlot(item) || !ItemFitsSlot(item, 4)) return;

            // Only one extra utility is tracked; a previous one just has its flag cleared, without
            // an unequip call.
            if (extraUtilityEquipped != null && !ReferenceEquals(extraUtilityEquipped, item))
                extraUtilityEquipped.m_equipped = false;
            extraUtilityEquipped = item;
            // The flag is set directly instead of through EquipItem, and status effects are
            // rebuilt right after by reflection.
            item.m_equipped = true;
            RefreshExtraUtilityEffects(p);
            NotifyInventory(p.GetInventory());
            CharacterPreview.MarkDirty();
        }

        internal static bool TryHandleExtraUtilityEquip(Humanoid h, ItemDrop.ItemData item, ref bool result)
        {
            Player p = h as Player;
            // Returns false for anything outside slot 4's cell so the caller continues normally;
            // true means the equip was handled here and result was set to true.
            if (!Active || p == null || item == null || !ReferenceEquals(p, Player.m_localPlayer)) return false;
            if (!IsExtraUtilitySlot(item)) return false;
            EquipExtraUtility(p, item);
            result = true;
            return true;
        }

        internal static bool TryHandleExtraUtilityUnequip(Humanoid h, ItemDrop.ItemData item)
        {
            Player p = h as Player;
            if (!Active || p == null || item == null || !ReferenceEquals(p, Player.m_localPlayer)) return false;
            // Handles the tracked item even after it has left slot 4, as well as any item
            // currently in slot 4's cell.
            if (!ReferenceEquals(item, extraUtilityEquipped) && !IsExtraUtilitySlot(item)) return false;
            item.m_equipped = false;
            if (ReferenceEquals(extraUtilityEquipped, item)) extraUtilityEquipped = null;
            RefreshExtraUtilityEffects(p);
            NotifyInventory(p.GetInventory());
            CharacterPreview.MarkDirty();
            return true;
        }

        internal static void BeforeDeath(Player p)
        {
            if (!Active || p == null || !ReferenceEquals(p, Player.m_localPlayer)) return;
            // When the world keeps equipment on death, the extra utility stays equipped; otherwise
            // it is unequipped before death. If the key check throws, the unequip still runs.
            try { if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathKeepEquip)) return; }
            catch { }
            ItemDrop.ItemData item = GetExtraUtility(p);
            if (item != null) TryHandleExtraUtilityUnequip(p, item);
        }

        internal static void RefreshExtraUtilityEffects(Player p)
        {
            if (!Active || p == null) return;
            // Does nothing when the method was not found; exceptions from the call are swallowed.
            try { if (UpdateEquipmentStatusEffectsMethod != null) UpdateEquipmentStatusEffectsMethod.Invoke(p, null); }
            catch { }
        }

        internal static void AddExtraUtilityStatusEffect(Humanoid h)
        {
            Player p = h as Player;
            if (!Active || p == null || !ReferenceEquals(p, Player.m_localPlayer)) return;
            ItemDrop.ItemData item = GetExtraUtility(p);
            // Needs an equipped extra utility that carries an equip status effect.
            if (item == null || !item.m_equipped || item.m_shared == null || item.m_shared.m_equipStatusEffect == null) return;
            try { ((Character)p).GetSEMan().AddStatusEffect(item.m_shared.m_equipStatusEffect); }
            catch { }
        }

        internal static void NotifyInventory(Inventory inv)
        {
            try
            {
                // Fires the inventory's change delegate so listeners refresh after direct
                // grid-position edits; exceptions from listeners are swallowed.
                if (inv != null && inv.m_onChanged != null) inv.m_onChanged();
            }
            catch { }
        }

        internal static void SetRawHeight(Inventory inv, int height)
        {
            if (inv == null || InventoryHeightField == null) return;
            // Sets the height with a floor of 1 but, unlike EnsureHeight, no ceiling.
            try { InventoryHeightField.SetValue(inv, Math.Max(1, height)); } catch { }
        }
    }
}
