/*
 * Adds the matching items held in nearby containers to the local player's inventory count for the
 * three-argument CountItems overload, so recipe checks made in the crafting panel also see chest
 * materials. TargetMethods picks that overload by its exact signature. Postfix adds the container
 * count only while the crafting UI context is active and not suppressed, and not while
 * NearbyCraftingPreparation is executing.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine.UI;

namespace SolvaVik.QoL
{
  [HarmonyPatch]
  internal static class InventoryCountNearbyMaterialsPatch
  {
    private static IEnumerable<MethodBase> TargetMethods()
    {
      // Matching is by name, return type and parameter types, so other CountItems overloads are
      // never patched.
      MethodInfo[] methods = typeof(Inventory).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
      for (int i = 0; i < methods.Length; ++i)
        if (methods[i].Name == "CountItems" && methods[i].ReturnType == typeof(int))
        {
          ParameterInfo[] parameters = methods[i].GetParameters();
          if (parameters.Length == 3 && parameters[0].ParameterType == typeof(string) && parameters[1].ParameterType == typeof(int) && parameters[2].ParameterType == typeof(bool))
            yield return methods[i];
        }
    }

    private static void Postfix(Inventory __instance, object[] __args, ref int __result)
    {
      if (NearbyCraftingPreparation.Executing || !NearbyMaterialsUiContext.Active || NearbyMaterialsUiContext.Suppressed || __instance == null || __args == null || __args.Length < 1) return;
      Player player = Player.m_localPlayer;
      // Only the player's own inventory gets the extra count; counts taken on chests or other
      // inventories stay unchanged.
      if (player == null || __instance != player.GetInventory()) return;
      string name = __args[0] as string;
      SyncedSettings settings;
      if (!string.IsNullOrEmpty(name) && ChestCrafting.Enabled(player, out settings))
        __result += ChestCrafting.CountContainersOnly(player, name, settings.CraftRange, (int)__args[1], (bool)__args[2]);
    }
  }
}
