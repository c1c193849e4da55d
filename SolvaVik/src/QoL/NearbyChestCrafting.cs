/*
 * Lets the build and craft checks count materials from nearby chests. When vanilla says a piece
 * cannot be built, a postfix repeats vanilla's outer checks and counts each resource through
 * ChestCrafting. The other two patches wrap recipe checks and the listed HUD refreshes in a paired
 * Enter and Exit on NearbyMaterialsUiContext.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SolvaVik.QoL;

[HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements),
    new[] { typeof(Piece), typeof(Player.RequirementMode) })]
internal static class HaveBuildRequirementsPatch {
    private static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode,
        ref bool __result) {
        // It acts only when vanilla refused, so it can turn false into true but never the reverse.
        // It also does nothing while NearbyCraftingPreparation is executing, nor for IsKnown,
        // which asks whether the materials were ever discovered, not how many are in reach.
        if (NearbyCraftingPreparation.Executing || __result || piece == null ||
            mode == Player.RequirementMode.IsKnown) return;
        if (!ChestCrafting.Enabled(__instance, out SyncedSettings settings)) return;
        try {
            // Preserve vanilla's outer station and DLC checks.
            if (piece.m_craftingStation != null &&
                !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name,
                    __instance.transform.position) &&
                !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)) return;
            if (!string.IsNullOrEmpty(piece.m_dlc) && !DLCMan.instance.IsDLCInstalled(piece.m_dlc))
                return;
            // A free-build world key grants the piece without counting any materials.
            if (ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())) { __result = true; return; }
            foreach (Piece.Requirement requirement in piece.m_resources) {
                if (requirement.m_resItem == null || requirement.m_amount <= 0) continue;
                int count = ChestCrafting.Count(__instance,
                    requirement.m_resItem.m_itemData.m_shared.m_name,
                    settings.CraftRange, -1, true);
                // For example, with 5 needed and 3 found, CanAlmostBuild passes and CanBuild
                // fails. Any unmet resource or any exception leaves the result false.
                bool satisfied = mode == Player.RequirementMode.CanAlmostBuild
                    ? count > 0 : count >= requirement.m_amount;
                if (!satisfied) return;
            }
            __result = true;
        } catch { }
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.HaveRequirementItems))]
internal static class HaveRequirementItemsPatch {
    /// <summary>
    /// __0, __2 and __3 bind by position. A matching DirectChestCraft answers true and skips the
    /// original. Otherwise __state records whether Enter ran, so the finalizer calls Exit only in
    /// that case, even when the original throws.
    /// </summary>
    private static bool Prefix(Player __instance, Recipe __0, bool discover, int __2, int __3,
        ref bool __result, ref bool __state) {
        if (!discover &&
            (DirectChestCraft.Current?.Matches(__instance, __0, __2, __3) ?? false))
        { __result = true; return false; }
        if (!NearbyCraftingPreparation.Executing && !discover &&
            ChestCrafting.Enabled(__instance, out _)) { NearbyMaterialsUiContext.Enter(); __state = true; }
        return true;
    }

    private static Exception? Finalizer(Exception? __exception, bool __state) {
        if (__state) NearbyMaterialsUiContext.Exit();
        return __exception;
    }
}

// HUD piece setup and refreshes can each count every material; only these
// exact HUD methods are marked.
[HarmonyPatch]
internal static class HudNearbyMaterialsContextPatch {
    private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods() {
        string[] names = { "SetupPieceInfo", "UpdatePieceBuildStatus",
            "UpdatePieceBuildStatusAll", "UpdatePieceButtons",
            "UpdatePieceList", "UpdatePieceSelection" };
        MethodInfo[] methods = typeof(Hud).GetMethods(BindingFlags.Instance |
            BindingFlags.Public | BindingFlags.NonPublic);
        // Every overload with a listed name is patched; the inner break stops one method from
        // being yielded twice.
        foreach (MethodInfo method in methods) foreach (string name in names) if (method.Name == name) {
            yield return method; break;
        }
    }
    private static void Prefix() => NearbyMaterialsUiContext.Enter();
    private static Exception? Finalizer(Exception? __exception) { NearbyMaterialsUiContext.Exit(); return __exception; }
}
