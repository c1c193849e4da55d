/*
 * Finds the nearby containers crafting may draw from and turns a recipe's requirements into the
 * list of materials to withdraw. Available refreshes and filters each candidate box and caches the
 * ordinary result for the current frame. CollectNeeds counts against the player's inventory plus
 * the inventories the caller supplies. The Enter/Exit depth marks running preparation, which the
 * ingredient preview checks before acting.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SolvaVik.QoL;

internal static class NearbyCraftingPreparation
{
    /// <summary>
    /// Per-thread nesting depth read by Executing; Exit never lowers it below zero, so an extra
    /// Exit cannot cancel a later Enter.
    /// </summary>
    [ThreadStatic] private static int executing;
    internal static bool Preparing;
    private static Player cachedPlayer;
    private static float cachedRange;
    /// <summary>
    /// The cached list is reused only while the frame count, player and range all match.
    /// </summary>
    private static int cachedFrame = -1;
    private static List<Container> cached = [];
    private static readonly System.Reflection.MethodInfo Refresh = AccessTools.Method(typeof(Container), "CheckForChanges", Type.EmptyTypes);
    private static readonly System.Reflection.FieldInfo NoPlacementCost = AccessTools.Field(typeof(Player), "m_noPlacementCost");
    internal static bool Executing => executing > 0;
    internal static void Enter() => executing++;
    internal static void Exit() { if (executing > 0) executing--; }
    internal static List<Container> Available(Player p, float range, bool fresh = false, bool ownedOnly = false)
    {
        if (Refresh == null || p == null) return [];
        // Returns a copy, so a caller that edits its list leaves the cache untouched.
        if (!fresh && !ownedOnly && cachedFrame == Time.frameCount && cachedPlayer == p && cachedRange == range) return [.. cached];
        List<Container> result = [];
        foreach (Container c in ContainerService.Nearby(p, range))
        {
            // A container that throws during the checks or the refresh is left out, and the scan
            // goes on.
            try
            {
                ZNetView nv = ContainerService.GetNetView(c);
                // Eligibility is checked before the refresh, so boxes that would be dropped are
                // not refreshed. It is checked again afterwards, so the decision rests on the
                // refreshed container.
                if (ownedOnly ? QuickStackService.Ready(c, nv, p, range) : QuickStackService.Eligible(c, nv, p, range, true))
                {
                    Refresh.Invoke(c, null);
                    if ((ownedOnly ? QuickStackService.Ready(c, nv, p, range) : QuickStackService.Eligible(c, nv, p, range, true)) && QuickStackTransfer.ValidGrid(c.GetInventory())) result.Add(c);
                }
            }
            catch { }
        }
        // Owned-only scans are never cached, so a later ordinary call cannot receive the narrower
        // list.
        if (!ownedOnly)
        {
            cachedFrame = Time.frameCount; cachedPlayer = p; cachedRange = range; cached = result;
        }
        return [.. result];
    }
    internal static List<MaterialWithdrawal.Need> CollectNeeds(Player p, Piece.Requirement[] resources, int quality, int multiplier, bool oneIngredient, List<Inventory> inventories, bool quiet = false)
    {
        if (resources == null || multiplier < 1) return null;
        CraftingStation station = ChestCrafting.GetStation(p);
        List<MaterialWithdrawal.Need> result = [];
        foreach (Piece.Requirement requirement in resources)
        {
            if (requirement == null || requirement.m_resItem == null || (station != null && station.m_upgrader != requirement.m_upgraderResource) || (station == null && requirement.m_upgraderResource)) continue;
            // checked makes an overflowing product throw OverflowException rather than wrap.
            int amount = checked(requirement.GetAmount(quality) * multiplier);
            if (amount <= 0) continue;
            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            // Ordinary crafting at quality 0 asks for the amount with no quality. Otherwise the
            // lowest quality from 1 up is chosen whose combined count reaches the amount: with
            // amount 3, quality 1 totalling 2 and quality 2 totalling 4, the need is set at
            // quality 2.
            if (!oneIngredient && quality == 0) result.Add(new MaterialWithdrawal.Need { Name = name, Amount = amount });
            else
            {
                int before = result.Count;
                for (int itemQuality = 1; itemQuality <= requirement.m_resItem.m_itemData.m_shared.m_maxQuality; itemQuality++)
                {
                    MaterialWithdrawal.Need need = new MaterialWithdrawal.Need { Name = name, Amount = amount, Quality = itemQuality };
                    long total = MaterialWithdrawal.Count(p.GetInventory(), need, Game.m_worldLevel);
                    foreach (Inventory inv in inventories) total += MaterialWithdrawal.Count(inv, need, Game.m_worldLevel);
                    if (total >= amount) { result.Add(need); break; }
                }
                // Outside one-ingredient mode, a single unmet requirement fails the whole list.
                if (result.Count == before && !oneIngredient)
                {
                    if (!quiet) Message("Required materials unavailable at a usable quality.");
                    return null;
                }
                // In one-ingredient mode the first satisfiable requirement wins, and unmet ones
                // are passed over.
                if (oneIngredient && result.Count > 0) break;
            }
        }
        if (oneIngredient && result.Count == 0)
        {
            if (!quiet) Message("Required materials are unavailable or the boxes are busy.");
            return null;
        }
        return result;
    }
    internal static bool FreeBuild(Player p, Piece piece)
    {
        // The private field is read only if reflection found it; otherwise the cheat check and the
        // piece's global key decide.
        if (p.NoCostCheat() || NoPlacementCost != null && (bool)NoPlacementCost.GetValue(p)) return true;
        return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());
    }
    private static void Message(string text) { if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text); }
}
