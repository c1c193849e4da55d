/*
 * Harmony patches hand tombstone and minimap events to GearGraveService, which keeps its own state
 * across these calls. SyncedSettings turns the shared options into one versioned, pipe-delimited
 * string and parses that string back, checking every field. QoLRules holds stateless decision
 * helpers on plain strings and numbers: repair range and station tiers, station name matching, a
 * panel offset, food flashing, slot fitting and quick-stack eligibility.
 */
using Splatform;
using HarmonyLib;
using System;
using System.Security.Cryptography;
using System.Linq;
using UnityEngine;
using System.Globalization;


namespace SolvaVik.QoL
{
    /// <summary>
    /// The postfix runs only after a take-all has succeeded, so CheckGrave sees the tombstone with
    /// its items already taken.
    /// </summary>
    [HarmonyPatch(typeof(TombStone), "OnTakeAllSuccess")]
    static class TombStoneTakeAllPatch
    {
        static void Postfix(TombStone __instance) => GearGraveService.CheckGrave(__instance);
    }

    /// <summary>
    /// As a prefix, CheckGrave runs before each despawn update and sees the tombstone before that
    /// method changes anything.
    /// </summary>
    [HarmonyPatch(typeof(TombStone), "UpdateDespawn")]
    static class TombStoneEmptyPatch
    {
        static void Prefix(TombStone __instance) => GearGraveService.CheckGrave(__instance);
    }

    /// <summary>
    /// Runs after every minimap pin refresh, so TintAll is applied again to the rebuilt pins.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), "UpdatePins")]
    static class MinimapUpdatePinsPatch
    {
        static void Postfix() => GearGraveService.TintAll();
    }

    sealed class SyncedSettings
    {
        public bool AutoRepair,
                    QuickStack,
                    CraftFromChests,
                    FoodWarning,
                    GearGraveMarker;
        public float QuickStackRange,
                     CraftRange;
        public string FoodWarningText;

        /// <summary>
        /// Writes nine fields in a fixed order that TryParse reads by index. The text is
        /// URI-escaped so a '|' inside it cannot split fields. Example: true, false, 12.5, true,
        /// 30, true, "Eat now", false gives "1|1|0|12.5|1|30|1|Eat%20now|0".
        /// </summary>
        public static string Serialize(SyncedSettings s)
        {
            return string.Join("|",
                "1",
                B(s.AutoRepair),
                B(s.QuickStack),
                F(s.QuickStackRange),
                B(s.CraftFromChests),
                F(s.CraftRange),
                B(s.FoodWarning),
                Uri.EscapeDataString(s.FoodWarningText ?? "EAT OR DIE!"),
                B(s.GearGraveMarker));
        }

        public static bool TryParse(string text, out SyncedSettings s)
        {
            s = null;
            if (string.IsNullOrEmpty(text)) return false;
            string[] p = text.Split('|');
            // The leading "1" is a format version. Any other version, or a field count other than
            // nine, is rejected before parsing.
            if (p.Length != 9 || p[0] != "1") return false;

            bool autoRepair, quickStack, craft, food, grave;
            float qsRange, craftRange;
            // Each flag and range field must parse, or the whole string fails and s stays null.
            // The text field p[7] is handled separately below.
            if (!TryB(p[1], out autoRepair)
                || !TryB(p[2], out quickStack)
                || !TryF(p[3], out qsRange)
                || !TryB(p[4], out craft)
                || !TryF(p[5], out craftRange)
                || !TryB(p[6], out food)
                || !TryB(p[8], out grave))
                return false;

            // Both ranges must lie between 1 and 100 inclusive, so a string such as "0.5" for
            // either range is rejected.
            if (qsRange < 1f || qsRange > 100f
                || craftRange < 1f || craftRange > 100f)
                return false;

            string text2;
            // If unescaping throws for any reason, the whole settings string is rejected rather
            // than only the text.
            try { text2 = Uri.UnescapeDataString(p[7]); }
            catch { return false; }
            // Blank text falls back to the same default that Serialize writes for null, so the
            // warning text is never empty after parsing.
            if (string.IsNullOrWhiteSpace(text2)) text2 = "EAT OR DIE!";

            s = new SyncedSettings
            {
                AutoRepair = autoRepair,
                QuickStack = quickStack,
                QuickStackRange = qsRange,
                CraftFromChests = craft,
                CraftRange = craftRange,
                FoodWarning = food,
                FoodWarningText = text2,
                GearGraveMarker = grave
            };
            return true;
        }

