/*
 * Holds game-independent rules on plain strings and numbers: repair station tiers from names,
 * repair range, station identity matching, a panel offset, the food warning window, which item
 * types fit numbered standalone slots, which items quick-stack may move, and which types count as
 * gear.
 */
using System;

namespace SolvaVik.QoL
{
    static class QoLRules
    {
        /// <summary>
        /// Both values must be non-empty, so two missing identifiers never count as a match; the
        /// comparison ignores case.
        /// </summary>
        static bool SameNonEmpty(string a, string b)
        {
            return !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) &&
                string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Strictly less than: at exactly the use distance, or with a zero or negative use
        /// distance, nothing is in range.
        /// </summary>
        public static bool IsWithinRepairRange(float distance, float useDistance)
            { return distance >= 0f && useDistance > 0f && distance < useDistance; }

        /// <summary>
        /// Lower-cases the name and strips underscores, hyphens and spaces. The order matters:
        /// "blackforge" also contains "forge", so it is tested first. "Black_Forge" becomes
        /// "blackforge" and gives 3; an unknown name gives 0.
        /// </summary>
        public static int GetRepairStationTier(string stationName)
        {
            if (string.IsNullOrEmpty(stationName)) return 0;
            var normalized = stationName.ToLowerInvariant().Replace("_", "")
                .Replace("-", "").Replace(" ", "");
            if (normalized.Contains("magetable") || normalized.Contains("galdr")) return 4;
            if (normalized.Contains("blackforge")) return 3;
            if (normalized.Contains("forge")) return 2;
            if (normalized.Contains("workbench")) return 1;
            return 0;
        }

        /// <summary>
        /// Takes the higher of the two readings: a display name giving 0 and a prefab containing
        /// "forge" yield 2.
        /// </summary>
        public static int GetRepairStationTier(string stationName, string prefabName)
        {
            int byStation = GetRepairStationTier(stationName);
            int byPrefab = GetRepairStationTier(prefabName);
            return Math.Max(byStation, byPrefab);
        }

        /// <summary>
        /// Equal tiers pass here, while `CanHigherRepairStationHandle` needs a strictly higher
        /// tier; tier 4 passes both.
        /// </summary>
        public static bool CanRepairTierAtOrAbove(
            int currentTier, int requiredTier)
        {
            if (currentTier == 4) return true;
            return currentTier > 0 && requiredTier > 0 &&
                currentTier >= requiredTier;
        }

        public static bool CanHigherRepairStationHandle(
            string currentStationName, string requiredStationName)
        {
            int currentTier = GetRepairStationTier(currentStationName);
            int requiredTier = GetRepairStationTier(requiredStationName);
            if (currentTier == 4) return true;
            return currentTier > 0 && requiredTier > 0 &&
                currentTier > requiredTier;
        }

        public static bool StationIdentifiersMatch(
            string currentStationName, string currentPrefabName,
            string requiredStationName, string requiredPrefabName)
        {
            // Any pairing across display and prefab names counts, so a station named like the
            // required prefab still matches.
            return SameNonEmpty(currentStationName, requiredStationName) ||
                SameNonEmpty(currentPrefabName, requiredPrefabName) ||
                SameNonEmpty(currentStationName, requiredPrefabName) ||
                SameNonEmpty(currentPrefabName, requiredStationName);
        }

        /// <summary>
        /// Pushes the panel right far enough to clear the weight element plus padding, with
        /// negative padding treated as 0. Example: playerRight 100, weightRight 120, padding 10,
        /// base 5 gives 120+10-100 = 30, so 30. Any NaN input returns the base offset.
        /// </summary>
        public static float GetExtraSlotsPanelOffset(
            float playerRight, float weightRight, float baseOffset, float padding)
        {
            if (float.IsNaN(playerRight) || float.IsNaN(weightRight) ||
                float.IsNaN(baseOffset) || float.IsNaN(padding))
            {
                return baseOffset;
            }
            float requiredOffset = weightRight + Math.Max(0f, padding) - playerRight;
            return Math.Max(baseOffset, requiredOffset);
        }

        /// <summary>
        /// True in the last half of the burn time: burn 1200 with 500 left is true, 700 left is
        /// false, and 0 left is false.
        /// </summary>
        public static bool IsFoodFlashingWindow(float remainingSeconds, float burnTimeSeconds)
            { return remainingSeconds > 0f && burnTimeSeconds > 0f && remainingSeconds < burnTimeSeconds * .5f; }

        public static bool IsStandaloneSlotEnabled(int index)
            { return index >= 0 && index <= 10; }

        /// <summary>
        /// Slots 2 and 4 both take utility items. Slots 7 to 9 take consumables only when they give
        /// health, stamina or eitr. Slot 10 takes either ammo type, and indices outside 0 to 10 fit
        /// nothing.
        /// </summary>
        public static bool ItemFitsStandaloneSlot(int index, string itemTypeName,
            float foodHealth, float foodStamina, float foodEitr)
        {
            if (!IsStandaloneSlotEnabled(index) || string.IsNullOrEmpty(itemTypeName)) return false;
            switch (index)
            {
                case 0: return itemTypeName == "Helmet";
                case 1: return itemTypeName == "Shoulder";
                case 2:
                case 4: return itemTypeName == "Utility";
                case 3: return itemTypeName == "Chest";
                case 5: return itemTypeName == "Legs";
                case 6: return itemTypeName == "Trinket";
                case 7:
                case 8:
                case 9:
                    return itemTypeName == "Consumable" && (foodHealth > 0f || foodStamina > 0f || foodEitr > 0f);
                case 10: return itemTypeName == "Ammo" || itemTypeName == "AmmoNonEquipable";
                default: return false;
            }
        }

        /// <summary>
        /// Equipped items and anything with a food value are excluded; only materials and trophies
        /// pass, under either trophy spelling.
        /// </summary>
        public static bool IsQuickStackTypeSafe(string itemTypeName, bool equipped,
            float foodHealth, float foodStamina, float foodEitr)
        {
            if (equipped) return false;
            if (foodHealth > 0f || foodStamina > 0f || foodEitr > 0f) return false;
            return itemTypeName == "Material" || itemTypeName == "Trophy" ||
                itemTypeName == "Trophie";
        }

        /// <summary>
        /// Null or empty names, and any name not listed, are not gear.
        /// </summary>
        public static bool IsGearType(string itemTypeName)
        {
            if (string.IsNullOrEmpty(itemTypeName)) return false;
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
