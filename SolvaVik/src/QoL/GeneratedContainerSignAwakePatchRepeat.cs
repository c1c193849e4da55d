/*
 * Runs after Sign.Awake and disables every collider in the hierarchy of signs whose ZDO has the
 * generated-label flag set. The result is logged in verbose mode, and failures are logged as
 * warnings instead of being thrown.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace SolvaVik.QoL
{
    // Disable only the interaction colliders of generated chest labels that are
    // flagged in their ZDO; the ZNetView/ZDO remain intact.
    [HarmonyPatch(typeof(Sign), "Awake")]
    internal static class GeneratedContainerSignAwakePatch
    {
        /// <summary>
        /// ZDO key hash; signs without this bool read false and are left untouched.
        /// </summary>
        private static readonly int GeneratedKey = "RHSQOL_ContainerSign"
            .GetStableHashCode();

        private static void Postfix(Sign __instance)
        {
            try
            {
                if (__instance == null) return;
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) return;
                ZDO zdo = view.GetZDO();
                if (zdo == null || !zdo.GetBool(GeneratedKey)) return;

                // The true argument includes inactive children, so colliders that are switched on
                // later are disabled as well.
                foreach (Collider collider in
                    __instance.GetComponentsInChildren<Collider>(true))
                {
                    if (collider != null) collider.enabled = false;
                }

                Plugin plugin = Plugin.Instance;
                if (plugin != null)
                    plugin.LogVerbose(
                        "ContainerSigns disabled interaction collider on generated chest label "
                        + zdo.m_uid.ToString() + ".");
            }
            catch (Exception exception)
            {
                // The exception is not rethrown, so Awake completes even if the colliders could
                // not be disabled.
                Plugin plugin = Plugin.Instance;
                if (plugin != null)
                    plugin.LogWarning(
                        "[RHQOL ContainerSigns] Failed to disable generated-label collider: "
                        + exception.Message);
            }
        }
    }
}
