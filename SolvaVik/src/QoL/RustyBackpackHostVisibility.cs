/*
 * Hooks ZNetView after Awake and after LoadFields and passes each view to
 * BackpackHostVisibility.HideIfRustyBackpack, so the check runs when a view is created and again
 * once its fields are loaded. Exceptions are caught and logged as warnings, so a failure only
 * skips the hiding and never escapes into the game's own method.
 */
using System;
using HarmonyLib;

namespace SolvaVik.QoL
{
    [HarmonyPatch(typeof(ZNetView), "Awake")]
    internal static class RustyBackpackHostAwakePatch
    {
        static void Postfix(ZNetView __instance)
        {
            try { BackpackHostVisibility.HideIfRustyBackpack(__instance); }
            catch (Exception ex)
            {
                var plugin = Plugin.Instance;
                if (plugin != null)
                    plugin.LogWarning("[RHQOL Backpack] Failed to hide backpack host on Awake: " + ex.Message);
            }
        }
    }

    [HarmonyPatch(typeof(ZNetView), "LoadFields")]
    internal static class RustyBackpackHostLoadFieldsPatch
    {
        static void Postfix(ZNetView __instance)
        {
            try { BackpackHostVisibility.HideIfRustyBackpack(__instance); }
            catch (Exception ex)
            {
                var plugin = Plugin.Instance;
                if (plugin != null)
                    plugin.LogWarning("[RHQOL Backpack] Failed to hide backpack host after field load: " + ex.Message);
            }
        }
    }
}
