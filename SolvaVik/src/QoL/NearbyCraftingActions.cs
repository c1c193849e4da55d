/*
 * Decides, when crafting starts, whether materials have to come from nearby chests, and either
 * lets crafting continue or cancels it with a message. Start returns early when carried materials
 * suffice or DirectChestCraft produces a plan. Otherwise it falls back to ChestAccessHandoff with
 * a validity check, a filter of approved containers and a completion callback that cancels the
 * craft if materials are still missing. waitingGui marks the panel waiting on that handoff, and
 * Deny clears it and sets the craft timer to -1.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SolvaVik.QoL
{
  internal static class NearbyCraftingActions
  {
    /// <summary>
    /// Reflected private InventoryGui fields, read and written on the panel passed to Start.
    /// </summary>
    private static readonly FieldInfo RecipeField = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");
    private static readonly FieldInfo UpgradeItem = AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");
    private static readonly FieldInfo Timer = AccessTools.Field(typeof(InventoryGui), "m_craftTimer");
    private static InventoryGui waitingGui;

    internal static bool HasCarriedMaterials(Player player, Recipe recipe, ItemDrop.ItemData upgrade, int amount)
    {
      // A new item checks quality 1 requirements; an upgrade checks the next quality, so upgrading
      // a quality 2 item uses the quality 3 requirements.
      return HasCarriedMaterials(player, recipe.m_resources, upgrade == null ? 1 : upgrade.m_quality + 1, amount, recipe.m_requireOnlyOneIngredient);
    }

    internal static bool HasCarriedMaterials(Player player, Piece.Requirement[] resources, int quality = 0, int amount = 1, bool oneIngredient = false)
    {
      Inventory inventory = player.GetInventory();
      // The empty container list limits the needs to what is carried, and a null result counts as
      // not enough.
      List<MaterialWithdrawal.Need> needs = NearbyCraftingPreparation.CollectNeeds(player, resources, quality, amount, oneIngredient, new List<Inventory>(), true);
      if (needs == null) return false;
      Dictionary<System.ValueTuple<string,int>,int> required = new Dictionary<System.ValueTuple<string,int>,int>();
      foreach (MaterialWithdrawal.Need need in needs)
      {
        System.ValueTuple<string,int> key = new System.ValueTuple<string,int>(need.Name, need.Quality);
        // Needs with the same name and quality add up; with needs of 5 and 3 for one item, the
        // second check requires 8 carried.
        int previous; required.TryGetValue(key, out previous); int next = checked(previous + need.Amount);
        if (MaterialWithdrawal.Count(inventory, need, Game.m_worldLevel) < next) return false;
        required[key] = next;
      }
      return true;
    }

    /// <summary>
    /// True only for the same panel while a handoff is still busy.
    /// </summary>
    internal static bool Waiting(InventoryGui gui) { return waitingGui == gui && ChestAccessHandoff.Busy; }

    internal static void Start(InventoryGui gui, Recipe recipe, float timer)
    {
      // Any earlier waiting state is cleared, so only a handoff started by this call can set it
      // again.
      waitingGui = null;
      Player player = Player.m_localPlayer;
      // In these cases Start changes nothing and crafting proceeds normally.
      if (timer < 0f || recipe == null || !ChestCrafting.Enabled(player, out SyncedSettings settings) || player.NoCostCheat() || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)) return;
      ItemDrop.ItemData upgrade = (ItemDrop.ItemData)UpgradeItem.GetValue(gui);
      // With multi-crafting on, the needs are multiplied by the chosen amount; otherwise the
      // amount is 1.
      int amount = (bool)AccessTools.Field(typeof(InventoryGui), "m_multiCrafting").GetValue(gui) ? (int)AccessTools.Field(typeof(InventoryGui), "m_multiCraftAmount").GetValue(gui) : 1;
      if (HasCarriedMaterials(player, recipe, upgrade, amount)) return;
      if (!DirectChestCraft.Supports(player, recipe, upgrade)) { Deny(gui, "This recipe or special upgrade station requires carried materials."); return; }
      if (OwnerMaterialTransfer.Busy || ChestAccessHandoff.Busy) { Deny(gui, "Wait for the current box operation, then craft again."); return; }
      // A non-null plan lets crafting continue without a handoff.
      if (DirectChestCraft.Plan(player, recipe, amount, settings.CraftRange, upgrade) != null) return;
      // These values are captured so the delegates can confirm that the same craft at the same
      // station is still pending.
      CraftingStation expectedStation = ChestCrafting.GetStation(player);
      int expectedUpgradeQuality = upgrade == null ? 0 : upgrade.m_quality;
      HashSet<Container> approvedSources = DirectChestCraft.CraftingSources(player, recipe, amount, settings.CraftRange, upgrade);
      if (approvedSources == null) { Deny(gui, "Nearby materials unavailable. Close the chest and try again."); return; }
      waitingGui = gui;
      // The first delegate rechecks the captured state, approvedSources.Contains limits which
      // containers may be used, and the last delegate runs when the handoff finishes.
      bool started = ChestAccessHandoff.Begin(player, settings.CraftRange, 1, delegate
      {
        return player == Player.m_localPlayer && player != null && !player.IsDead() && gui != null && InventoryGui.IsVisible()
         && RecipeField.GetValue(gui) == recipe && UpgradeItem.GetValue(gui) == upgrade
         && (upgrade == null || upgrade.m_quality == expectedUpgradeQuality && player.GetInventory().ContainsItem(upgrade))
         && (float)Timer.GetValue(gui) >= 0f && ChestCrafting.GetStation(player) == expectedStation
         && Plugin.Instance != null && Plugin.Instance.Effective != null && Plugin.Instance.Effective.CraftFromChests;
      }, approvedSources.Contains, delegate
      {
        waitingGui = null;
        // The craft is cancelled only when it is still the same craft and neither a direct plan
        // nor carried materials can cover it.
        if (player == Player.m_localPlayer && player != null && !player.IsDead() && gui != null && InventoryGui.IsVisible()
          && RecipeField.GetValue(gui) == recipe && UpgradeItem.GetValue(gui) == upgrade
          && (upgrade == null || upgrade.m_quality == expectedUpgradeQuality && player.GetInventory().ContainsItem(upgrade))
          && (float)Timer.GetValue(gui) >= 0f && ChestCrafting.GetStation(player) == expectedStation
          && Plugin.Instance != null && Plugin.Instance.Effective != null && Plugin.Instance.Effective.CraftFromChests
          && DirectChestCraft.Plan(player, recipe, amount, settings.CraftRange, upgrade) == null
          && !HasCarriedMaterials(player, recipe, upgrade, amount))
          Deny(gui, "Nearby materials unavailable. Close the chest and try again.");
      });
      if (!started) { Deny(gui, "Nearby materials unavailable. Close the chest and try again."); return; }
    }

    private static void Deny(InventoryGui gui, string message)
    {
      waitingGui = null;
      // A timer of -1 cancels the pending craft and also fails the timer >= 0 checks in the
      // delegates.
      Timer.SetValue(gui, -1f);
      ChestAccessHandoff.Message(message);
    }
  }
}
