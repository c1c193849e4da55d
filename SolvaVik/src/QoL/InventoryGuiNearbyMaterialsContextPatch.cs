/*
 * Wraps the listed InventoryGui crafting methods in an Enter/Exit pair on
 * NearbyMaterialsUiContext, which marks when nearby chest materials may be counted. The finalizer
 * runs even when the wrapped method throws, so every Enter is matched by an Exit.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace SolvaVik.QoL
{
  [HarmonyPatch]
  internal static class InventoryGuiNearbyMaterialsContextPatch
  {
    private static IEnumerable<MethodBase> TargetMethods()
    {
      string[] names = new string[] {"UpdateCraftingPanel", "UpdateRecipeList", "AddRecipeToList", "UpdateRecipe", "SetupRequirementList", "SetupRequirement", "SetRecipe", "OnCraftPressed"};
      MethodInfo[] methods = typeof(InventoryGui).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
      for (int i = 0; i < methods.Length; ++i)
        for (int j = 0; j < names.Length; ++j)
          if (methods[i].Name == names[j])
          {
            yield return methods[i];
            // Stops the inner loop after a match, so each method is yielded at most once.
            break;
          }
    }

    private static void Prefix() => NearbyMaterialsUiContext.Enter();
    private static Exception Finalizer(Exception __exception)
    {
      // Returning the exception unchanged lets the original error propagate after the context is
      // closed.
      NearbyMaterialsUiContext.Exit();
      return __exception;
    }
  }
}
