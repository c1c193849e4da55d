// The sign text rules of GarleNia's BrewStatus: each status line, the "Mead Base:" strip, the
// blank-name fallback and the countdown formats.
using GarleNia;
using Xunit;

namespace SolvaVik.Tests.GarleNia;

public class BrewStatusTests
{
    /// <summary>
    /// Worked cases: 2400 − 2305 = 95 s shows as 1:35. 7200 − 3474.8 = 3725.2 s shows as 1h 02m
    /// 06s, so a partial second counts up. Elapsed time past the total shows 0:00. A negative total
    /// or an unknown status waits, and a blank or null brew name falls back to "Fermenter".
    /// </summary>
    [Theory]
    [InlineData("Empty", "Mead", 0, 0, "Fermenter\nEmpty")]
    [InlineData("Ready", "Mead Base: Tasty", 0, 0, "Tasty\nReady to collect")]
    [InlineData("Exposed", "  ", 0, 0, "Fermenter\nNeeds shelter")]
    [InlineData("Fermenting", "Mead", 2400, 2305, "Mead\n1:35 left")]
    [InlineData("Fermenting", "Mead", 7200, 3474.8, "Mead\n1h 02m 06s left")]
    [InlineData("Fermenting", "Mead", 100, 200, "Mead\n0:00 left")]
    [InlineData("Fermenting", "Mead", -1, 0, "Mead\nWaiting for status")]
    [InlineData("Unknown", null, 10, 0, "Fermenter\nWaiting for status")]
    public void FormatsEachStatusLine(string status, string? brew, double total, double elapsed, string expected)
    {
        Assert.Equal(expected, BrewStatus.Format(status, brew, total, elapsed));
    }

    /// <summary>
    /// A NaN elapsed time must give the waiting line rather than a countdown.
    /// </summary>
    [Fact]
    public void NonFiniteElapsedTimeWaits()
    {
        Assert.Equal("Mead\nWaiting for status", BrewStatus.Format("Fermenting", "Mead", 100, double.NaN));
    }
}
