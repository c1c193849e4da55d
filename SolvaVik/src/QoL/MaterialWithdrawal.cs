/*
 * Moves required crafting materials from nearby chests into the player's inventory as a single
 * all-or-nothing step. Prepare first plans which stacks to take, using what the player already
 * carries first. It then simulates stacking the planned amounts into clones of the player's items
 * to check space. Only after that does it snapshot every inventory involved and move items one
 * take at a time. Any failure restores the changed chests and then the player and reports a code
 * in reason; if restoring fails, it throws instead.
 */
using System;
using System.Collections.Generic;

namespace SolvaVik.QoL
{
  internal static class MaterialWithdrawal
  {
    /// <summary>
    /// A Quality of -1 accepts any quality.
    /// </summary>
    internal sealed class Need { internal string Name; internal int Amount; internal int Quality = -1; }
    /// <summary>
    /// Ready is checked before and after each change, and Save is called after each chest changes.
    /// </summary>
    internal sealed class Chest { internal Inventory Inventory; internal Func<bool> Ready; internal Action Save; }
    private sealed class Take { internal Chest Chest; internal ItemDrop.ItemData Item; internal int Amount; }

    internal static bool Matches(ItemDrop.ItemData item, Need need, int world)
    {
      // An item matches when its name equals the need, its quality equals the need unless the
      // need's quality is -1, and its world level is at least the given level.
      return item != null && item.m_shared != null && item.m_shared.m_name == need.Name && (need.Quality < 0 || item.m_quality == need.Quality) && item.m_worldLevel >= world;
    }

    internal static int Count(Inventory inv, Need need, int world)
    {
      int count = 0;
      // checked makes an overflowing total throw instead of wrapping.
      foreach (ItemDrop.ItemData item in inv.GetAllItems()) if (Matches(item, need, world)) count = checked(count + item.m_stack);
      return count;
    }

