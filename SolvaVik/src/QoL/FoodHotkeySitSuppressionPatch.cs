using HarmonyLib;
using UnityEngine;

namespace SolvaVik.QoL
{
    // Alt+X (including AltGr+X) can reach the Sit input. Clear only that
    // Sit request; every other input path remains vanilla.
    [HarmonyPatch(typeof(Player), "Update")]
    internal static class FoodHotkeySitSuppressionPatch
    {
        private static void Prefix(Player __instance)
        {
            if (__instance == null || !ReferenceEquals(__instance, Player.m_localPlayer)) return;
            bool altGr = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            if (!altGr || !Input.GetKeyDown(KeyCode.X)) return;

            try
            {
                ZInput.ResetButtonStatus("Sit");
                ZInput.ResetButtonStatus("JoySit");
            }
            catch { }
        }
    }
}
