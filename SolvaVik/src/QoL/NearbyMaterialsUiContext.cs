/*
 * Keeps per-thread nesting counters for the materials UI context and for suppression. It also adds
 * a breakdown of carried versus boxed materials to each crafting requirement row. The postfix runs
 * after the game has filled the row and then rewrites the row's amount, colour, name line and
 * tooltip.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
namespace SolvaVik.QoL;

internal static class NearbyMaterialsUiContext
{
    /// <summary>
    /// Exit and SuppressExit stop at zero, so extra exits leave a counter at zero rather than
    /// negative.
    /// </summary>
    [ThreadStatic] private static int depth, suppressDepth;
    internal static bool Active => depth > 0;
    internal static bool Suppressed => suppressDepth > 0;
    internal static void Enter() => depth++;
    internal static void Exit() { if (depth > 0) depth--; }
    internal static void SuppressEnter() => suppressDepth++;
    internal static void SuppressExit() { if (suppressDepth > 0) suppressDepth--; }
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement), [typeof(Transform), typeof(Piece.Requirement), typeof(Player), typeof(bool), typeof(int), typeof(int)])]
internal static class NearbyRequirementBreakdownPatch
{
    private static void Postfix(Transform __0, Piece.Requirement __1, Player __2, bool __3, int __4, int __5, bool __result)
    {
        // Does nothing when the game declined to show the row.
        if (!__result || __0 == null || __1 == null || __1.m_resItem == null || !ChestCrafting.Enabled(__2, out SyncedSettings s)) return;
        int required = __1.GetAmount(__4) * __5; if (required <= 0) return;
        string name = __1.m_resItem.m_itemData.m_shared.m_name;
        int local = ChestCrafting.RawCount(__2.GetInventory(), name, -1, true);
        int box = ChestCrafting.CountContainersOnly(__2, name, s.CraftRange, -1, true);
        int usable = local + box;
        // When this flag is set, usable becomes the largest count at any single quality from 1 up,
        // so mixed qualities are not added together. For example, with 2 at quality 1, 2 at
        // quality 2 and 3 required, the row reads 4/3 but is tinted orange.
        if (__3)
        {
            usable = 0;
            for (int quality = 1; quality <= __1.m_resItem.m_itemData.m_shared.m_maxQuality; quality++) usable = Math.Max(usable, ChestCrafting.Count(__2, name, s.CraftRange, quality, true));
        }
        Transform amountTransform = __0.Find("res_amount"), nameTransform = __0.Find("res_name");
        TMPro.TMP_Text amount = amountTransform == null ? null : amountTransform.GetComponent<TMPro.TMP_Text>();
        TMPro.TMP_Text materialName = nameTransform == null ? null : nameTransform.GetComponent<TMPro.TMP_Text>();
        if (amount != null)
        {
            amount.text = (local + box) + "/" + required;
            bool satisfied = __2.NoCostCheat() || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(__3 ? GlobalKeys.NoUpgradeCost : GlobalKeys.NoCost);
            amount.color = satisfied || usable >= required ? Color.white : new Color(1f, .65f, .45f, 1f);
        }
        if (materialName != null) materialName.text = Localization.instance.Localize(name) + "\n<size=75%><color=#DCEFFF>On you: " + local + "  |  Boxes: " + box + "</color></size>";
        UITooltip tooltip = __0.GetComponent<UITooltip>();
        // With 10 required, 4 carried and 9 in boxes, the last line shows 6. It never goes below
        // zero or above the boxed amount.
        if (tooltip != null) tooltip.m_text = Localization.instance.Localize(name) + "\nRequired: " + required + "\nOn you: " + local + "\nIn nearby boxes: " + box + "\nFrom boxes for this action: " + Math.Min(box, Math.Max(0, required - local));
    }
}
