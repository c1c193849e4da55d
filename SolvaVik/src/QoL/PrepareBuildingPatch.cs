/*
 * Lets a build-hammer placement be paid from nearby chests instead of carried materials. The
 * transpiler inserts a RequirePayment call in TryPlacePiece just before its "Placed " string.
 * PayForPlacement then does one of three things: it lets vanilla payment run, it commits a chest
 * plan, or it throws PlacementDenied, which the finalizer turns into a false result. When chest
 * access is needed first, a QueuedPlacement is stored. HammerPlacement later replays it as a place
 * press once the handoff marks it Ready. HammerPlacement scopes placingPlayer, paidResources and
 * replaying to one UpdatePlacement call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SolvaVik.QoL;

[HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece), [typeof(Piece)])]
internal static class PrepareBuildingPatch
{
    /// <summary>
    /// Set only while HammerPlacement runs UpdatePlacement for this player. PayForPlacement passes
    /// straight through for anyone else.
    /// </summary>
    [ThreadStatic] static Player placingPlayer;
    [ThreadStatic] static Piece.Requirement[] paidResources;
    [ThreadStatic] static BuildTarget? clickedTarget;
    /// <summary>
    /// The single pending chest-backed placement. Clear drops it, which also retires the handoff
    /// callbacks that check it by reference.
    /// </summary>
    static QueuedPlacement queued;
    /// <summary>
    /// The request being replayed in this UpdatePlacement call. While it is set, PayForPlacement
    /// never queues a new request.
    /// </summary>
    [ThreadStatic] static QueuedPlacement replaying;

    internal static void Clear() => queued = null;

    static readonly MethodInfo GetRightTool = AccessTools.Method(typeof(Humanoid), "GetRightItem", Type.EmptyTypes);
    static readonly FieldInfo GhostField = AccessTools.Field(typeof(Player), "m_placementGhost");

    static ItemDrop.ItemData RightTool(Player player) => GetRightTool?.Invoke(player, null) as ItemDrop.ItemData;

    static Transform Target(Player player) =>
        GhostField?.GetValue(player) is GameObject ghost && ghost ? ghost.transform : null;

    /// <summary>
    /// Saves the outer clickedTarget for the finalizer to restore. The current ghost pose is
    /// recorded only for the player UpdatePlacement is driving.
    /// </summary>
    static void Prefix(Player __instance, out BuildTarget? __state)
    {
        __state = clickedTarget;
        clickedTarget = null;
        if (__instance == placingPlayer && Target(__instance) is Transform target) clickedTarget = new BuildTarget(target);
    }

    sealed class QueuedPlacement
    {
        public Player Player;
        public Piece Piece;
        public ItemDrop.ItemData Tool;
        public BuildTarget Target;
        public float Expires;
        public bool Ready;

        /// <summary>
        /// The request goes stale on any change: a different or non-local player, death, teleport,
        /// leaving place mode, expiry, another selected piece, another right-hand item instance, or
        /// chest crafting off.
        /// </summary>
        public bool IsCurrent(Player player) => player && Player == player && player == Player.m_localPlayer &&
                                                !player.IsDead() && !player.IsTeleporting() &&
                                                player.InPlaceMode() && Time.unscaledTime < Expires &&
                                                player.GetSelectedPiece() == Piece &&
                                                ReferenceEquals(RightTool(player), Tool) &&
                                                ChestCrafting.Enabled(player, out _);
    }

    /// <summary>
    /// Matches allows up to tolerance in distance, compared squared, and at most one degree of
    /// rotation. A null or destroyed transform never matches.
    /// </summary>
    readonly struct BuildTarget(Transform target)
    {
        readonly Vector3 position = target.position;
        readonly Quaternion rotation = target.rotation;
        public bool Matches(Transform target, float tolerance) => target && (target.position - position).sqrMagnitude <= tolerance * tolerance && Quaternion.Angle(target.rotation, rotation) <= 1f;
    }

    sealed class PlacementDenied : Exception { }

    /// <summary>
    /// Returns true when vanilla should pay: another caller, chest crafting off, free build, or all
    /// materials carried. It also returns true after a chest plan commits. Every other path returns
    /// false.
    /// </summary>
    static bool PayForPlacement(Player player, Piece piece)
    {
        if (placingPlayer != player) return true;
        // A replay must place the same piece within 0.03 units of where it was queued.
        if (replaying != null && (piece != replaying.Piece || !replaying.Target.Matches(Target(player), .03f)))
        {
            ChestAccessHandoff.Message("Build target changed. Click to place at the new spot.");
            return false;
        }
        if (!ChestCrafting.Enabled(player, out var s) || NearbyCraftingPreparation.FreeBuild(player, piece) || NearbyCraftingActions.HasCarriedMaterials(player, piece.m_resources)) return true;
        // On a fresh click, a missing pose or a ghost moved more than 0.1 units since
        // TryPlacePiece began refuses the placement.
        if (replaying == null && clickedTarget == null || replaying == null && !clickedTarget.Value.Matches(Target(player), .1f))
        {
            ChestAccessHandoff.Message("Build preview moved. Aim at the spot and click again.");
            return false;
        }
        if (player.GetInventory().ItemCheated(piece.m_resources))
        {
            ChestAccessHandoff.Message("Use carried materials to build with cheat-marked items.");
            return false;
        }
        if (OwnerMaterialTransfer.Busy || ChestAccessHandoff.Busy)
        {
            if (queued == null) ChestAccessHandoff.Message("Wait for the current box operation, then place again.");
            return false;
        }
        // A null plan opens chest access only on a fresh click with nothing queued. A failed
        // replay just asks for another click.
        var plan = DirectChestCraft.PlanBuilding(player, piece.m_resources, s.CraftRange);
        if (plan == null)
        {
            if (replaying == null && queued == null) RequestChestAccess(player, piece, s.CraftRange);
            else if (replaying != null) ChestAccessHandoff.Message("Nearby materials changed. Click to try again.");
            return false;
        }
        if (replaying == null) queued = null;
        if (!plan.CommitBuilding()) return false;
        // Lets ConsumePlacementResources skip the later charge for this same array once.
        paidResources = piece.m_resources;
        return true;
    }
    /// <summary>
    /// Queues the placement for 6.5 s of unscaled time and opens a handoff limited to the chests
    /// BuildingSources found. Both callbacks check that the request is still queued and current.
    /// Completion marks it Ready only if a chest plan or carried materials now suffice. A failed
    /// Begin clears it immediately.
    /// </summary>
    static void RequestChestAccess(Player player, Piece piece, float range)
    {
        var target = Target(player);
        var tool = RightTool(player);
        var sources = DirectChestCraft.BuildingSources(player, piece.m_resources, range);
        if (!target || tool == null || sources == null)
        {
            ChestAccessHandoff.Message("Nearby materials unavailable. Close the chest and try again.");
            return;
        }
        var request = new QueuedPlacement { Player = player, Piece = piece, Tool = tool, Target = new BuildTarget(target), Expires = Time.unscaledTime + 6.5f };
        queued = request;
        if (!ChestAccessHandoff.Begin(player, range, 1, () => ReferenceEquals(queued, request) && request.IsCurrent(player), sources.Contains, () =>
        {
            if (!ReferenceEquals(queued, request) || !request.IsCurrent(player)) return;
            if (DirectChestCraft.PlanBuilding(player, piece.m_resources, range) != null ||
                NearbyCraftingActions.HasCarriedMaterials(player, piece.m_resources)) request.Ready = true;
            else
            {
                Clear();
                ChestAccessHandoff.Message("Nearby materials unavailable. Close the chest and try again.");
            }
        }))
        {
            Clear();
            ChestAccessHandoff.Message("Nearby materials unavailable. Close the chest and try again.");
        }
    }
    static void RequirePayment(Player player, Piece piece)
    {
        if (!PayForPlacement(player, piece)) throw new PlacementDenied();
    }
    static Exception Finalizer(Exception __exception, ref bool __result, BuildTarget? __state)
    {
        clickedTarget = __state;
        if (__exception is not PlacementDenied) return __exception;
        __result = false;
        return null;
    }
    /// <summary>
    /// Inserts this, the piece and a RequirePayment call before the only "Placed " load. Labels and
    /// blocks move to the new first instruction, so jumps reach the payment check first. Single
    /// throws if the string is absent or repeated.
    /// </summary>
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var list = instructions.ToList();
        var placedString = list.Single(instruction => instruction.opcode == OpCodes.Ldstr && Equals(instruction.operand, "Placed "));
        int insert = list.IndexOf(placedString);
        var carrier = new CodeInstruction(OpCodes.Ldarg_0);
        placedString.MoveLabelsTo(carrier);
        placedString.MoveBlocksTo(carrier);
        list.InsertRange(insert, new[]
        {
            carrier, new CodeInstruction(OpCodes.Ldarg_1),
            new CodeInstruction(OpCodes.Call, typeof(PrepareBuildingPatch).GetMethod(nameof(RequirePayment), BindingFlags.NonPublic | BindingFlags.Static))
        });
        return list;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement), [typeof(bool), typeof(float)])]
    static class HammerPlacement
    {
        /// <summary>
        /// Replays a Ready request only when __0 is true and the hammer is free. If the replay
        /// fires, it sets m_placePressedTime to now so the original treats this frame as a press. A
        /// real Attack or JoyPlace press this frame clears the queue instead and leaves the click
        /// to vanilla. A tool delay that has not yet passed just retries on the next frame.
        /// </summary>
        static void Prefix(Player __instance, bool __0, ref float ___m_placePressedTime, float ___m_lastToolUseTime,
            out (Player, Piece.Requirement[], QueuedPlacement, bool) __state)
        {
            __state = (placingPlayer, paidResources, replaying, false);
            placingPlayer = __instance; paidResources = null; replaying = null;
            var request = queued;
            if (request == null || __instance != request.Player) return;
            if (!request.IsCurrent(__instance))
            {
                Clear();
                return;
            }
            if (!__0 || !request.Ready || Hud.IsPieceSelectionVisible() || Hud.InRadial() || ZInput.GetButton("JoyAltKeys") ||
                Time.time - ___m_lastToolUseTime <= __instance.m_placeDelay) return;
            if (ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyPlace"))
            {
                Clear();
                return;
            }
            Clear();
            replaying = request;
            ___m_placePressedTime = Time.time;
            __state.Item4 = true;
        }
        /// <summary>
        /// Resets the simulated press so it cannot fire again. It restores the saved statics even
        /// if UpdatePlacement threw.
        /// </summary>
        static void Finalizer(ref float ___m_placePressedTime,
            (Player, Piece.Requirement[], QueuedPlacement, bool) __state)
        {
            if (__state.Item4) ___m_placePressedTime = -9999f;
            placingPlayer = __state.Item1; paidResources = __state.Item2; replaying = __state.Item3;
        }
        /// <summary>
        /// Skips consumption once, only for the chest-paid array with plain placement arguments (0,
        /// -1, 1). Every other call charges normally.
        /// </summary>
        static void ConsumePlacementResources(Player player, Piece.Requirement[] resources, int qualityLevel, int itemQuality, int multiplier)
        {
            if (placingPlayer == player && paidResources != null && paidResources == resources &&
                qualityLevel == 0 && itemQuality == -1 && multiplier == 1) paidResources = null;
            else player.ConsumeResources(resources, qualityLevel, itemQuality, multiplier);
        }
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var list = instructions.ToList();
            var consume = typeof(Player).GetMethod(nameof(Player.ConsumeResources), [typeof(Piece.Requirement[]), typeof(int), typeof(int), typeof(int)]);
            var call = list.Single(instruction => (instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) && Equals(instruction.operand, consume));
            call.opcode = OpCodes.Call;
            call.operand = typeof(HammerPlacement).GetMethod(nameof(ConsumePlacementResources), BindingFlags.NonPublic | BindingFlags.Static);
            return list;
        }
    }
}