    // Two phases only: simulate the exact destination, then make recoverable mutations.
    internal static bool Prepare(Inventory player, List<Chest> chests, List<Need> needs, int world, int normalFreeCells, out string reason)
    {
      reason = "";
      if (!QuickStackTransfer.ValidGrid(player)) { reason = "invalid_player_slots"; return false; }
      List<Take> takes = new List<Take>();
      Dictionary<ItemDrop.ItemData, int> used = new Dictionary<ItemDrop.ItemData, int>();
      foreach (Need need in needs)
      {
        int remaining = need.Amount;
        foreach (ItemDrop.ItemData item in player.GetAllItems())
          if (Matches(item, need, world)) { int u; used.TryGetValue(item, out u); int a = Math.Min(remaining, Math.Max(0, item.m_stack - u)); used[item] = u + a; remaining -= a; }
        foreach (Chest source in chests)
        {
          if (remaining <= 0) break;
          // Chests that are not ready or have an invalid grid are skipped, not treated as errors.
          if (!source.Ready() || !QuickStackTransfer.ValidGrid(source.Inventory)) continue;
          foreach (ItemDrop.ItemData item in source.Inventory.GetAllItems())
          {
            if (remaining <= 0) break;
            if (!Matches(item, need, world)) continue;
            int u; used.TryGetValue(item, out u);
            int amount = Math.Min(remaining, Math.Max(0, item.m_stack - u));
            if (amount <= 0) continue;
            takes.Add(new Take { Chest = source, Item = item, Amount = amount }); used[item] = u + amount; remaining -= amount;
          }
        }
        // Failing here happens before anything has been changed.
        if (remaining > 0) { reason = "missing_or_unavailable_materials"; return false; }
      }
      // Everything is already carried, so there is nothing to move.
      if (takes.Count == 0) return true;

      List<ItemDrop.ItemData> trial = new List<ItemDrop.ItemData>();
      foreach (ItemDrop.ItemData item in player.GetAllItems()) trial.Add(item.Clone());
      int freeTrial = normalFreeCells;
      foreach (Take take in takes)
      {
        int remaining = take.Amount;
        // The simulation first fills partial stackable stacks that have the same name, quality and
        // world level. For example, with a max stack of 50 and 45 held, a take of 12 adds 5 there
        // and leaves 7.
        foreach (ItemDrop.ItemData item in trial)
          if (item.m_shared.m_name == take.Item.m_shared.m_name && item.m_quality == take.Item.m_quality && item.m_worldLevel == take.Item.m_worldLevel && item.m_shared.m_maxStackSize > 1)
          { int a = Math.Min(remaining, Math.Max(0, item.m_shared.m_maxStackSize - item.m_stack)); item.m_stack += a; remaining -= a; }
        while (remaining > 0)
        {
          // Each new stack uses one free cell; in the example above, the remaining 7 use one cell
          // and decrease freeTrial by 1.
          if (freeTrial-- <= 0) { reason = "need_inventory_space"; return false; }
          ItemDrop.ItemData symbolic = take.Item.Clone(); symbolic.m_stack = Math.Min(remaining, symbolic.m_shared.m_maxStackSize);
          trial.Add(symbolic); remaining -= symbolic.m_stack;
        }
      }

      QuickStackTransfer.Snapshot playerBackup = new QuickStackTransfer.Snapshot(player);
      Dictionary<Chest, QuickStackTransfer.Snapshot> boxes = new Dictionary<Chest, QuickStackTransfer.Snapshot>();
      HashSet<Chest> changedChests = new HashSet<Chest>();
      // Each distinct chest gets one snapshot, taken before any change.
      foreach (Take take in takes) if (!boxes.ContainsKey(take.Chest)) boxes.Add(take.Chest, new QuickStackTransfer.Snapshot(take.Chest.Inventory));
      try
      {
        foreach (Take take in takes)
        {
          Chest source = take.Chest;
          // Checks again that the planned stack is still present and large enough, since the chest
          // may have changed after planning.
          if (!source.Ready() || !source.Inventory.GetAllItems().Contains(take.Item) || take.Item.m_stack < take.Amount) throw new InvalidOperationException("chest_changed");
          int targetBefore = QuickStackTransfer.RawCount(player, take.Item), sourceBefore = QuickStackTransfer.RawCount(source.Inventory, take.Item);
          ItemDrop.ItemData moving = take.Item.Clone(); moving.m_stack = take.Amount;
          // Items are added to the player before they are removed from the chest. The exact rise
          // in the player's count is checked, so a partial add counts as a failure.
          if (!player.AddItem(moving) || !QuickStackTransfer.ValidGrid(player) || QuickStackTransfer.RawCount(player, take.Item) != targetBefore + take.Amount) throw new InvalidOperationException("inventory_rejected_materials");
          if (!source.Ready()) throw new InvalidOperationException("ownership_changed");
          // The chest is marked before removal, so a partial removal is still rolled back.
          changedChests.Add(source);
          if (!source.Inventory.RemoveItem(take.Item, take.Amount) || QuickStackTransfer.RawCount(source.Inventory, take.Item) != sourceBefore - take.Amount) throw new InvalidOperationException("chest_removal_rejected");
          source.Save();
          if (!source.Ready()) throw new InvalidOperationException("ownership_changed_after_save");
        }
        // A final pass checks ownership and saves every changed chest again.
        foreach (Chest chest in changedChests) { if (!chest.Ready()) throw new InvalidOperationException("ownership_changed"); chest.Save(); }
        return true;
      }
      catch (Exception ex)
      {
        Exception firstRecoveryFailure = null;
        foreach (Chest chest in changedChests)
        {
          try
          {
            // A chest that is no longer ready is not restored, and this counts as a recovery
            // failure.
            if (!chest.Ready()) throw new InvalidOperationException("Cannot restore another owner's chest.");
            boxes[chest].Restore(); chest.Save();
          }
          catch (Exception saveException) { if (firstRecoveryFailure == null) firstRecoveryFailure = saveException; }
        }
        // The player's inventory is restored only when every chest was restored; otherwise it
        // stays as it is and the method throws.
        if (firstRecoveryFailure == null) try { playerBackup.Restore(); } catch (Exception exception) { firstRecoveryFailure = exception; }
        if (firstRecoveryFailure != null) throw new InvalidOperationException("Material withdrawal rollback uncertain; nearby crafting paused until restart.", new AggregateException(ex, firstRecoveryFailure));
        // reason receives the exception message, for example "chest_changed" or
        // "inventory_rejected_materials".
        reason = ex.Message; return false;
      }
    }
  }
}
