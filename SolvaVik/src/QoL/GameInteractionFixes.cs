/*
 * Installs two game fixes through Harmony, and a missing or changed target only logs a warning
 * instead of stopping startup. The chest fix rewrites one string literal inside
 * Container.Interact. The hammer fix has two parts. A prefix makes the menu action report false
 * unless the local player still carries the referenced hammer. A transpiler sends one field read
 * and one method call through the null-tolerant static helpers below.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace SolvaVik.QoL;

internal static class GameInteractionFixes {
    internal static void Install(Harmony harmony) {
        InstallOne(harmony, AccessTools.Method(typeof(Container), "Interact", new[] { typeof(Humanoid), typeof(bool), typeof(bool) }),
            null, nameof(ChestTranspiler));

        Type? hammerElement = typeof(Player).Assembly.GetType("Valheim.UI.HammerItemElement");
        MethodInfo? closure = hammerElement == null ? null
            : AccessTools.DeclaredMethod(hammerElement, "<SetInteraction>b__6_0", Type.EmptyTypes);
        FieldInfo? hammerField = hammerElement == null ? null : AccessTools.Field(hammerElement, "m_hammerRef");
        // The prefix binds ___m_hammerRef and ref bool __result by name and type, so it is only
        // applied when that field holds ItemDrop.ItemData and the target returns bool; otherwise
        // those parameters would not match.
        if (hammerField != null && hammerField.FieldType == typeof(ItemDrop.ItemData)
            && closure != null && closure.ReturnType == typeof(bool))
        {
            InstallOne(harmony, closure, nameof(HammerPrefix), nameof(HammerTranspiler));
        }
        else
        {
            Warn("Hammer menu fix skipped: unsupported game members.");
        }
    }

    /// <summary>
    /// A null target means the lookup failed. Exceptions from Patch are caught, so one failed patch
    /// leaves the other patches in place.
    /// </summary>
    private static void InstallOne(Harmony harmony, MethodInfo? target, string? prefix, string? transpiler) {
        if (target == null) { Warn($"{transpiler} skipped: target missing."); return; }
        try {
            harmony.Patch(target,
                prefix == null ? null : new HarmonyMethod(typeof(GameInteractionFixes), prefix),
                null,
                new HarmonyMethod(typeof(GameInteractionFixes), transpiler));
        } catch (Exception ex) { Warn($"{transpiler} unavailable: {ex.Message}"); }
    }

    /// <summary>
    /// The operand is replaced only when exactly one ldstr "discovered" exists. With none, the
    /// method is returned untouched and nothing is logged. With two or more it is unclear which to
    /// change, so the method is also left untouched but a warning is logged.
    /// </summary>
    internal static IEnumerable<CodeInstruction> ChestTranspiler(IEnumerable<CodeInstruction> instructions) {
        List<CodeInstruction> code = new(instructions);
        int index = -1, count = 0;
        for (int i = 0; i < code.Count; i++)
            if (code[i].opcode == OpCodes.Ldstr && Equals(code[i].operand, "discovered")) { index = i; count++; }
        if (count == 1) code[index].operand = "RPC_Discovered";
        else if (count > 1) Warn("Chest discovery fix skipped: ambiguous message name.");
        return code;
    }

    /// <summary>
    /// Returning true runs the original body. Returning false skips it and forces its result to
    /// false when the hammer is not in the local inventory, has no shared data, or there is no
    /// local player.
    /// </summary>
    internal static bool HammerPrefix(ItemDrop.ItemData? ___m_hammerRef, ref bool __result) {
        Player? player = Player.m_localPlayer;
        if (player != null && ___m_hammerRef?.m_shared != null
            && player.GetInventory() != null && player.GetInventory().ContainsItem(___m_hammerRef)) {
            return true;
        }
        __result = false;
        return false;
    }

    internal static bool IsRepairPiece(Piece piece) => piece != null && piece.m_repairPiece;

    internal static List<Piece> BuildPiecesOrEmpty(Player player) {
        List<Piece>? pieces = player == null ? null : player.GetBuildPieces();
        return pieces ?? new List<Piece>();
    }

    /// <summary>
    /// Each helper takes as its only argument the object the replaced instruction would have
    /// consumed from the stack, so the stack stays balanced. The ldfld Piece.m_repairPiece becomes
    /// a call to IsRepairPiece, so a null piece gives false. Each GetBuildPieces call becomes
    /// BuildPiecesOrEmpty, so a null list becomes empty.
    /// </summary>
    internal static IEnumerable<CodeInstruction> HammerTranspiler(IEnumerable<CodeInstruction> instructions) {
        List<CodeInstruction> code = new(instructions);
        FieldInfo repairField = typeof(Piece).GetField("m_repairPiece",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!;
        int repairIndex = -1, repairCount = 0;
        for (int i = 0; i < code.Count; i++)
            if (code[i].opcode == OpCodes.Ldfld && Equals(code[i].operand, repairField)) { repairIndex = i; repairCount++; }
        if (repairCount == 1) {
            code[repairIndex].opcode = OpCodes.Call;
            code[repairIndex].operand = typeof(GameInteractionFixes).GetMethod(nameof(IsRepairPiece),
                BindingFlags.Static | BindingFlags.NonPublic);

            MethodInfo buildPieces = typeof(Player).GetMethod("GetBuildPieces",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!;
            foreach (CodeInstruction instruction in code) {
                if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt)
                    && Equals(instruction.operand, buildPieces)) {
                    // Callvirt becomes Call because the replacement method is static.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = typeof(GameInteractionFixes).GetMethod(nameof(BuildPiecesOrEmpty),
                        BindingFlags.Static | BindingFlags.NonPublic);
                }
            }
        }
        else Warn("Hammer selection fix skipped: unexpected repair-piece check.");
        return code;
    }

    private static void Warn(string message) { if (Plugin.Instance != null) Plugin.Instance.LogWarning("[RHQOL] " + message); }
}
