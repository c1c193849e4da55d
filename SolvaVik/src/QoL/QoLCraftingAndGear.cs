/*
 * Lets crafting and building use materials stored in nearby chests. While patched InventoryGui and
 * Hud refresh methods run, a thread-static depth counter is raised. During that time,
 * Inventory.CountItems on the local player's backpack adds the totals from nearby containers, so
 * the panels show combined amounts. RawCount suppresses that addition whenever real counts are
 * needed. Requirement checks for recipes and build pieces count the backpack plus the chests.
 * While ConsumeResources or DoCrafting runs, a second counter is raised. RemoveItem on the
 * backpack then records how much the backpack lacks, and after the removal pulls that shortfall
 * from chests, nearest first. Tombstone setup also starts a gear-grave coroutine.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SolvaVik.QoL
{
    // Shared UI thread-context. Only InventoryGui/Hud UI-refresh call stacks make Inventory.CountItems
    // return nearby-container totals. Core crafting uses ThreadStatic CraftMaterialConsumeContext
    // instead of relying on a global state set around a postfix.
    internal static class NearbyMaterialsUiContext
    {
        /// <summary>
        /// Counts nested entries, so a patched refresh that calls another patched refresh stays
        /// active until the outermost one exits. Being ThreadStatic, each thread has its own count.
        /// </summary>
        [ThreadStatic] private static int depth;
        /// <summary>
        /// Raised by RawCount. Inside a UI refresh, Count's own backpack call would otherwise get
        /// container totals added, and then Count adds the containers again, counting them twice.
        /// </summary>
        [ThreadStatic] private static int suppressDepth;
        internal static bool Active { get { return depth > 0; } }
        internal static bool Suppressed { get { return suppressDepth > 0; } }
        internal static void Enter() { depth++; }
        /// <summary>
        /// Clamps at zero, so an Exit without a matching Enter cannot push the depth negative.
        /// </summary>
        internal static void Exit() { if (depth > 0) depth--; }
        internal static void SuppressEnter() { suppressDepth++; }
        internal static void SuppressExit() { if (suppressDepth > 0) suppressDepth--; }
    }

    [HarmonyPatch]
    internal static class InventoryGuiNearbyMaterialsContextPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Every overload carrying one of these names is patched. A name the type lacks simply
            // yields nothing.
            string[] names = { "UpdateCraftingPanel", "UpdateRecipe", "SetupRequirementList",
                "SetupRequirement", "SetRecipe" };
            MethodInfo[] methods = typeof(InventoryGui).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            for (int i = 0; i < methods.Length; i++)
                for (int n = 0; n < names.Length; n++)
                    if (methods[i].Name == names[n]) { yield return methods[i]; break; }
        }
        private static void Prefix() { NearbyMaterialsUiContext.Enter(); }
        /// <summary>
        /// A Harmony finalizer runs even when the original throws, so depth always drops back.
        /// Returning __exception passes any exception on unchanged.
        /// </summary>
        private static Exception Finalizer(Exception __exception) { NearbyMaterialsUiContext.Exit(); return __exception; }
    }

    [HarmonyPatch]
    internal static class HudNearbyMaterialsContextPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            string[] names = { "SetupPieceInfo", "UpdatePieceBuildStatus", "UpdatePieceBuildStatusAll",
                "UpdatePieceButtons", "UpdatePieceList", "UpdatePieceSelection" };
            // Same scheme as the InventoryGui patch, applied to the Hud build-menu refresh
            // methods.
            MethodInfo[] methods = typeof(Hud).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            for (int i = 0; i < methods.Length; i++)
                for (int n = 0; n < names.Length; n++)
                    if (methods[i].Name == names[n]) { yield return methods[i]; break; }
        }
        private static void Prefix() { NearbyMaterialsUiContext.Enter(); }
        private static Exception Finalizer(Exception __exception) { NearbyMaterialsUiContext.Exit(); return __exception; }
    }

    [HarmonyPatch]
    internal static class InventoryCountNearbyMaterialsPatch
    {
        // Patch only the main `CountItems(string, int, bool)` overload.
        private static IEnumerable<MethodBase> TargetMethods()
        {
            MethodInfo[] methods = typeof(Inventory).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            for (int i = 0; i < methods.Length; i++)
            {
                // Keeps only the int-returning CountItems whose parameters are exactly (string,
                // int, bool).
                if (methods[i].Name != "CountItems" || methods[i].ReturnType != typeof(int)) continue;
                ParameterInfo[] parameters = methods[i].GetParameters();
                if (parameters.Length != 3) continue;
                if (parameters[0].ParameterType != typeof(string) ||
                    parameters[1].ParameterType != typeof(int) ||
                    parameters[2].ParameterType != typeof(bool)) continue;
                yield return methods[i];
            }
        }

        /// <summary>
        /// Example: the backpack holds 3 wood and chests in CraftRange hold 10. Inside a UI
        /// refresh, __result goes from 3 to 13.
        /// </summary>
        private static void Postfix(Inventory __instance, object[] __args, ref int __result)
        {
            if (!NearbyMaterialsUiContext.Active || NearbyMaterialsUiContext.Suppressed) return;
            if (__instance == null || __args == null || __args.Length < 1) return;
            Player player = Player.m_localPlayer;
            if (player == null) return;
            Inventory backpack = player.GetInventory();
            // Only counts on the local backpack are raised. Counting a chest's own inventory
            // returns its true number.
            if (!ReferenceEquals(__instance, backpack)) return;
            string name = __args[0] as string;
            if (string.IsNullOrEmpty(name)) return;

            SyncedSettings s;
            if (!ChestCrafting.Enabled(player, out s)) return;
            // Adds containers only, because __result already holds the backpack count.
            __result += ChestCrafting.CountContainersOnly(player, name, s.CraftRange);
        }
    }

    internal static class ChestCrafting
    {
        /// <summary>
        /// May be null if the method is not found, in which case GetStation returns null.
        /// </summary>
        private static readonly MethodInfo CurrentStation =
            AccessTools.Method(typeof(Player), "GetCurrentCraftingStation");

        internal static bool Enabled(Player p, out SyncedSettings s)
        {
            s = Plugin.Instance == null ? null : Plugin.Instance.Effective;
            // True only for the local player with CraftFromChests on. s is still assigned when
            // false and may be null.
            return s != null && s.CraftFromChests && p != null && p == Player.m_localPlayer;
        }

        internal static int RawCount(Inventory inv, string name, int itemQuality, bool worldLevelBased)
        {
            if (inv == null || string.IsNullOrEmpty(name)) return 0;
            NearbyMaterialsUiContext.SuppressEnter();
            // The finally lifts suppression even if CountItems throws.
            try { return inv.CountItems(name, itemQuality, worldLevelBased); }
            finally { NearbyMaterialsUiContext.SuppressExit(); }
        }

        internal static int Count(Player p, string name, float range)
        {
            // Quality -1 with worldLevelBased true matches the counts the requirement checks
            // compare against.
            int n = RawCount(p.GetInventory(), name, -1, true);
            var containers = ContainerService.Nearby(p, range);
            for (int i = 0; i < containers.Count; i++)
            {
                var inv = containers[i] == null ? null : containers[i].GetInventory();
                if (inv != null) n += RawCount(inv, name, -1, true);
            }
            return n;
        }

        /// <summary>
        /// The backpack is left out because the CountItems postfix already has it in __result.
        /// </summary>
        internal static int CountContainersOnly(Player p, string name, float range)
        {
            int n = 0;
            var containers = ContainerService.Nearby(p, range);
            for (int i = 0; i < containers.Count; i++)
            {
                var inv = containers[i] == null ? null : containers[i].GetInventory();
                if (inv != null) n += RawCount(inv, name, -1, true);
            }
            return n;
        }

        /// <summary>
        /// Walks containers nearest first, from ContainerService.Nearby, and stops once amount is
        /// reached. It returns the amount actually removed, which can be less than asked. Example:
        /// 5 needed, the nearest chest has 3 and the next has 4, so 3 come from the first and 2
        /// from the second.
        /// </summary>
        internal static int ConsumeFromNearbyChests(Player p, string name, int amount, int itemQuality, bool worldLevelBased)
        {
            if (p == null || amount <= 0 || string.IsNullOrEmpty(name)) return 0;
            SyncedSettings s;
            if (!Enabled(p, out s)) return 0;
            var containers = ContainerService.Nearby(p, s.CraftRange);
            int consumed = 0;
            for (int i = 0; i < containers.Count && consumed < amount; i++)
            {
                var cont = containers[i];
                var inv = cont == null ? null : cont.GetInventory();
                if (inv == null) continue;
                int before = RawCount(inv, name, itemQuality, worldLevelBased);
                if (before <= 0) continue;
                // A chest whose network ownership cannot be taken is skipped. Its items count
                // toward the UI totals but are never removed here.
                if (!ContainerService.TryTakeOwnership(cont)) continue;
                int attempt = Math.Min(amount - consumed, before);
                int beforeRemove = RawCount(inv, name, itemQuality, worldLevelBased);
                inv.RemoveItem(name, attempt, itemQuality, worldLevelBased);
                int afterRemove = RawCount(inv, name, itemQuality, worldLevelBased);
                // Credits only what the count shows really left the chest, not the attempted
                // amount. Max(0, …) stops a rising count from being subtracted.
                int deductedByVanilla = Math.Max(0, beforeRemove - afterRemove);
                if (deductedByVanilla > 0)
                {
                    consumed += deductedByVanilla;
                    // Saves and pushes only chests that actually changed.
                    ContainerService.Persist(cont);
                }
            }
            return consumed;
        }

        internal static CraftingStation GetStation(Player p)
        {
            return CurrentStation == null ? null : CurrentStation.Invoke(p, null) as CraftingStation;
        }
    }

    [HarmonyPatch(typeof(Player), "HaveRequirementItems")]
    internal static class HaveRequirementItemsPatch
    {
        /// <summary>
        /// Returning false skips the original and uses __result. Discovery checks and a null recipe
        /// fall through to the original.
        /// </summary>
        private static bool Prefix(Player __instance, Recipe piece, bool discover, int qualityLevel, int amount, ref bool __result)
        {
            SyncedSettings s;
            if (discover || piece == null || !ChestCrafting.Enabled(__instance, out s)) return true;

            try
            {
                var station = ChestCrafting.GetStation(__instance);
                var reqs = piece.m_resources;
                for (int i = 0; i < reqs.Length; i++)
                {
                    var r = reqs[i];
                    // At a station, only requirements whose m_upgraderResource equals the
                    // station's m_upgrader are checked. With no station, upgrade-only resources
                    // are skipped.
                    if (station != null && station.m_upgrader != r.m_upgraderResource) continue;
                    if (station == null && r.m_upgraderResource) continue;
                    if (r.m_resItem == null) continue;
                    // Example: 2 per level times amount 3 gives a need of 6.
                    int need = r.GetAmount(qualityLevel) * amount;
                    if (need <= 0) continue;
                    string name = r.m_resItem.m_itemData.m_shared.m_name;
                    int have = ChestCrafting.Count(__instance, name, s.CraftRange);
                    // With m_requireOnlyOneIngredient, the first resource that is fully covered is
                    // enough to return true.
                    if (piece.m_requireOnlyOneIngredient)
                    {
                        if (have >= need) { __result = true; return false; }
                        continue;
                    }
                    if (have < need) { __result = false; return false; }
                }
                // Reaching here means no required resource fell short, which is a pass. For
                // only-one recipes it means none was covered, which is a fail.
                __result = !piece.m_requireOnlyOneIngredient;
                return false;
            }
            catch
            {
                // Any exception hands the decision back to the original method.
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "HaveRequirements", new Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
    internal static class HaveBuildRequirementsPatch
    {
        private static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            SyncedSettings s;
            // Only tries to turn a false into true. IsKnown checks are left alone.
            if (__result || piece == null || mode == Player.RequirementMode.IsKnown || !ChestCrafting.Enabled(__instance, out s)) return;
            try
            {
                // With a station required but none in range, and the NoWorkbench key off, the
                // false result stands.
                if (piece.m_craftingStation != null &&
                    !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, __instance.transform.position) &&
                    !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)) return;
                if (!string.IsNullOrEmpty(piece.m_dlc) && !DLCMan.instance.IsDLCInstalled(piece.m_dlc)) return;
                // A free-build global key makes the piece buildable regardless of resources.
                if (ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())) { __result = true; return; }

                var reqs = piece.m_resources;
                for (int i = 0; i < reqs.Length; i++)
                {
                    var req = reqs[i];
                    if (req.m_resItem == null || req.m_amount <= 0) continue;
                    int have = ChestCrafting.Count(__instance, req.m_resItem.m_itemData.m_shared.m_name, s.CraftRange);
                    // CanAlmostBuild needs at least one of each resource. The other modes need the
                    // full m_amount.
                    if (mode == Player.RequirementMode.CanAlmostBuild)
                    {
                        if (have > 0) continue;
                        return;
                    }
                    if (have < req.m_amount) return;
                }
                __result = true;
            }
            catch { }
        }
    }

    /// <summary>
    /// Raised only while recipe materials are being consumed. CraftMaterialRemoveBridgePatch checks
    /// it before pulling from chests.
    /// </summary>
    internal static class CraftMaterialConsumeContext
    {
        [ThreadStatic] private static int depth;
        internal static bool Active { get { return depth > 0; } }
        internal static void Enter() { depth++; }
        internal static void Exit() { if (depth > 0) depth--; }
    }

    // Enter a thread-local context around recipe/resource consumption and redirect only missing
    // local-inventory materials to crafting-range chests.
    [HarmonyPatch(typeof(Player), "ConsumeResources")]
    internal static class ConsumeResourcesContextPatch
    {
        private static void Prefix(Player __instance)
        {
            SyncedSettings s;
            if (ChestCrafting.Enabled(__instance, out s)) CraftMaterialConsumeContext.Enter();
        }
        /// <summary>
        /// Runs even if ConsumeResources throws, so the context is lowered again.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            if (CraftMaterialConsumeContext.Active) CraftMaterialConsumeContext.Exit();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class DoCraftingConsumeContextPatch
    {
        private static void Prefix()
        {
            SyncedSettings s;
            // DoCrafting has no player argument, so the local player decides whether the context
            // opens.
            if (ChestCrafting.Enabled(Player.m_localPlayer, out s)) CraftMaterialConsumeContext.Enter();
        }
        private static Exception Finalizer(Exception __exception)
        {
            if (CraftMaterialConsumeContext.Active) CraftMaterialConsumeContext.Exit();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Inventory), "RemoveItem", new Type[] { typeof(string), typeof(int), typeof(int), typeof(bool) })]
    internal static class CraftMaterialRemoveBridgePatch
    {
        // Carries the shortfall from Prefix to Postfix through Harmony's __state.
        private struct State
        {
            internal Player Player;
            internal string Name;
            internal int MissingFromPlayer;
            internal int ItemQuality;
            internal bool WorldLevelBased;
        }

        private static void Prefix(Inventory __instance, string name, int amount, int itemQuality, bool worldLevelBased, ref State __state)
        {
            // A fresh State leaves Player null, so every early return makes the Postfix do
            // nothing.
            __state = new State();
            if (!CraftMaterialConsumeContext.Active || __instance == null || amount <= 0 || string.IsNullOrEmpty(name)) return;
            Player p = Player.m_localPlayer;
            SyncedSettings s;
            if (!ChestCrafting.Enabled(p, out s)) return;
            Inventory backpack = p.GetInventory();
            if (!ReferenceEquals(__instance, backpack)) return;

            // RawCount gives the true backpack count even inside a UI context. Example: amount 10
            // with 4 in the backpack gives missing 6. The original removes the 4, and the Postfix
            // pulls 6 from chests.
            int playerHas = ChestCrafting.RawCount(backpack, name, itemQuality, worldLevelBased);
            int missing = Math.Max(0, amount - playerHas);
            if (missing <= 0) return;
            __state.Player = p;
            __state.Name = name;
            __state.MissingFromPlayer = missing;
            __state.ItemQuality = itemQuality;
            __state.WorldLevelBased = worldLevelBased;
        }

        private static void Postfix(State __state)
        {
            if (__state.Player == null || __state.MissingFromPlayer <= 0) return;
            // Runs after the original removal, so only the recorded shortfall is taken from
            // chests.
            int consumed = ChestCrafting.ConsumeFromNearbyChests(__state.Player, __state.Name, __state.MissingFromPlayer, __state.ItemQuality, __state.WorldLevelBased);
            if (consumed < __state.MissingFromPlayer && Plugin.Instance != null)
                Plugin.Instance.LogError("[BRAVARO] Nearby crafting could not consume the full chest shortage for " + __state.Name + ": needed=" + __state.MissingFromPlayer + " removed=" + consumed + ".");
            else if (consumed > 0 && Plugin.Instance != null)
                Plugin.Instance.LogVerbose("Nearby crafting consumed " + consumed + " x " + __state.Name + " from chest(s).");
        }
    }

    [HarmonyPatch(typeof(TombStone), "Setup")]
    internal static class TombStoneSetupPatch
    {
        /// <summary>
        /// Hands the tombstone and owner id to GearGraveService.RegisterAfterSetup as a coroutine
        /// on the plugin, so that work can run across frames.
        /// </summary>
        private static void Postfix(TombStone __instance, long ownerUID)
        {
            if (Plugin.Instance != null)
                Plugin.Instance.StartCoroutine(GearGraveService.RegisterAfterSetup(__instance, ownerUID));
        }
    }
}