        static string B(bool v) { return v ? "1" : "0"; }
        /// <summary>
        /// The "0.###" format keeps up to three decimals, and the invariant culture always writes
        /// '.' as the separator: 12.5 becomes "12.5" and 30 becomes "30".
        /// </summary>
        static string F(float v){ return v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// Accepts only the exact strings "1" and "0". Values such as "true" or " 1" fail.
        /// </summary>
        static bool TryB(string s, out bool v)
        {
            if (s == "1") { v = true; return true; }
            if (s == "0") { v = false; return true; }
            v = false; return false;
        }
        /// <summary>
        /// Parses with the invariant culture, so "12.5" reads the same whatever the machine's
        /// locale is.
        /// </summary>
        static bool TryF(string s, out float v)
        {
            return float.TryParse(s,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out v);
        }
    }

    static class QoLRules
    {
        /// <summary>
        /// The upper bound is exclusive, so distance 5 with useDistance 5 is out of range. A
        /// useDistance of zero or less always fails.
        /// </summary>
        public static bool IsWithinRepairRange(float distance, float useDistance)
        {
            return distance >= 0f && useDistance > 0f && distance < useDistance;
        }

        public static int GetRepairStationTier(string stationName)
        {
            if (string.IsNullOrEmpty(stationName))
                return 0;

            // The name is lowercased with underscores, hyphens and spaces removed, so
            // "Black_Forge" becomes "blackforge".
            string name = stationName.ToLowerInvariant()
                .Replace("_", "")
                .Replace("-", "")
                .Replace(" ", "");
            if (name.Contains("magetable") || name.Contains("galdr")) return 4;
            // This check must come before the "forge" check, because "blackforge" also contains
            // "forge" and would otherwise get tier 2.
            if (name.Contains("blackforge")) return 3;
            if (name.Contains("forge")) return 2;
            if (name.Contains("workbench")) return 1;
            return 0;
        }

        public static int GetRepairStationTier(string stationName, string prefabName)
        {
            int fromName = GetRepairStationTier(stationName);
            int fromPrefab = GetRepairStationTier(prefabName);
            // Taking the higher of the two tiers lets either the display name or the prefab name
            // raise the tier.
            return Math.Max(fromName, fromPrefab);
        }

        public static bool CanRepairTierAtOrAbove(int currentTier, int requiredTier)
        {
            // Tier 4 passes even when the required tier is 0. Otherwise both tiers must be known
            // and current must be at least required: 2 against 2 passes.
            if (currentTier == 4) return true;
            return currentTier > 0 && requiredTier > 0 && currentTier >= requiredTier;
        }

        public static bool CanHigherRepairStationHandle(string currentStationName, string requiredStationName)
        {
            int currentTier = GetRepairStationTier(currentStationName);
            int requiredTier = GetRepairStationTier(requiredStationName);
            if (currentTier == 4) return true;
            // Unlike CanRepairTierAtOrAbove, this needs a strictly higher tier: forge against
            // forge fails, while blackforge (3) against workbench (1) passes.
            return currentTier > 0 && requiredTier > 0 && currentTier > requiredTier;
        }

        public static bool StationIdentifiersMatch(
            string currentStationName,
            string currentPrefabName,
            string requiredStationName,
            string requiredPrefabName)
        {
            // The two cross pairings let a station name match a prefab name in either direction.
            // Comparison ignores case.
            return SameNonEmpty(currentStationName, requiredStationName)
                || SameNonEmpty(currentPrefabName, requiredPrefabName)
                || SameNonEmpty(currentStationName, requiredPrefabName)
                || SameNonEmpty(currentPrefabName, requiredStationName);
        }

