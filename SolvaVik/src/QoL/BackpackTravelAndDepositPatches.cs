/*
 * Harmony patches for backpack travel and deposits. The teleport check makes the player's
 * inventory non-teleportable when the owned backpack holds forbidden cargo. A successful
 * TeleportTo closes an open backpack, and every UpdateTeleport call that began while teleporting
 * moves the assigned backpack to the player. All bool and item-returning AddItem and CanAddItem
 * overloads ask BackpackCapacity.BlockDeposit first, and the Load patch keeps the
 * BackpackCapacity.Loading depth current.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SolvaVik.QoL;
[HarmonyPatch(typeof(Inventory), "IsTeleportable")]
internal static class BackpackTeleportCargoPatch {
  /// <summary>
  /// __0 is passed through so the backpack is judged by the same rule as the player's inventory; a
  /// result that is already false is left alone.
  /// </summary>
  private static void Postfix(Inventory __instance, bool __0, ref bool __result) {
    Player player = Player.m_localPlayer;
    if (__result && player != null && __instance == player.GetInventory()) {
      Container bag = BackpackClient.OwnedBackpack();
      if (bag != null && !bag.GetInventory().IsTeleportable(__0))
        __result = false;
    }
  }
}
// An open backpack is closed when a teleport starts, and the assigned backpack follows the player on arrival.
[HarmonyPatch(typeof(Player), "TeleportTo")]
internal static class BackpackPortalBeginPatch {
  /// <summary>
  /// Only a teleport that actually started for the local player closes the window.
  /// </summary>
  private static void Postfix(Player __instance, bool __result) {
    if (__result && __instance == Player.m_localPlayer)
      BackpackTravel.CloseOpenBackpack();
  }
}

[HarmonyPatch(typeof(Player), "UpdateTeleport")]
internal static class BackpackPortalArrivalPatch {
  /// <summary>
  /// The teleport flag is captured before the update can change it, so the postfix runs for every
  /// update that began mid-teleport.
  /// </summary>
  private static void Prefix(Player __instance, out bool __state) =>
    __state = __instance == Player.m_localPlayer && __instance.IsTeleporting();

  private static void Postfix(Player __instance, bool __state) {
    if (__state)
      BackpackTravel.MoveAssigned(__instance);
  }
}

[HarmonyPatch(typeof(Container), "Awake")]
internal static class BackpackWeightRegistrationPatch {
  /// <summary>
  /// Register is called for every container as it wakes, not only for backpacks.
  /// </summary>
  private static void Postfix(Container __instance) => BackpackClient.Register(__instance);
}

// Every AddItem and CanAddItem overload refuses deposits into an inventory that must not take them.
[HarmonyPatch]
internal static class BackpackRecoveryBoolAddPatch {
  /// <summary>
  /// Overloads are selected by name and return type, so none need listing by parameters; the
  /// item-returning AddItem overloads are patched separately below.
  /// </summary>
  private static IEnumerable<MethodBase> TargetMethods() => typeof(Inventory).GetMethods(BindingFlags.Instance | BindingFlags.Public |
    BindingFlags.NonPublic).Where(m => m.Name == nameof(Inventory.AddItem) && m.ReturnType == typeof(bool));
  private static bool Prefix(Inventory __instance, ref bool __result) {
    if (!BackpackCapacity.BlockDeposit(__instance))
      return true;
    // Skipping the original with a false result makes callers treat the item as not added.
    __result = false;
    return false;
  }
}

[HarmonyPatch]
internal static class BackpackRecoveryCanAddPatch {
  private static IEnumerable<MethodBase> TargetMethods() => typeof(Inventory).GetMethods(BindingFlags.Instance | BindingFlags.Public |
    BindingFlags.NonPublic).Where(m => m.Name == nameof(Inventory.CanAddItem) && m.ReturnType == typeof(bool));
  private static bool Prefix(Inventory __instance, ref bool __result) {
    if (!BackpackCapacity.BlockDeposit(__instance))
      return true;
    __result = false;
    return false;
  }
}

[HarmonyPatch]
internal static class BackpackRecoveryItemAddPatch {
  private static IEnumerable<MethodBase> TargetMethods() => typeof(Inventory).GetMethods(BindingFlags.Instance | BindingFlags.Public |
    BindingFlags.NonPublic).Where(m => m.Name == nameof(Inventory.AddItem) && m.ReturnType == typeof(ItemDrop.ItemData));
  private static bool Prefix(Inventory __instance, ref ItemDrop.ItemData __result) {
    if (!BackpackCapacity.BlockDeposit(__instance))
      return true;
    // A null result is the failed-add value for the item-returning overloads.
    __result = null;
    return false;
  }
}

// Tracks nested Inventory.Load calls so capacity checks know when an inventory is loading.
[HarmonyPatch]
internal static class BackpackRecoveryLoadPatch {
  private static IEnumerable<MethodBase> TargetMethods() => typeof(Inventory).GetMethods(BindingFlags.Instance | BindingFlags.Public |
    BindingFlags.NonPublic).Where(m => m.Name == nameof(Inventory.Load));
  /// <summary>
  /// Priority.First runs this prefix before other Load prefixes, so the depth is already raised
  /// when they run.
  /// </summary>
  [HarmonyPriority(Priority.First)]
  private static void Prefix(out int __state) {
    // Each call keeps the depth it found and the finalizer restores it, so the counter returns to
    // its prior value even when Load throws; a nested load moves depth 1 to 2 and back to 1.
    __state = BackpackCapacity.Loading;
    BackpackCapacity.Loading++;
  }
  private static void Finalizer(int __state) => BackpackCapacity.Loading = __state;
}
