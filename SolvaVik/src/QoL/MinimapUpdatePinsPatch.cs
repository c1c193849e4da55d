/*
 * Re-applies GearGraveService tinting to all map pins after each pin update.
 */
using HarmonyLib;
using UnityEngine;

namespace SolvaVik.QoL
{
  [HarmonyPatch(typeof(Minimap), "UpdatePins")]
  internal static class MinimapUpdatePinsPatch
  {
    private static void Postfix() => GearGraveService.TintAll();
  }
}