        static bool SameNonEmpty(string a, string b)
        {
            return !string.IsNullOrEmpty(a)
                && !string.IsNullOrEmpty(b)
                && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static float GetExtraSlotsPanelOffset(float playerRight, float weightRight, float baseOffset, float padding)
        {
            if (float.IsNaN(playerRight) || float.IsNaN(weightRight) ||
                float.IsNaN(baseOffset) || float.IsNaN(padding))
            {
                return baseOffset;
            }

            // Negative padding counts as 0. Example: playerRight 100, weightRight 130, padding 10
            // gives 40; with baseOffset 20 the result is 40. The result is never below baseOffset.
            float requiredOffset = weightRight + Math.Max(0f, padding) - playerRight;
            return Math.Max(baseOffset, requiredOffset);
        }

        public static bool IsFoodFlashingWindow(float remainingSeconds, float burnTimeSeconds)
        {
            // Flashing starts once less than half the burn time is left: with a burn time of 1200,
            // 599 flashes and 600 does not.
            return remainingSeconds > 0f &&
                   burnTimeSeconds > 0f &&
                   remainingSeconds < burnTimeSeconds * 0.5f;
        }

        public static bool IsStandaloneSlotEnabled(int index)
        {
            // Slots 0 through 10 are enabled, eleven in all.
            return index >= 0 && index <= 10;
        }

        public static bool ItemFitsStandaloneSlot(
            int index,
            string itemTypeName,
            float foodHealth,
            float foodStamina,
            float foodEitr)
        {
            if (!IsStandaloneSlotEnabled(index) || string.IsNullOrEmpty(itemTypeName))
                return false;

            // Type names are compared case-sensitively. Slots 2 and 4 both take Utility.
            switch (index)
            {
                case 0: return string.Equals(itemTypeName, "Helmet", StringComparison.Ordinal);
                case 1: return string.Equals(itemTypeName, "Shoulder", StringComparison.Ordinal);
                case 2:
                case 4: return string.Equals(itemTypeName, "Utility", StringComparison.Ordinal);
                case 3: return string.Equals(itemTypeName, "Chest", StringComparison.Ordinal);
                case 5: return string.Equals(itemTypeName, "Legs", StringComparison.Ordinal);
                case 6: return string.Equals(itemTypeName, "Trinket", StringComparison.Ordinal);
                case 7:
                case 8:
                case 9:
                    // Food slots 7 to 9 take only consumables with a positive health, stamina or
                    // eitr value.
                    return string.Equals(itemTypeName, "Consumable", StringComparison.Ordinal) &&
                           (foodHealth > 0f || foodStamina > 0f || foodEitr > 0f);
                case 10:
                    return string.Equals(itemTypeName, "Ammo", StringComparison.Ordinal) ||
                           string.Equals(itemTypeName, "AmmoNonEquipable", StringComparison.Ordinal);
                default:
                    return false;
            }
        }

        public static bool IsQuickStackTypeSafe(
            string itemTypeName,
            bool equipped,
            float foodHealth,
            float foodStamina,
            float foodEitr)
        {
            // Equipped items and anything with a positive food stat are excluded before the type
            // is checked.
            if (equipped) return false;
            if (foodHealth > 0f || foodStamina > 0f || foodEitr > 0f)
                return false;

            // Only Material and the two trophy spellings pass. A null type name fails, because
            // string.Equals returns false for null.
            return string.Equals(itemTypeName, "Material", StringComparison.Ordinal) ||
                   string.Equals(itemTypeName, "Trophy", StringComparison.Ordinal) ||
                   string.Equals(itemTypeName, "Trophie", StringComparison.Ordinal);
        }

        public static bool IsGearType(string itemTypeName)
        {
            if (string.IsNullOrEmpty(itemTypeName))
                return false;

            // The switch matches names exactly and case-sensitively. Any name not listed here,
            // such as "Consumable", is not gear.
            switch (itemTypeName)
            {
                case "OneHandedWeapon":
                case "TwoHandedWeapon":
                case "TwoHandedWeaponLeft":
                case "Bow":
                case "Shield":
                case "Helmet":
                case "Chest":
                case "Hands":
                case "Torch":
                case "Armor":
                case "Legs":
                case "Tool":
                case "Shoulder":
                case "Utility":
                case "Trinket":
                case "Attachment":
                case "Attach_Atgeir":
                    return true;

                default:
                    return false;
            }
        }
    }
}
