// The server settings payload: encode/decode round trip and every rejection branch.
using SolvaVik.QoL;
using Xunit;

namespace SolvaVik.Tests.SolvaVik;

/// <summary>
/// Encodes a sample with Serialize and checks that TryParse gives every field back. It also feeds
/// TryParse hand-written payloads, where every failure must return false with a null result.
/// </summary>
public class SyncedSettingsTests
{
    /// <summary>
    /// The text holds '|' and '%' to show that escaping survives the round trip, and the ranges
    /// differ from the defaults of 20.
    /// </summary>
    private static SyncedSettings Sample() => new SyncedSettings
    {
        AutoRepair = true, QuickStack = false, QuickStackRange = 12.5f, CraftFromChests = true,
        CraftRange = 30f, FoodWarning = true, FoodWarningText = "Eat | now 100%", GearGraveMarker = false,
    };

    [Fact]
    public void RoundTripsEveryField()
    {
        string payload = SyncedSettings.Serialize(Sample());
        Assert.True(SyncedSettings.TryParse(payload, out var parsed));
        Assert.True(parsed.AutoRepair);
        Assert.False(parsed.QuickStack);
        Assert.Equal(12.5f, parsed.QuickStackRange);
        Assert.True(parsed.CraftFromChests);
        Assert.Equal(30f, parsed.CraftRange);
        Assert.True(parsed.FoodWarning);
        Assert.Equal("Eat | now 100%", parsed.FoodWarningText);
        Assert.False(parsed.GearGraveMarker);
    }

    /// <summary>
    /// The cases, in order: empty, ten fields, version 2, "true" as a flag, 2 as a flag, a
    /// non-numeric range, and ranges of 0.5 and 100.5, which fall outside 1–100.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("1|1|1|20|1|20|1|EAT|1|extra")]
    [InlineData("2|1|1|20|1|20|1|EAT|1")]
    [InlineData("1|true|1|20|1|20|1|EAT|1")]
    [InlineData("1|1|1|20|1|20|1|EAT|2")]
    [InlineData("1|1|1|twenty|1|20|1|EAT|1")]
    [InlineData("1|1|1|0.5|1|20|1|EAT|1")]
    [InlineData("1|1|1|20|1|100.5|1|EAT|1")]
    public void RejectsMalformedPayloads(string payload)
    {
        Assert.False(SyncedSettings.TryParse(payload, out var parsed));
        Assert.Null(parsed);
    }

    [Fact]
    public void BlankWarningTextFallsBackAndRangeEdgesAreAccepted()
    {
        // "%20" decodes to a single space, which counts as blank and gives the default text.
        // Ranges of 1 and 100 are accepted, so both edges are inclusive.
        Assert.True(SyncedSettings.TryParse("1|1|1|1|1|100|1|%20|1", out var parsed));
        Assert.Equal("EAT OR DIE!", parsed.FoodWarningText);
        Assert.Equal(1f, parsed.QuickStackRange);
        Assert.Equal(100f, parsed.CraftRange);
    }
}
