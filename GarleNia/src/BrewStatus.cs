/*
 * Turns a fermenter's status name, brew name and times into the sign's two lines: the brew on top,
 * then Empty, Ready to collect, Needs shelter, a countdown or Waiting for status.
 */
using System;

namespace GarleNia;

internal static class BrewStatus
{
    internal static string Format(string status, string? brew, double totalSeconds, double elapsedSeconds)
    {
        if (status == "Empty")
        {
            return "Fermenter\nEmpty";
        }
        // A leading "Mead Base:" is removed, and a blank name falls back to "Fermenter".
        brew = brew?.Trim();
        if (brew is not null && brew.StartsWith("Mead Base:", StringComparison.OrdinalIgnoreCase))
        {
            brew = brew["Mead Base:".Length..].TrimStart();
        }
        if (string.IsNullOrWhiteSpace(brew))
        {
            brew = "Fermenter";
        }

        if (status == "Ready")
        {
            return $"{brew}\nReady to collect";
        }
        if (status == "Exposed")
        {
            // Actually blocked at the fermenter; do not mislabel this as rain evaluation.
            return $"{brew}\nNeeds shelter";
        }
        // A countdown appears only while Fermenting, with a total between 0 and int.MaxValue and a
        // finite elapsed time.
        if (status != "Fermenting" || !ValidDuration(totalSeconds)
            || double.IsNaN(elapsedSeconds) || double.IsInfinity(elapsedSeconds))
        {
            // Checking shelter/rain; do not invent a countdown that can easily be wrong.
            return $"{brew}\nWaiting for status";
        }

        // A negative elapsed time counts as 0, and an overrun shows 0 left.
        var remaining = Math.Max(0D, totalSeconds - Math.Max(0D, elapsedSeconds));
        return $"{brew}\n{Duration(remaining)} left";
    }

    /// <summary>
    /// The upper bound keeps the int cast in Duration from overflowing.
    /// </summary>
    private static bool ValidDuration(double seconds) => seconds >= 0 && seconds <= int.MaxValue;

    /// <summary>
    /// Rounds up to whole seconds: 3725.2 becomes 3726, shown as 1h 02m 06s; 95 shows as 1:35.
    /// </summary>
    private static string Duration(double seconds)
    {
        if (!ValidDuration(seconds))
        {
            return "—";
        }
        var whole = (int)Math.Ceiling(seconds);
        var hours = whole / 3600;
        var minutes = (whole / 60) % 60;
        return hours > 0
            ? $"{hours}h {minutes:00}m {whole % 60:00}s"
            : $"{minutes}:{whole % 60:00}";
    }
}
