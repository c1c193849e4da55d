/*
 * Sends player-inventory empty-slot searches to StandaloneInventory.FindEmptyNormal, while every
 * other inventory keeps the original search.
 */
using HarmonyLib;
using UnityEngine;

namespace SolvaVik.QoL
{
    [HarmonyPatch]
    internal static class StandaloneInventoryFindEmptyPatch
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            // Matches only the overload that takes a single bool.
            return AccessTools.Method(typeof(Inventory), "FindEmptySlot", new[] { typeof(bool) });
        }

        private static bool Prefix(Inventory __instance, bool __0, ref Vector2i __result)
        {
            if (!StandaloneInventory.IsPlayerInventory(__instance))
            {
                return true;
            }
            __result = StandaloneInventory.FindEmptyNormal(__instance, __0);
            // Returning false skips the original method, so the caller gets __result as set here.
            return false;
        }
    }
}
