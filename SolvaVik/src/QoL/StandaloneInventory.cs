/*
 * Extends the local player's inventory grid with reserved rows below a fixed six-row backpack, and
 * keeps item positions, equipped flags and grid height consistent with that layout. When Tick sees
 * a new local player it sets the base rows, computes the grant and grows the height through
 * reflection. It then migrates an older stored layout once, reconciles the reserved slots and
 * writes the row key back; on later calls it only keeps the height and equips gear already sitting
 * in equipment slots. Reserved slots are numbered left to right from the first row after the
 * normal rows: 0 to 6 are equipment, 7 to 9 food and 10 ammo. Slot 4 holds a second utility item
 * whose equipped flag and status effect are driven here, outside the game's own utility slot.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SolvaVik.QoL
{
    /// <summary>
    /// All state is static and shared by every caller, and it follows one player at a time: the
    /// current local player.
    /// </summary>
    internal static class StandaloneInventory
    {
        /// <summary>
        /// Number of reserved rows asked for; RecalculateGrant may grant fewer when the base rows
        /// leave less room under VanillaRowCeiling.
        /// </summary>
        internal const int RequestedRows = 2;

        /// <summary>
        /// Normal backpack rows every tracked player gets; it is also the value written under
        /// RowsKey and under LayoutMigrationKey once migration has run.
        /// </summary>
        internal const int FixedBackpackRows = 6;

        /// <summary>
        /// Old row count the migration falls back to when none of the older keys holds a usable
        /// value.
        /// </summary>
        internal const int PreviousBackpackRows = 4;
        internal const int RustyBackpackVisibleRows = 4;
        /// <summary>
        /// Per-character marker: a stored value equal to FixedBackpackRows makes
        /// MigratePreviousLayoutIfNeeded return at once, so the migration runs only until this key
        /// has been written.
        /// </summary>
        internal const string LayoutMigrationKey = "rhqol_layout_6x8_r35";
        internal const string PreviousLayoutMigrationKey = "rhqol_layout_4x8_r34";
        internal const string LegacyLayoutMigrationKey = "rhqol_layout_rows";
        /// <summary>
        /// Hard cap on height: EnsureHeight, DesiredHeight, ReadVanillaRows and the migration all
        /// clamp to it.
        /// </summary>
        internal const int VanillaRowCeiling = 9;
        /// <summary>
        /// Key in the player's unique key-value store; the migration may read it as an old row
        /// count before RestoreVanillaRowsKey overwrites it.
        /// </summary>
        internal const string RowsKey = "invrows";
        private const BindingFlags AllInstance = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// The player the layout was set up for; when the local player is a different object, Tick
        /// runs the full setup again.
        /// </summary>
        private static Player trackedPlayer;
        /// <summary>
        /// A value of -1 means no player is set up yet; while it is negative most methods return
        /// early or fall back to the inventory's own height.
        /// </summary>
        private static int baseRows = -1;
        private static int grantedRows;
        private static bool initialized;

        /// <summary>
        /// Item equipped from reserved slot 4; its m_equipped flag is set and cleared directly here
        /// instead of through the game's equip path.
        /// </summary>
        private static ItemDrop.ItemData extraUtilityEquipped;
        /// <summary>
        /// knownInventoryItems describes this player's items; OnInventoryChanged compares the
        /// current list with it by reference to find additions.
        /// </summary>
        private static Player knownItemsPlayer;
        private static readonly HashSet<ItemDrop.ItemData> knownInventoryItems = new HashSet<ItemDrop.ItemData>();
        /// <summary>
        /// Set while OnInventoryChanged auto-equips added items; any call that arrives meanwhile
        /// returns at once.
        /// </summary>
        private static bool processingInventoryChange;

        /// <summary>
        /// Private height field written through reflection; EnsureHeight and SetRawHeight do
        /// nothing if it was not found.
        /// </summary>
        private static readonly System.Reflection.FieldInfo InventoryHeightField =
            AccessTools.Field(typeof(Inventory), "m_height");

        /// <summary>
        /// Private Humanoid method that RefreshExtraUtilityEffects invokes to rebuild equipment
        /// status effects.
        /// </summary>
        private static readonly System.Reflection.MethodInfo UpdateEquipmentStatusEffectsMethod =
            AccessTools.Method(typeof(Humanoid), "UpdateEquipmentStatusEffects");

        internal static bool Active { get { return initialized; } }
        internal static int BaseRows { get { return baseRows; } }
        internal static int GrantedRows { get { return grantedRows; } }

        /// <summary>
        /// Idempotent: only the first call changes state, and Tick calls it itself when needed.
        /// </summary>
        internal static void Initialize()
        {
            if (initialized) return;
            initialized = true;
        }

        internal static void Tick()
        {
            if (!initialized) Initialize();

            Player p = Player.m_localPlayer;
            if (p == null)
            {
                // Clearing all state here makes the next local player count as new, so it goes
                // through the full setup branch below.
                trackedPlayer = null;
                baseRows = -1;
                grantedRows = 0;
                extraUtilityEquipped = null;
                knownItemsPlayer = null;
                knownInventoryItems.Clear();
                StandaloneInventoryUI.Hide();
                return;
            }

            // Order matters: the grant must exist before EnsureHeight, because desired height is
            // base plus grant. Migration must come before RestoreVanillaRowsKey, since it may read
            // RowsKey as the old row count. ResetKnownInventory runs last so items moved during
            // setup are not later seen as new additions.
            if (!object.ReferenceEquals(trackedPlayer, p))
            {
                trackedPlayer = p;
                baseRows = FixedBackpackRows;
                RecalculateGrant();
                EnsureHeight(p.GetInventory());
                MigratePreviousLayoutIfNeeded(p);
                ReconcileAll(p);
                RestoreVanillaRowsKey(p);
                ResetKnownInventory(p);
                StandaloneInventoryUI.MarkDirty();
                return;
            }

            // Same player as before: keep the height and re-equip any fitting items in the
            // equipment slots.
            EnsureHeight(p.GetInventory());
            EnsureDedicatedSlotEquipment(p);
        }

        /// <summary>
        /// Pins tracking to the local player with the fixed base and recomputes the grant; it
        /// neither resizes nor migrates the inventory.
        /// </summary>
        internal static void LearnVanillaRows(Player p, int rows)
        {
            if (p == null || !object.ReferenceEquals(p, Player.m_localPlayer)) return;
            trackedPlayer = p;
            baseRows = FixedBackpackRows;
            RecalculateGrant();
            StandaloneInventoryUI.MarkDirty();
        }

        /// <summary>
        /// Runs the same setup sequence as Tick's new-player branch, except the UI refresh, and
        /// only once the class is Active.
        /// </summary>
        internal static void LearnRowsFromCharacter(Player p)
        {
            if (!Active || p == null || !object.ReferenceEquals(p, Player.m_localPlayer)) return;
            trackedPlayer = p;
            baseRows = FixedBackpackRows;
            RecalculateGrant();
            EnsureHeight(p.GetInventory());
            MigratePreviousLayoutIfNeeded(p);
            ReconcileAll(p);
            RestoreVanillaRowsKey(p);
            ResetKnownInventory(p);
        }


        /// <summary>
        /// Stores FixedBackpackRows as text under RowsKey; any failure in the key store is ignored.
        /// </summary>
        internal static void RestoreVanillaRowsKey(Player p)
        {
            if (!Active || p == null || !object.ReferenceEquals(p, Player.m_localPlayer)) return;
            try { p.AddUniqueKeyValue(RowsKey, FixedBackpackRows.ToString()); } catch { }
        }
        /// <summary>
        /// Reads RowsKey and clamps the result to 1 through 9: "12" gives 9 and "0" gives 1, while
        /// a missing or non-numeric value gives -1.
        /// </summary>
        private static int ReadVanillaRows(Player p)
        {
            if (p == null) return -1;
            try
            {
                if (p.TryGetUniqueKeyValue(RowsKey, out string value)
                    && int.TryParse(value, out int rows))
                    return Math.Max(1, Math.Min(VanillaRowCeiling, rows));
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// The grant is min(RequestedRows, ceiling minus base), never negative. With base 6 there
        /// is room for 9 - 6 = 3 rows, so the grant is 2; with base 8 only 1 fits and a verbose
        /// note is logged.
        /// </summary>
        private static void RecalculateGrant()
        {
            if (baseRows < 0) { grantedRows = 0; return; }
            int maximumVisibleRows = VanillaRowCeiling - baseRows;
            if (maximumVisibleRows < 0) maximumVisibleRows = 0;
            grantedRows = Math.Min(RequestedRows, maximumVisibleRows);
            if (grantedRows < RequestedRows && Plugin.Instance != null)
                Plugin.Instance.LogVerbose(
                    "Standalone inventory: vanilla rows leave room for only " + grantedRows +
                    " of " + RequestedRows + " reserved rows.");
        }

        /// <summary>
        /// While inactive or untracked it returns the current height, so callers see no change;
        /// otherwise base plus grant, capped: 6 + 2 = 8.
        /// </summary>
        internal static int DesiredHeight(Inventory inv)
        {
            if (!Active || inv == null || baseRows < 0)
                return inv != null ? inv.GetHeight() : 0;
            return Math.Min(VanillaRowCeiling, baseRows + grantedRows);
        }

        /// <summary>
        /// Reference comparison, so only the local player's own inventory object counts, never a
        /// copy or another container.
        /// </summary>
        internal static bool IsPlayerInventory(Inventory inv)
        {
            Player p = Player.m_localPlayer;
            return Active && p != null && inv != null && object.ReferenceEquals(inv, p.GetInventory());
        }

        /// <summary>
        /// Never shrinks below the lowest occupied row. For example, desired height 8 with an item
        /// at y = 8 gives occupied 9, so the target is 9 and the item stays inside the grid. The
        /// field is written only when the height actually differs.
        /// </summary>
        internal static void EnsureHeight(Inventory inv)
        {
            if (!IsPlayerInventory(inv) || InventoryHeightField == null || baseRows < 0) return;
            int desired = DesiredHeight(inv);
            int occupied = OccupiedRows(inv);
            int target = Math.Max(desired, occupied);
            if (target > VanillaRowCeiling) target = VanillaRowCeiling;
            if (inv.GetHeight() == target) return;
            try { InventoryHeightField.SetValue(inv, target); } catch { }
        }

        /// <summary>
        /// Height needed to hold every item, which is the largest y plus 1; an empty inventory
        /// gives 0.
        /// </summary>
        internal static int OccupiedRows(Inventory inv)
        {
            if (inv == null) return 0;
            int occupied = 0;
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item == null) continue;
                int requiredHeight = item.m_gridPos.y + 1;
                if (requiredHeight > occupied) occupied = requiredHeight;
            }
            return occupied;
        }

        /// <summary>
        /// For the player's inventory this is min(base, height) with a floor of 1, so height 8
        /// gives 6 normal rows. Other inventories get the same cap without the floor while a base
        /// is known, and their full height otherwise.
        /// </summary>
        internal static int NormalRows(Inventory inv)
        {
            if (inv == null) return 0;
            int height = inv.GetHeight();
            if (IsPlayerInventory(inv) && baseRows > 0)
                return Math.Max(1, Math.Min(baseRows, height));
            return baseRows > 0 ? Math.Min(baseRows, height) : height;
        }

        /// <summary>
        /// Scans normal rows only, left to right within each row; topFirst chooses whether rows go
        /// top-down or bottom-up. Returns (-1,-1) when every normal cell is taken.
        /// </summary>
        internal static Vector2i FindEmptyNormal(Inventory inv, bool topFirst)
        {
            if (inv == null) return new Vector2i(-1, -1);
            int width = inv.GetWidth();
            int normalRows = NormalRows(inv);
            if (topFirst)
            {
                for (int y = 0; y < normalRows; y++)
                    for (int x = 0; x < width; x++)
                        if (inv.GetItemAt(x, y) == null) return new Vector2i(x, y);
            }
            else
            {
                for (int y = normalRows - 1; y >= 0; y--)
                    for (int x = 0; x < width; x++)
                        if (inv.GetItemAt(x, y) == null) return new Vector2i(x, y);
            }
            return new Vector2i(-1, -1);
        }

        /// <summary>
        /// New items for the player never land in reserved rows; other inventories use the game's
        /// private FindEmptySlot, looked up by reflection on each call.
        /// </summary>
        internal static Vector2i FindEmptyForAddition(Inventory inv, bool topFirst)
        {
            if (IsPlayerInventory(inv)) return FindEmptyNormal(inv, topFirst);
            MethodInfo find = AccessTools.Method(typeof(Inventory), "FindEmptySlot", new Type[] { typeof(bool) });
            return (Vector2i)find.Invoke(inv, new object[] { topFirst });
        }

        /// <summary>
        /// Counts empty cells in the normal rows only: with 6 rows of width 8 the result is at most
        /// 48.
        /// </summary>
        internal static int CountNormalFree(Inventory inv)
        {
            if (inv == null) return 0;
            int width = inv.GetWidth();
            int normalRows = NormalRows(inv);
            int free = 0;
            for (int y = 0; y < normalRows; y++)
                for (int x = 0; x < width; x++)
                    if (inv.GetItemAt(x, y) == null) free++;
            return free;
        }
        /// <summary>
        /// Maps a grid cell to a reserved slot index. With width 8 and base 6, cell (2,7) has local
        /// row 1 and gives 1*8+2 = 10; any cell in rows 0 to 5 gives -1.
        /// </summary>
        internal static int SlotIndexForPosition(Inventory inv, Vector2i pos)
        {
            if (!IsPlayerInventory(inv) || grantedRows <= 0) return -1;
            int normalRows = NormalRows(inv);
            int localRow = pos.y - normalRows;
            if (localRow < 0 || localRow >= grantedRows) return -1;
            if (pos.x < 0 || pos.x >= inv.GetWidth()) return -1;
            return localRow * inv.GetWidth() + pos.x;
        }

        internal static bool IsReservedPosition(Inventory inv, Vector2i pos) { return SlotIndexForPosition(inv, pos) >= 0; }
        /// <summary>
        /// The slot must be switched on in QoLRules and lie inside the granted rows.
        /// </summary>
        internal static bool IsEnabledSpecialPosition(Inventory inv, Vector2i pos)
        {
            int slot = SlotIndexForPosition(inv, pos);
            return slot >= 0 && QoLRules.IsStandaloneSlotEnabled(slot) && slot < grantedRows * inv.GetWidth();
        }

        /// <summary>
        /// Decided by grid position alone, not by item type.
        /// </summary>
        internal static bool IsSpecialItem(ItemDrop.ItemData item)
        {
            Player p = Player.m_localPlayer;
            if (!Active || p == null || item == null) return false;
            Inventory inv = p.GetInventory();
            return inv != null && IsEnabledSpecialPosition(inv, item.m_gridPos);
        }

        /// <summary>
        /// Passes the item type name and its food values to QoLRules; returns false when shared
        /// data is missing.
        /// </summary>
        internal static bool ItemFitsSlot(ItemDrop.ItemData item, int slotIndex)
        {
            if (item == null || item.m_shared == null) return false;
            string type = item.m_shared.m_itemType.ToString();
            return QoLRules.ItemFitsStandaloneSlot(
                slotIndex, type, item.m_shared.m_food, item.m_shared.m_foodStamina,
                item.m_shared.m_foodEitr);
        }

        /// <summary>
        /// The newline splits a label into two lines; any index outside 0 to 10 gets an empty
        /// label.
        /// </summary>
        internal static string SlotLabel(int slotIndex)
        {
            switch (slotIndex)
            {
                case 0: return "Head";
                case 1: return "Back";
                case 2: return "Utility";
                case 3: return "Chest";
                case 4: return "Utility";
                case 5: return "Legs";
                case 6: return "Trinket";
                case 7: return "Food\nAlt+Z";
                case 8: return "Food\nAlt+X";
                case 9: return "Food\nAlt+C";
                case 10: return "Ammo";
                default: return "";
            }
        }

        /// <summary>
        /// Equipment covers 0 to 6, food 7 to 9 and ammo 10, matching the slot loops below.
        /// </summary>
        internal static bool IsEquipmentSlot(int slotIndex) { return slotIndex >= 0 && slotIndex <= 6; }
        internal static bool IsFoodSlot(int slotIndex) { return slotIndex >= 7 && slotIndex <= 9; }
        internal static bool IsAmmoSlot(int slotIndex) { return slotIndex == 10; }

        /// <summary>
        /// An item in the slot's cell that does not fit the slot yields null, so a misplaced item
        /// is never reported as the slot's content.
        /// </summary>
        internal static ItemDrop.ItemData GetItemInSlot(Player p, int slotIndex)
        {
            if (!Active || p == null || slotIndex < 0) return null;
            Inventory inv = p.GetInventory();
            if (inv == null) return null;
            Vector2i position = PositionForSlot(inv, slotIndex);
            if (position.x < 0 || position.y < 0) return null;
            ItemDrop.ItemData item = inv.GetItemAt(position.x, position.y);
            if (item == null || !ItemFitsSlot(item, slotIndex)) return null;
            return item;
        }

        /// <summary>
        /// True only for an item whose cell maps to reserved slot 4, whatever its type.
        /// </summary>
        internal static bool IsExtraUtilitySlot(ItemDrop.ItemData item)
        {
            Player p = Player.m_localPlayer;
            if (!Active || p == null || item == null) return false;
            Inventory inv = p.GetInventory();
            return inv != null && SlotIndexForPosition(inv, item.m_gridPos) == 4;
        }

        internal static bool IsExtraUtilityEquipped(ItemDrop.ItemData item)
        {
            return item != null && item.m_equipped && IsExtraUtilitySlot(item);
        }

        /// <summary>
        /// Returns the fitting item in slot 4 whether or not it is equipped; null when no rows are
        /// granted or the cell is empty.
        /// </summary>
        internal static ItemDrop.ItemData GetExtraUtility(Player p)
        {
            if (!Active || p == null || baseRows < 0) return null;
            Inventory inv = p.GetInventory();
            if (inv == null || grantedRows <= 0) return null;
            Vector2i pos = PositionForSlot(inv, 4);
            if (pos.x < 0) return null;
            ItemDrop.ItemData item = inv.GetItemAt(pos.x, pos.y);
            if (item == null || !ItemFitsSlot(item, 4)) return null;
            return item;
        }

        /// <summary>
        /// Inverse of SlotIndexForPosition: with width 8, slot 10 is column 2 of local row 1, so
        /// (2, 6+1) = (2,7). A local row beyond the grant gives (-1,-1); with one granted row, slot
        /// 9 falls in local row 1 and is rejected.
        /// </summary>
        internal static Vector2i PositionForSlot(Inventory inv, int slotIndex)
        {
            if (inv == null || slotIndex < 0) return new Vector2i(-1, -1);
            int width = inv.GetWidth();
            int localRow = slotIndex / width;
            if (localRow >= grantedRows) return new Vector2i(-1, -1);
            int normalRows = NormalRows(inv);
            return new Vector2i(slotIndex % width, normalRows + localRow);
        }

        /// <summary>
        /// Moves each equipped item for slots 0 to 6 into its reserved cell. An occupant swaps into
        /// the item's old cell when that cell is a normal row still holding the item; otherwise it
        /// takes the first free normal cell. If no normal cell is free, that slot is skipped so two
        /// items never share a cell. One change notice is sent at the end.
        /// </summary>
        internal static void ProjectEquippedIntoTail(Player p)
        {
            if (!Active || p == null || !object.ReferenceEquals(p, Player.m_localPlayer)) return;
            Inventory inv = p.GetInventory();
            if (inv == null || grantedRows <= 0) return;
            bool changed = false;
            for (int slot = 0; slot <= 6; slot++)
            {
                if (!QoLRules.IsStandaloneSlotEnabled(slot)) continue;
                ItemDrop.ItemData item = GetEquippedForSlot(inv, slot);
                if (item == null) continue;
                Vector2i target = PositionForSlot(inv, slot);
                if (target.x < 0 || item.m_gridPos == target) continue;
                Vector2i oldPos = item.m_gridPos;
                ItemDrop.ItemData occupant = inv.GetItemAt(target.x, target.y);
                if (occupant != null && !ReferenceEquals(occupant, item))
                {
                    if (oldPos.y < NormalRows(inv) && ReferenceEquals(inv.GetItemAt(oldPos.x, oldPos.y), item))
                        occupant.m_gridPos = oldPos;
                    else
                    {
                        Vector2i replacement = FindEmptyNormal(inv, true);
                        if (replacement.x < 0) continue;
                        occupant.m_gridPos = replacement;
                    }
                }
                item.m_gridPos = target;
                changed = true;
            }
            if (changed) NotifyInventory(inv);
        }

        /// <summary>
        /// Slot 4 reports only the tracked extra utility. Other slots skip that item, so it is
        /// never reported for slot 2 as well. The first equipped fitting item in inventory order
        /// wins.
        /// </summary>
        private static ItemDrop.ItemData GetEquippedForSlot(Inventory inv, int slotIndex)
        {
            if (inv == null) return null;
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
                if (item == null || !item.m_equipped || ReferenceEquals(item, extraUtilityEquipped)) continue;
                if (ItemFitsSlot(item, slotIndex)) return item;
            }
            return null;
        }

        private static void MigratePreviousLayoutIfNeeded(Player p)
        {
            if (!Active || p == null || !object.ReferenceEquals(p, Player.m_localPlayer)) return;
            Inventory inv = p.GetInventory();
            if (inv == null) return;

            try
            {
                // An already-stored marker equal to FixedBackpackRows means this character was
                // migrated before.
                if (p.TryGetUniqueKeyValue(LayoutMigrationKey, out string value)
                    && int.TryParse(value, out int current)
                    && current == FixedBackpackRows)
                    return;
            }
            catch { }

            // The old row count comes from the first key that holds a value of 1 or more: previous
            // layout, legacy, then RowsKey. It defaults to 4 and is clamped to 1 through 9.
            int previousRows = PreviousBackpackRows;
            try
            {
                if (p.TryGetUniqueKeyValue(PreviousLayoutMigrationKey, out string prev)
                    && int.TryParse(prev, out int value) && value >= 1)
                    previousRows = value;
                else if (p.TryGetUniqueKeyValue(LegacyLayoutMigrationKey, out prev)
                    && int.TryParse(prev, out value) && value >= 1)
                    previousRows = value;
                else if (p.TryGetUniqueKeyValue(RowsKey, out prev)
                    && int.TryParse(prev, out value) && value >= 1)
                    previousRows = value;
            }
            catch { }
            if (previousRows < 1) previousRows = 1;
            if (previousRows > VanillaRowCeiling) previousRows = VanillaRowCeiling;

            bool changed = false;
            int overflowedStacks = 0;
            int width = inv.GetWidth();
            // Old layout taller than 6 rows, for example 7: old reserved cells started at row 7.
            // Items fitting their old slot are remembered; every other item at row 6 or below
            // moves to a free normal cell or is dropped at the feet, and then the remembered items
            // move to their new reserved cells.
            if (previousRows > FixedBackpackRows)
            {
                Dictionary<ItemDrop.ItemData, int> oldReserved = new Dictionary<ItemDrop.ItemData, int>();
                for (int oldSlot = 0; oldSlot <= 10; oldSlot++)
                {
                    int oldRow = previousRows + oldSlot / width;
                    int oldColumn = oldSlot % width;
                    ItemDrop.ItemData old = inv.GetItemAt(oldColumn, oldRow);
                    // The key check keeps one item from being recorded for two old slots.
                    if (old != null && ItemFitsSlot(old, oldSlot) && !oldReserved.ContainsKey(old))
                        oldReserved.Add(old, oldSlot);
                }

                // Copied because dropping an item removes it from the live item list during the
                // loop.
                List<ItemDrop.ItemData> shrinkSnapshot = new List<ItemDrop.ItemData>(inv.GetAllItems());
                for (int i = 0; i < shrinkSnapshot.Count; i++)
                {
                    ItemDrop.ItemData item = shrinkSnapshot[i];
                    if (item == null || item.m_gridPos.y < FixedBackpackRows || oldReserved.ContainsKey(item)) continue;
                    Vector2i spare = FindEmptyNormal(inv, true);
                    if (spare.x >= 0) { item.m_gridPos = spare; changed = true; }
                    else if (DropOverflowAtFeet(p, inv, item, overflowedStacks))
                    {
                        overflowedStacks++;
                        changed = true;
                    }
                }

                foreach (KeyValuePair<ItemDrop.ItemData, int> entry in oldReserved)
                {
                    ItemDrop.ItemData item = entry.Key;
                    // Skips items dropped in the pass above.
                    if (item == null || !inv.ContainsItem(item)) continue;
                    Vector2i newPos = PositionForSlot(inv, entry.Value);
                    if (newPos.x < 0) continue;
                    ItemDrop.ItemData occupant = inv.GetItemAt(newPos.x, newPos.y);
                    if (occupant != null && !ReferenceEquals(occupant, item))
                    {
                        Vector2i spare = FindEmptyNormal(inv, true);
                        if (spare.x >= 0)
                        {
                            occupant.m_gridPos = spare;
                            changed = true;
                        }
                        else if (DropOverflowAtFeet(p, inv, occupant, overflowedStacks))
                        {
                            overflowedStacks++;
                            changed = true;
                        }
                    }
                    item.m_gridPos = newPos;
                    changed = true;
                }
            }
            else if (previousRows < FixedBackpackRows)
            {
                for (int slot = 0; slot <= 10; slot++)
                {
                    int row = previousRows + slot / width;
                    int col = slot % width;
                    ItemDrop.ItemData item = inv.GetItemAt(col, row);
                    if (item == null || !ItemFitsSlot(item, slot)) continue;
                    Vector2i newPos = PositionForSlot(inv, slot);
                    if (newPos.x >= 0 && inv.GetItemAt(newPos.x, newPos.y) == null)
                    {
                        item.m_gridPos = newPos;
                        changed = true;
                    }
                }
            }

            // After a single notice, the height is grown to cover anything still low, and the
            // marker is written so later calls return early.
            if (changed) NotifyInventory(inv);
            EnsureHeight(inv);
            try { p.AddUniqueKeyValue(LayoutMigrationKey, FixedBackpackRows.ToString()); } catch { }

            // The player is told only when at least one stack was dropped.
            if (overflowedStacks <= 0) return;
            try
            {
                p.Message(MessageHud.MessageType.Center,
                    "Inventory adjusted to 6x8. " + overflowedStacks +
                    " overflow stack(s) were dropped safely at your feet.");
            }
            catch { }
        }

        /// <summary>
        /// Spreads drops in rows of five: index modulo 5 picks a sideways offset from -0.6 to +0.6
        /// in steps of 0.3, and index / 5 steps forward by 0.3. Index 0 lands 0.6 to the left;
        /// index 7 is centred and 0.3 forward; all drops start 0.75 up. Drops the whole stack and
        /// returns the result of RemoveItem, or false with a log on an exception.
        /// </summary>
        private static bool DropOverflowAtFeet(Player p, Inventory inv, ItemDrop.ItemData item, int index)
        {
            if (p == null || inv == null || item == null || !inv.ContainsItem(item)) return false;
            try
            {
                Vector3 side = p.transform.right * (((index % 5) - 2) * 0.3f);
                Vector3 forwardStep = p.transform.forward * ((index / 5) * 0.3f);
                Vector3 position = p.transform.position + Vector3.up * 0.75f + side + forwardStep;
                ItemDrop.DropItem(item, item.m_stack, position, p.transform.rotation);
                return inv.RemoveItem(item);
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null)
                    Plugin.Instance.LogError("[RHQOL] Could not safely drop inventory migration overflow item: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Validates every enabled reserved slot, then rebuilds effects and projects equipped items
        /// so the slots show what is worn.
        /// </summary>
        internal static void ReconcileAll(Player p)
        {
            if (!Active || p == null || !object.ReferenceEquals(p, Player.m_localPlayer)) return;
            Inventory inv = p.GetInventory();
            if (inv == null) return;

            // Items below the active rows are pulled up first, so the slot pass sees them.
            MigrateLegacyRows(inv);

            // A misfit moves to a normal cell. Slot 4 goes through EquipExtraUtility, and other
            // equipment slots through the game's EquipItem. Food and ammo slots are only
            // validated.
            for (int slot = 0; slot <= 10; slot++)
            {
                if (!QoLRules.IsStandaloneSlotEnabled(slot)) continue;
                Vector2i pos = PositionForSlot(inv, slot);
                if (pos.x < 0) continue;
                ItemDrop.ItemData item = inv.GetItemAt(pos.x, pos.y);
                if (item == null) continue;
                if (!ItemFitsSlot(item, slot))
                {
                    MoveInvalidSpecialItemToNormal(inv, item);
                    continue;
                }
                if (slot == 4)
                {
                    // Vanilla may reset loaded equipped flags during startup. Re-apply this parallel focus
                    // without unequipping the normal vanilla paper doll.
                    EquipExtraUtility(p, item);
                }
                else if (IsEquipmentSlot(slot))
                {
                    try { if (!p.IsItemEquiped(item)) p.EquipItem(item, false); } catch { }
                }
            }

            RefreshExtraUtilityEffects(p);
            ProjectEquippedIntoTail(p);
            StandaloneInventoryUI.MarkDirty();
            CharacterPreview.MarkDirty();
        }

        // Defensive migration for rare layout regressions. Only items below the
        // active rows are moved; inventories without such items are a no-op.
        private static void MigrateLegacyRows(Inventory inv)
        {
            // Active rows are base plus grant, 6 + 2 = 8, so any item at row 8 or lower is
            // handled.
            if (inv == null || baseRows < 0) return;
            int activeRows = baseRows + grantedRows;
            if (activeRows <= 0) return;

            // Copied so position changes cannot disturb the loop over the item list.
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(inv.GetAllItems());
            bool moved = false;
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item == null || item.m_gridPos.y < activeRows) continue;

                // Prefers an open matching reserved slot, then the first free normal cell; with
                // neither, the item keeps its row and an error is logged.
                int preferredSlot = FindOpenSpecialSlot(inv, item);
                if (preferredSlot >= 0)
                {
                    Vector2i slotPos = PositionForSlot(inv, preferredSlot);
                    if (slotPos.x >= 0 && inv.GetItemAt(slotPos.x, slotPos.y) == null)
                    {
                        item.m_gridPos = slotPos;
                        moved = true;
                        continue;
                    }
                }

                Vector2i normal = FindEmptyNormal(inv, true);
                if (normal.x >= 0)
                {
                    item.m_gridPos = normal;
                    moved = true;
                }
                else if (Plugin.Instance != null)
                {
                    Plugin.Instance.LogError("[RHQOL] Legacy inventory item could not be migrated because both the Rusty slots and normal backpack are full. The old row was kept so the item cannot be lost.");
                }
            }
            if (moved) NotifyInventory(inv);
        }

        /// <summary>
        /// Equipment tries its preferred slot. A Utility item falls back to the other utility slot,
        /// which is 4 because the preferred slot is 2. Anything else takes the first enabled,
        /// empty, fitting slot from 7 to 10.
        /// </summary>
        private static int FindOpenSpecialSlot(Inventory inv, ItemDrop.ItemData item)
        {
            if (inv == null || item == null) return -1;

            int preferred = PreferredStorageSlot(item);
            if (preferred >= 0)
            {
                Vector2i pos = PositionForSlot(inv, preferred);
                if (pos.x >= 0 && inv.GetItemAt(pos.x, pos.y) == null && ItemFitsSlot(item, preferred)) return preferred;
                if (item.m_shared != null && item.m_shared.m_itemType.ToString() == "Utility")
                {
                    int alternate = preferred == 2 ? 4 : 2;
                    Vector2i alternatePos = PositionForSlot(inv, alternate);
                    if (alternatePos.x >= 0 && inv.GetItemAt(alternatePos.x, alternatePos.y) == null && ItemFitsSlot(item, alternate))
                        return alternate;
                }
            }
            for (int slot = 7; slot <= 10; slot++)
            {
                if (!QoLRules.IsStandaloneSlotEnabled(slot) || !ItemFitsSlot(item, slot)) continue;
                Vector2i pos = PositionForSlot(inv, slot);
                if (pos.x >= 0 && inv.GetItemAt(pos.x, pos.y) == null) return slot;
            }
            return -1;
        }

        /// <summary>
        /// Maps an equipment type name to its primary reserved slot; slot 4 is reached only as the
        /// utility alternate.
        /// </summary>
        private static int PreferredStorageSlot(ItemDrop.ItemData item)
        {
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

        /// <summary>
        /// Replaces the snapshot with the player's current items; a null player leaves it empty.
        /// </summary>
        internal static void ResetKnownInventory(Player p)
        {
            knownItemsPlayer = p;
            knownInventoryItems.Clear();
            if (p == null) return;
            Inventory inv = p.GetInventory();
            if (inv == null) return;
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
                if (items[i] != null) knownInventoryItems.Add(items[i]);
        }

        /// <summary>
        /// Acts only on the tracked local player's own inventory. The first call after a player
        /// switch just takes a snapshot. Items are compared by reference, so a stack that only
        /// changes count is not new.
        /// </summary>
        internal static void OnInventoryChanged(Inventory inv)
        {
            if (!Active || processingInventoryChange || inv == null) return;
            Player p = Player.m_localPlayer;
            if (p == null || !object.ReferenceEquals(trackedPlayer, p) || !object.ReferenceEquals(inv, p.GetInventory())) return;
            if (!object.ReferenceEquals(knownItemsPlayer, p)) { ResetKnownInventory(p); return; }

            List<ItemDrop.ItemData> current = inv.GetAllItems();
            List<ItemDrop.ItemData> added = null;
            HashSet<ItemDrop.ItemData> currentSet = new HashSet<ItemDrop.ItemData>();
            for (int i = 0; i < current.Count; i++)
            {
                ItemDrop.ItemData item = current[i];
                if (item == null) continue;
                currentSet.Add(item);
                if (!knownInventoryItems.Contains(item))
                {
                    if (added == null) added = new List<ItemDrop.ItemData>();
                    added.Add(item);
                }
            }

            // The snapshot is replaced before auto-equip runs, so items removed since the last
            // call are forgotten.
            knownInventoryItems.Clear();
            foreach (ItemDrop.ItemData item in currentSet) knownInventoryItems.Add(item);
            if (added == null || added.Count == 0) return;

            processingInventoryChange = true;
            try
            {
                for (int i = 0; i < added.Count; i++) TryAutoEquipAddedItem(inv, added[i]);
            }
            finally
            {
                processingInventoryChange = false;
                // Taken again after auto-equip so the snapshot matches the inventory as it now
                // stands.
                ResetKnownInventory(p);
            }
        }

        /// <summary>
        /// Skipped while the player is dead. Re-equips every fitting item in an enabled equipment
        /// slot; slot 4 goes through EquipExtraUtility.
        /// </summary>
        internal static void EnsureDedicatedSlotEquipment(Player p)
        {
            if (!Active || p == null || !object.ReferenceEquals(p, Player.m_localPlayer)) return;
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
                if (slot == 4)
                {
                    if (!IsExtraUtilityEquipped(item)) EquipExtraUtility(p, item);
                }
                else
                {
                    try { if (!p.IsItemEquiped(item)) p.EquipItem(item, false); } catch { }
                }
            }
        }

        /// <summary>
        /// Returns false while NearbyCraftingPreparation.Preparing is set, for items outside the
        /// local inventory or already equipped, or when no matching slot is free. The item is moved
        /// before equipping, and it stays in the reserved cell even if EquipItem then fails.
        /// </summary>
        internal static bool TryAutoEquipAddedItem(Inventory inv, ItemDrop.ItemData item)
        {
            if (NearbyCraftingPreparation.Preparing) return false;
            if (!Active || inv == null || item == null || item.m_shared == null) return false;
            Player p = Player.m_localPlayer;
            if (p == null || !object.ReferenceEquals(inv, p.GetInventory()) || !inv.ContainsItem(item)) return false;
            if (item.m_equipped) return false;

            int slot = FindFreeAutoEquipSlot(inv, item);
            if (slot < 0) return false;
            Vector2i target = PositionForSlot(inv, slot);
            if (target.x < 0) return false;
            ItemDrop.ItemData occupant = inv.GetItemAt(target.x, target.y);
            if (occupant != null && !ReferenceEquals(occupant, item)) return false;

            item.m_gridPos = target;
            NotifyInventory(inv);

            // Slot 4 must already hold the item, because EquipExtraUtility checks the item's cell.
            if (slot == 4)
            {
                EquipExtraUtility(p, item);
            }
            else
            {
                try
                {
                    if (!p.IsItemEquiped(item) && !p.EquipItem(item, false))
                        return false;
                }
                catch { return false; }
            }
            ProjectEquippedIntoTail(p);
            StandaloneInventoryUI.MarkDirty();
            CharacterPreview.MarkDirty();
            return true;
        }

        /// <summary>
        /// Utility tries slot 2 and then 4; each other equipment type has one slot; non-equipment
        /// types return -1.
        /// </summary>
        private static int FindFreeAutoEquipSlot(Inventory inv, ItemDrop.ItemData item)
        {
            if (inv == null || item == null || item.m_shared == null) return -1;
            string type = item.m_shared.m_itemType.ToString();
            int primary = -1;
            int secondary = -1;

            switch (type)
            {
                case "Helmet": primary = 0; break;
                case "Shoulder": primary = 1; break;
                case "Utility": primary = 2; secondary = 4; break;
                case "Chest": primary = 3; break;
                case "Legs": primary = 5; break;
                case "Trinket": primary = 6; break;
                default: return -1;
            }

            if (AutoEquipSlotAvailable(inv, item, primary)) return primary;
            if (secondary >= 0 && AutoEquipSlotAvailable(inv, item, secondary)) return secondary;
            return -1;
        }

        /// <summary>
        /// A slot is available when enabled, fitting and granted, and its cell is empty or already
        /// holds this item.
        /// </summary>
        private static bool AutoEquipSlotAvailable(Inventory inv, ItemDrop.ItemData item, int slot)
        {
            if (slot < 0 || !QoLRules.IsStandaloneSlotEnabled(slot) || !ItemFitsSlot(item, slot)) return false;
            Vector2i target = PositionForSlot(inv, slot);
            if (target.x < 0) return false;
            ItemDrop.ItemData occupant = inv.GetItemAt(target.x, target.y);
            return occupant == null || ReferenceEquals(occupant, item);
        }

        /// <summary>
        /// Copied because each attempt can move items; items already in reserved rows or already
        /// equipped are skipped.
        /// </summary>
        internal static void AutoEquipEligibleBackpackGear(Player p)
        {
            if (!Active || p == null || !object.ReferenceEquals(p, Player.m_localPlayer)) return;
            Inventory inv = p.GetInventory();
            if (inv == null) return;
            List<ItemDrop.ItemData> snapshot = new List<ItemDrop.ItemData>(inv.GetAllItems());
            for (int i = 0; i < snapshot.Count; i++)
            {
                ItemDrop.ItemData item = snapshot[i];
                if (item == null || item.m_equipped) continue;
                if (item.m_gridPos.y >= NormalRows(inv)) continue;
                TryAutoEquipAddedItem(inv, item);
            }
        }

        /// <summary>
        /// After a successful equip by the game, equipped items are projected into their reserved
        /// cells again.
        /// </summary>
        internal static void AfterVanillaEquip(Player p, ItemDrop.ItemData item, bool result)
        {
            if (!Active || !result || p == null || item == null || !object.ReferenceEquals(p, Player.m_localPlayer)) return;
            ProjectEquippedIntoTail(p);
            StandaloneInventoryUI.MarkDirty();
            CharacterPreview.MarkDirty();
        }


        /// <summary>
        /// Same type-to-slot mapping as PreferredStorageSlot.
        /// </summary>
        private static int PreferredVanillaEquipmentSlot(ItemDrop.ItemData item)
        {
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

        /// <summary>
        /// Swaps the item into the slot's cell. Any occupant is unequipped and takes the item's old
        /// cell. Nothing happens when the slot is not granted or already holds the item.
        /// </summary>
        private static void MoveEquippedItemIntoSlot(Player p, ItemDrop.ItemData item, int slotIndex)
        {
            Inventory inv = p.GetInventory();
            if (inv == null || !inv.ContainsItem(item)) return;
            Vector2i target = PositionForSlot(inv, slotIndex);
            if (target.x < 0) return;

            ItemDrop.ItemData existing = inv.GetItemAt(target.x, target.y);
            if (existing == item) return;

            Vector2i oldPos = item.m_gridPos;
            if (existing != null)
            {
                try { p.UnequipItem(existing, false); } catch { }
                existing.m_gridPos = oldPos;
            }
            item.m_gridPos = target;
            NotifyInventory(inv);
        }

        /// <summary>
        /// When the normal rows are full the item is left in its reserved cell and an error is
        /// logged.
        /// </summary>
        private static void MoveInvalidSpecialItemToNormal(Inventory inv, ItemDrop.ItemData item)
        {
            if (inv == null || item == null) return;
            Vector2i spare = FindEmptyNormal(inv, true);
            if (spare.x < 0)
            {
                if (Plugin.Instance != null)
                    Plugin.Instance.LogError("[RHQOL] A non-matching item is in a reserved inventory slot but the normal backpack is full. It was left in place to avoid item loss.");
                return;
            }
            item.m_gridPos = spare;
            NotifyInventory(inv);
        }

        /// <summary>
        /// Only one extra utility is tracked at a time: a different, previously tracked item loses
        /// its flag. The flag is set directly, then effects are rebuilt, the inventory notified and
        /// the preview refreshed.
        /// </summary>
        internal static void EquipExtraUtility(Player p, ItemDrop.ItemData item)
        {
            if (!Active || p == null || item == null || !object.ReferenceEquals(p, Player.m_localPlayer)) return;
            if (!IsExtraUtilitySlot(item) || !ItemFitsSlot(item, 4)) return;
            if (extraUtilityEquipped != null && !object.ReferenceEquals(extraUtilityEquipped, item))
                extraUtilityEquipped.m_equipped = false;
            extraUtilityEquipped = item;
            item.m_equipped = true;
            RefreshExtraUtilityEffects(p);
            NotifyInventory(p.GetInventory());
            CharacterPreview.MarkDirty();
        }

        /// <summary>
        /// A true return means the fitting item in slot 4 was equipped here and result is set to
        /// true; false leaves the equip to the caller.
        /// </summary>
        internal static bool TryHandleExtraUtilityEquip(Humanoid h, ItemDrop.ItemData item, ref bool result)
        {
            Player p = h as Player;
            if (!Active || p == null || item == null || !object.ReferenceEquals(p, Player.m_localPlayer)) return false;
            if (!IsExtraUtilitySlot(item) || !ItemFitsSlot(item, 4)) return false;
            EquipExtraUtility(p, item);
            result = true;
            return true;
        }

        /// <summary>
        /// Handles the tracked item even after it has left slot 4, and any item in slot 4; it
        /// clears the flag and, if tracked, the tracking.
        /// </summary>
        internal static bool TryHandleExtraUtilityUnequip(Humanoid h, ItemDrop.ItemData item)
        {
            Player p = h as Player;
            if (!Active || p == null || item == null || !object.ReferenceEquals(p, Player.m_localPlayer)) return false;
            if (!object.ReferenceEquals(item, extraUtilityEquipped) && !IsExtraUtilitySlot(item)) return false;
            item.m_equipped = false;
            if (object.ReferenceEquals(extraUtilityEquipped, item)) extraUtilityEquipped = null;
            RefreshExtraUtilityEffects(p);
            NotifyInventory(p.GetInventory());
            CharacterPreview.MarkDirty();
            return true;
        }

        /// <summary>
        /// With the death penalty global key set the extra utility stays equipped; otherwise it is
        /// unequipped before death. If the key query throws, it still unequips.
        /// </summary>
        internal static void BeforeDeath(Player p)
        {
            if (!Active || p == null || !object.ReferenceEquals(p, Player.m_localPlayer)) return;

            try
            {
                if (ZoneSystem.instance != null &&
                    ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathPenaltyOff))
                    return;
            }
            catch { }

            ItemDrop.ItemData item = GetExtraUtility(p);
            if (item != null) TryHandleExtraUtilityUnequip(p, item);
        }

        internal static void RefreshExtraUtilityEffects(Player p)
        {
            if (!Active || p == null) return;
            try { if (UpdateEquipmentStatusEffectsMethod != null) UpdateEquipmentStatusEffectsMethod.Invoke(p, null); } catch { }
        }

        /// <summary>
        /// Adds the equip status effect of the extra utility only when that item is in slot 4,
        /// fits, is equipped and has an effect.
        /// </summary>
        internal static void AddExtraUtilityStatusEffect(Humanoid h)
        {
            Player p = h as Player;
            if (!Active || p == null || !object.ReferenceEquals(p, Player.m_localPlayer)) return;
            ItemDrop.ItemData item = GetExtraUtility(p);
            if (item == null || !item.m_equipped || item.m_shared == null || item.m_shared.m_equipStatusEffect == null) return;
            try { p.GetSEMan().AddStatusEffect(item.m_shared.m_equipStatusEffect); } catch { }
        }

        /// <summary>
        /// Invokes the inventory's change callback; exceptions from listeners are swallowed.
        /// </summary>
        internal static void NotifyInventory(Inventory inv)
        {
            try { if (inv != null && inv.m_onChanged != null) inv.m_onChanged(); } catch { }
        }


        /// <summary>
        /// Writes the height with a floor of 1, so 0 becomes 1, skipping the player check and the
        /// ceiling applied by EnsureHeight.
        /// </summary>
        internal static void SetRawHeight(Inventory inv, int height)
        {
            if (inv == null || InventoryHeightField == null) return;
            try { InventoryHeightField.SetValue(inv, Math.Max(1, height)); } catch { }
        }
    }
}
