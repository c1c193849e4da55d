// The pure rules the jobs rest on: repair range and tiers, station matching, the extra-slot panel
// offset, the food flashing window, slot filters, quick-stack safety and gear types.
using SolvaVik.QoL;
using Xunit;

namespace SolvaVik.Tests.SolvaVik;

/// <summary>
/// Each test calls the static QoLRules functions directly, so no World or scene is built.
/// </summary>
public class QoLRulesTests
{
    [Fact]
    public void RepairRangeNeedsAPositiveUseDistanceAndIsExclusive()
    {
        // Distance 0 is in range; a distance equal to the use distance is out; a negative distance
        // is out; and a use distance of 0 rejects every distance.
        Assert.True(QoLRules.IsWithinRepairRange(0f, 5f));
        Assert.False(QoLRules.IsWithinRepairRange(5f, 5f));
        Assert.False(QoLRules.IsWithinRepairRange(-1f, 5f));
        Assert.False(QoLRules.IsWithinRepairRange(1f, 0f));
    }

    /// <summary>
    /// The tier is read from the station name: Black_Forge must give 3 although it contains
    /// "Forge", and both magetable and Galdr Table give 4; unknown names and null give 0.
    /// </summary>
    [Theory]
    [InlineData("$piece_workbench", 1)]
    [InlineData("Forge", 2)]
    [InlineData("Black_Forge", 3)]
    [InlineData("piece_magetable", 4)]
    [InlineData("Galdr Table", 4)]
    [InlineData("cauldron", 0)]
    [InlineData(null, 0)]
    public void StationTiersComeFromTheNameHighestFirst(string? name, int tier)
    {
        Assert.Equal(tier, QoLRules.GetRepairStationTier(name));
    }

    [Fact]
    public void TierRulesAllowHigherStationsAndTheGaldrTableAlways()
    {
        // When the first name is unknown, the second one is used: "$unknown" with "forge" gives 2.
        Assert.Equal(2, QoLRules.GetRepairStationTier("$unknown", "forge"));
        Assert.True(QoLRules.CanRepairTierAtOrAbove(2, 1));
        Assert.True(QoLRules.CanRepairTierAtOrAbove(2, 2));
        Assert.False(QoLRules.CanRepairTierAtOrAbove(1, 2));
        // Tier 4 handles even tier 0, which tier 3 cannot; otherwise the first tier must be at
        // least the second.
        Assert.True(QoLRules.CanRepairTierAtOrAbove(4, 0));
        Assert.False(QoLRules.CanRepairTierAtOrAbove(3, 0));
        Assert.True(QoLRules.CanHigherRepairStationHandle("blackforge", "forge"));
        Assert.False(QoLRules.CanHigherRepairStationHandle("forge", "forge"));
        // One matching pair among the identifiers is enough, ignoring case and the "$piece_" form,
        // while all-empty identifiers never match.
        Assert.True(QoLRules.StationIdentifiersMatch("$piece_forge", "forge", "", "FORGE"));
        Assert.False(QoLRules.StationIdentifiersMatch("", "", "", ""));
    }

    [Fact]
    public void PanelOffsetClearsTheWeightReadout()
    {
        // The three cases agree with max(c, b - a + d): 120 - 100 + 8 = 28 beats 10, 80 - 100 - 5
        // = -25 loses to 30, and a NaN first argument gives the third argument.
        Assert.Equal(28f, QoLRules.GetExtraSlotsPanelOffset(100f, 120f, 10f, 8f));
        Assert.Equal(30f, QoLRules.GetExtraSlotsPanelOffset(100f, 80f, 30f, -5f));
        Assert.Equal(10f, QoLRules.GetExtraSlotsPanelOffset(float.NaN, 120f, 10f, 8f));
    }

    [Fact]
    public void FoodFlashesInTheLastHalfOfItsBurnTime()
    {
        // 899 of 1800 flashes, while exactly half (900) and 0 do not, so only values strictly
        // between 0 and half flash.
        Assert.True(QoLRules.IsFoodFlashingWindow(899f, 1800f));
        Assert.False(QoLRules.IsFoodFlashingWindow(900f, 1800f));
        Assert.False(QoLRules.IsFoodFlashingWindow(0f, 1800f));
    }

    /// <summary>
    /// Slot numbers are those of the side panel: 0 takes Helmet, 4 Utility, 8 Consumable with
    /// health above 0, and 10 AmmoNonEquipable, while 6 refuses Utility and 11 refuses Ammo.
    /// </summary>
    [Theory]
    [InlineData(0, "Helmet", 0f, true)]
    [InlineData(4, "Utility", 0f, true)]
    [InlineData(6, "Utility", 0f, false)]
    [InlineData(8, "Consumable", 20f, true)]
    [InlineData(8, "Consumable", 0f, false)]
    [InlineData(10, "AmmoNonEquipable", 0f, true)]
    [InlineData(11, "Ammo", 0f, false)]
    public void SlotsTakeOnlyTheirItemTypes(int slot, string type, float health, bool fits)
    {
        Assert.Equal(fits, QoLRules.ItemFitsStandaloneSlot(slot, type, health, 0f, 0f));
    }

    [Fact]
    public void QuickStackTakesOnlyUnequippedMaterialsAndTrophies()
    {
        // A Material or Trophy passes only when the equipped flag is false and the floats are
        // zero; equipped, a nonzero second float, or a Consumable all fail.
        Assert.True(QoLRules.IsQuickStackTypeSafe("Material", false, 0f, 0f, 0f));
        Assert.True(QoLRules.IsQuickStackTypeSafe("Trophy", false, 0f, 0f, 0f));
        Assert.False(QoLRules.IsQuickStackTypeSafe("Material", true, 0f, 0f, 0f));
        Assert.False(QoLRules.IsQuickStackTypeSafe("Material", false, 0f, 5f, 0f));
        Assert.False(QoLRules.IsQuickStackTypeSafe("Consumable", false, 0f, 0f, 0f));
        Assert.True(QoLRules.IsGearType("Shoulder"));
        Assert.False(QoLRules.IsGearType("Material"));
    }
}
