/*
 * Carries out one verified move of a carried stack into a chest. It checks that both grids are
 * sane, confirms each step with counts, and keeps snapshots that can restore both inventories.
 * Move adds a clone to the chest, saves and verifies it through the caller's callback, confirms
 * the source item is unchanged, then removes from the source and saves again. Any exception
 * triggers a rollback. A rollback that cannot be completed escapes as an exception rather than a
 * reason string. Counting and capacity treat items as the same only when name, quality and world
 * level all match.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace SolvaVik.QoL
{
    /// <summary>
    /// Presence preflight plus transaction verification prevents silent item
    /// deletion or duplication.
    /// </summary>
    internal static class QuickStackTransfer
    {
        /// <summary>
        /// Inventory.Changed(bool, bool) found by reflection. Snapshot.Restore throws if this
        /// lookup is null.
        /// </summary>
        private static readonly MethodInfo Changed = typeof(Inventory).GetMethod("Changed",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
            System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(bool), typeof(bool) }, null);

        /// <summary>
        /// Rejects a grid with no width or height, null items, stacks outside 1..max, positions off
        /// the grid, and two items in one cell.
        /// </summary>
        internal static bool ValidGrid(Inventory inv)
        {
            if (inv == null || inv.GetWidth() <= 0 || inv.GetHeight() <= 0) return false;
            var positions = new HashSet<long>();
            foreach (var item in inv.GetAllItems())
            {
                if (item == null || item.m_shared == null || item.m_stack <= 0 || item.m_stack > item.m_shared.m_maxStackSize ||
                    item.m_gridPos.x < 0 || item.m_gridPos.y < 0 ||
                    item.m_gridPos.x >= inv.GetWidth() || item.m_gridPos.y >= inv.GetHeight()) return false;
                // Packs y into the high 32 bits and x into the low 32 bits: cell (3,2) becomes
                // (2<<32)|3, so every cell gets a distinct key.
                long key = ((long)item.m_gridPos.y << 32) | (uint)item.m_gridPos.x;
                if (!positions.Add(key)) return false;
            }
            return true;
        }

        internal static int RawCount(Inventory inv, ItemDrop.ItemData match)
        {
            int count = 0;
            foreach (var item in inv.GetAllItems())
                if (item != null && item.m_shared != null && item.m_shared.m_name == match.m_shared.m_name &&
                    item.m_quality == match.m_quality && item.m_worldLevel == match.m_worldLevel)
                    count = checked(count + item.m_stack);
            return count;
        }

        /// <summary>
        /// Example: an 8x4 chest holding 30 items, with matching stacks at 40 and 50 of a max of
        /// 50, gives 10 + 2 empty slots × 50 = 110, so a carried stack of 30 returns 30.
        /// </summary>
        internal static int Capacity(Inventory target, ItemDrop.ItemData item)
        {
            long capacity = 0;
            foreach (var existing in target.GetAllItems())
                if (existing.m_shared.m_name == item.m_shared.m_name && existing.m_quality == item.m_quality &&
                    existing.m_worldLevel == item.m_worldLevel)
                    capacity += Math.Max(0, existing.m_shared.m_maxStackSize - existing.m_stack);
            // The long arithmetic avoids int overflow, and a negative empty-slot count is clamped
            // to zero below.
            long emptySlots = (long)target.GetWidth() * target.GetHeight() - target.GetAllItems().Count;
            capacity += Math.Max(0L, emptySlots) * item.m_shared.m_maxStackSize;
            return (int)Math.Min(item.m_stack, capacity);
        }

        /// <summary>
        /// Keeps the same item objects plus their stack, position and cheated flag.
        /// </summary>
        internal sealed class Snapshot
        {
            private readonly Inventory inventory;
            private readonly ItemDrop.ItemData[] items;
            private readonly int[] stacks;
            private readonly Vector2i[] positions;
            private readonly bool[] cheated;
            internal Snapshot(Inventory inv)
            {
                inventory = inv; items = inv.GetAllItems().ToArray();
                stacks = new int[items.Length]; positions = new Vector2i[items.Length]; cheated = new bool[items.Length];
                for (int i = 0; i < items.Length; i++) { stacks[i] = items[i].m_stack; positions[i] = items[i].m_gridPos; cheated[i] = items[i].m_cheated; }
            }
            internal void Restore()
            {
                for (int i = 0; i < items.Length; i++) { items[i].m_stack = stacks[i]; items[i].m_gridPos = positions[i]; items[i].m_cheated = cheated[i]; }
                // Replacing the list contents drops items added after the snapshot, such as the
                // chest clone, and brings back items removed since.
                inventory.GetAllItems().Clear(); inventory.GetAllItems().AddRange(items);
                if (Changed == null) throw new InvalidOperationException("Inventory change callback unavailable.");
                Changed.Invoke(inventory, new object[] { false, false });
            }
        }

        internal static int Move(Inventory source, Inventory target, ItemDrop.ItemData item,
            Func<bool> chestReady, Action saveAndVerify, out string reason)
        {
            reason = "";
            if (source == null || target == null || source == target || item == null || item.m_shared == null ||
                item.m_stack <= 0 || !source.GetAllItems().Contains(item)) { reason = "source_changed"; return 0; }
            if (!ValidGrid(source) || !ValidGrid(target)) { reason = "invalid_inventory_slots"; return 0; }
            if (!chestReady()) { reason = "chest_unavailable"; return 0; }
            // A zero capacity returns the reason "full", which Run treats as skipping this item
            // only.
            int accepted = Capacity(target, item);
            if (accepted == 0) { reason = "full"; return 0; }
            int sourceBefore = RawCount(source, item), targetBefore = RawCount(target, item);
            int originalStack = item.m_stack; Vector2i originalPosition = item.m_gridPos;
            // Both snapshots are taken before any change, so a rollback restores the state from
            // before this move.
            var sourceSnapshot = new Snapshot(source); var targetSnapshot = new Snapshot(target);
            bool removedSource = false;
            try
            {
                // Adds a clone holding the accepted count, so the carried stack is unchanged until
                // the removal step.
                var copy = item.Clone(); copy.m_stack = accepted;
                if (!target.AddItem(copy) || !ValidGrid(target) || RawCount(target, item) != targetBefore + accepted)
                    throw new InvalidOperationException("destination_rejected");
                if (!chestReady()) throw new InvalidOperationException("ownership_or_access_changed");
                // The chest is saved before the player's inventory is touched. A failure up to
                // this point leaves the carried items as they were, and only the chest needs
                // restoring.
                saveAndVerify();
                // Confirms the save step did not change the carried item's presence, stack or slot
                // before part of it is removed.
                if (!chestReady() || !source.GetAllItems().Contains(item) || item.m_stack != originalStack ||
                    item.m_gridPos.x != originalPosition.x || item.m_gridPos.y != originalPosition.y)
                    throw new InvalidOperationException("source_or_chest_changed");
                // Set before RemoveItem, so a removal that fails partway still triggers a restore
                // of the source.
                removedSource = true;
                if (!source.RemoveItem(item, accepted) || RawCount(source, item) != sourceBefore - accepted || !ValidGrid(source))
                    throw new InvalidOperationException("source_removal_rejected");
                if (!chestReady()) throw new InvalidOperationException("ownership_changed_after_removal");
                saveAndVerify(); return accepted;
            }
            catch (Exception ex)
            {
                Exception rollbackError = null;
                // The player's inventory is restored only if removal was reached. A failure here
                // is kept, and the chest rollback is still attempted.
                if (removedSource) { try { sourceSnapshot.Restore(); } catch (Exception rollback) { rollbackError = rollback; } }
                try
                {
                    // The chest is restored only while it is still ready. Otherwise this counts as
                    // a rollback failure.
                    if (!chestReady()) throw new InvalidOperationException("Cannot roll back a chest no longer available to this client.");
                    targetSnapshot.Restore(); saveAndVerify();
                }
                catch (Exception rollback) { if (rollbackError == null) rollbackError = rollback; }
                // The original error and the rollback error are wrapped together. Run's catch then
                // pauses Quick Stack.
                if (rollbackError != null) throw new InvalidOperationException("Quick Stack rollback could not be verified; paused until restart.", new AggregateException(ex, rollbackError));
                // On a clean rollback, the exception message, for example "destination_rejected",
                // becomes the reason and no units count as moved.
                reason = ex.Message; return 0;
            }
        }
    }
}
