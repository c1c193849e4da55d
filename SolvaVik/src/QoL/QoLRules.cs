/*
 * Repair range and tier rules, the extra-slot panel offset, the food flashing window, standalone
 * slot filters, quick-stack eligibility and gear types, all computed from strings and numbers.
 */
using System;

namespace SolvaVik.QoL
{
    /// <summary>
    /// Pure, game-independent rule helpers for BRAVARO. This file deliberately
    /// references no Valheim types.
    /// </summary>
    internal static class QoLRules
    {
        /// <summary>
        /// A non-positive use distance or a negative distance never counts.
        /// </summary>
        public static bool IsWithinRepairRange(float distance, float useDistance)
        {
            return distance >= 0f && useDistance > 0f && distance < useDistance;
        }

        /// <summary>
        /// Normalizes the name, then tests substrings from the highest tier down. Order matters
        /// because "blackforge" contains "forge": "Black_Forge" gives 3, not 2. Null, empty or
        /// unrecognized names give 0.
        /// </summary>
        public static int GetRepairStationTier(string stationName)
        {
            if (string.IsNullOrEmpty(stationName))
                return 0;
            string value = stationName.ToLowerInvariant()
                .Replace("_", "")
                .Replace("-", "")
                .Replace(" ", "");
            if (value.Contains("magetable") || value.Contains("galdr"))
                return 4;
            if (value.Contains("blackforge"))
                return 3;
            if (value.Contains("forge"))
                return 2;
            if (value.Contains("workbench"))
                return 1;
            return 0;
        }

        /// <summary>
        /// Taking the maximum lets a prefab name tier a station whose display name is unrecognized.
        /// </summary>
        public static int GetRepairStationTier(string stationName, string prefabName)
        {
            int stationTier = GetRepairStationTier(stationName);
            int prefabTier = GetRepairStationTier(prefabName);
            return Math.Max(stationTier, prefabTier);
        }

        /// <summary>
        /// Tier 4 passes even an unknown requirement. Otherwise both tiers must be known.
        /// </summary>
        public static bool CanRepairTierAtOrAbove(int currentTier, int requiredTier)
        {
            if (currentTier == 4)
                return true;
            return currentTier > 0 && requiredTier > 0 && currentTier >= requiredTier;
        }

        /// <summary>
        /// Like CanRepairTierAtOrAbove but needs a strictly higher tier, using names only.
        /// </summary>
        public static bool CanHigherRepairStationHandle(string currentStationName, string requiredStationName)
        {
            int currentTier = GetRepairStationTier(currentStationName);
            int requiredTier = GetRepairStationTier(requiredStationName);
            if (currentTier == 4)
                return true;
            return currentTier > 0 && requiredTier > 0 && currentTier > requiredTier;
        }

        /// <summary>
        /// Any current identifier may match any required one, case-insensitively. Empty values
        /// never match.
        /// </summary>
        public static bool StationIdentifiersMatch(string currentStationName, string currentPrefabName,
            string requiredStationName, string requiredPrefabName)
        {
            return SameNonEmpty(currentStationName, requiredStationName)
                || SameNonEmpty(currentPrefabName, requiredPrefabName)
                || SameNonEmpty(currentStationName, requiredPrefabName)
                || SameNonEmpty(currentPrefabName, requiredStationName);
        }

        private static bool SameNonEmpty(string a, string b)
        {
            return !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) &&
                   string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Negative padding counts as 0, and any NaN gives baseOffset. Example: playerRight 100,
        /// weightRight 120, padding 8 gives clearance 28, so with baseOffset 10 the result is 28.
        /// </summary>
        public static float GetExtraSlotsPanelOffset(float playerRight, float weightRight,
            float baseOffset, float padding)
        {
            if (float.IsNaN(playerRight) || float.IsNaN(weightRight) ||
                float.IsNaN(baseOffset) || float.IsNaN(padding))
                return baseOffset;
            float clearance = weightRight + Math.Max(0f, padding) - playerRight;
            return Math.Max(baseOffset, clearance);
        }

        /// <summary>
        /// Example: with a 1800 s burn time it flashes below 900 s remaining, and stops at 0.
        /// </summary>
        public static bool IsFoodFlashingWindow(float remainingSeconds, float burnTimeSeconds)
        {
            return remainingSeconds > 0f && burnTimeSeconds > 0f &&
                   remainingSeconds < burnTimeSeconds * 0.5f;
        }

        public static bool IsStandaloneSlotEnabled(int index)
        {
            return index >= 0 && index <= 10;
        }

        /// <summary>
        /// Slots 7 to 9 take only consumables giving health, stamina or eitr. Slot 10 takes either
        /// ammo type.
        /// </summary>
        public static bool ItemFitsStandaloneSlot(int index, string itemTypeName, float foodHealth,
            float foodStamina, float foodEitr)
        {
            if (!IsStandaloneSlotEnabled(index) || string.IsNullOrEmpty(itemTypeName))
                return false;
            switch (index)
            {
                case 0:
                    return itemTypeName == "Helmet";
                case 1:
                    return itemTypeName == "Shoulder";
                case 2:
                case 4:
                    return itemTypeName == "Utility";
                case 3:
                    return itemTypeName == "Chest";
                case 5:
                    return itemTypeName == "Legs";
                case 6:
                    return itemTypeName == "Trinket";
                case 7:
                case 8:
                case 9:
                    return itemTypeName == "Consumable" &&
                           (foodHealth > 0f || foodStamina > 0f || foodEitr > 0f);
                case 10:
                    return itemTypeName == "Ammo" || itemTypeName == "AmmoNonEquipable";
                default:
                    return false;
            }
        }

        /// <summary>
        /// Equipped items and any food are excluded whatever their type.
        /// </summary>
        public static bool IsQuickStackTypeSafe(string itemTypeName, bool equipped, float foodHealth,
            float foodStamina, float foodEitr)
        {
            if (equipped)
                return false;
            if (foodHealth > 0f || foodStamina > 0f || foodEitr > 0f)
                return false;
            return itemTypeName == "Material" || itemTypeName == "Trophy" || itemTypeName == "Trophie";
        }

        public static bool IsGearType(string itemTypeName)
        {
            if (string.IsNullOrEmpty(itemTypeName))
                return false;
            switch (itemTypeName)
            {
                case "OneHandedWeapon":
                case "TwoHandedWeapon":
                case "Helmet":
                case "Shield":
                case "Hands":
                case "Torch":
                case "Armor":
                case "Chest":
                case "Legs":
                case "Tool":
                case "Trinket":
                case "Utility":
                case "TwoHandedWeaponLeft":
                case "Bow":
                case "Shoulder":
                case "Attachment":
                case "Attach_Atgeir":
                    return true;
                default:
                    return false;
            }
        }
    }
}
