/*
 * Three Harmony patches feed tombstone events into GearGraveService. A grave is checked before
 * each despawn update and after a take-all succeeds. After setup, a coroutine registers the grave
 * with its owner ID.
 */
using HarmonyLib;
using UnityEngine;
namespace SolvaVik.QoL {
    [HarmonyPatch(typeof(TombStone), "UpdateDespawn")]
    static class TombStoneEmptyPatch {
        static void Prefix(TombStone __instance) {
            GearGraveService.CheckGrave(__instance);
        }
    }
    [HarmonyPatch(typeof(TombStone), "Setup")]
    static class TombStoneSetupPatch {
        static void Postfix(TombStone __instance, long ownerUID) {
            // Without a plugin instance there is nothing to start the coroutine on, so
            // registration is skipped.
            if (Plugin.Instance != null)
                Plugin.Instance.StartCoroutine(
                    GearGraveService.RegisterAfterSetup(__instance, ownerUID));
        }
    }
    [HarmonyPatch(typeof(TombStone), "OnTakeAllSuccess")]
    static class TombStoneTakeAllPatch {
        static void Postfix(TombStone __instance) {
            GearGraveService.CheckGrave(__instance);
        }
    }
}
