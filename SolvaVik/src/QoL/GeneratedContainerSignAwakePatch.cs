/*
 * Keeps chest labels whose ZDO carries the generated flag readable but not usable. After each Sign
 * wakes, every collider on it and its children, inactive ones included, is disabled.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace SolvaVik.QoL;

[HarmonyPatch(typeof(Sign), "Awake")]
internal static class GeneratedContainerSignAwakePatch {
    /// <summary>
    /// A stable hash, so every client reads the flag under the same ZDO key.
    /// </summary>
    private static readonly int GeneratedKey = "RHSQOL_ContainerSign".GetStableHashCode();

    private static void Postfix(Sign __instance) {
        try {
            if (__instance == null) return;
            ZNetView? view = __instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            ZDO? zdo = view.GetZDO();
            if (zdo == null || !zdo.GetBool(GeneratedKey, false)) return;

            // Player use of a sign opens its editor. Preserve the object and its
            // text while making the generated label non-interactive.
            foreach (Collider collider in __instance.GetComponentsInChildren<Collider>(true))
                if (collider != null) collider.enabled = false;
            Plugin? plugin = Plugin.Instance;
            if (plugin != null) plugin.LogVerbose($"ContainerSigns disabled interaction collider on generated chest label {zdo.m_uid}.");
        } catch (Exception ex) {
            Plugin? plugin = Plugin.Instance;
            if (plugin != null) plugin.LogWarning("[RHQOL ContainerSigns] Failed to disable generated-label collider: " + ex.Message);
        }
    }
}
