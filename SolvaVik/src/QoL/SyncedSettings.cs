/*
 * Encodes the synced settings as nine '|'-separated fields led by a version tag. Decoding is
 * all-or-nothing: a wrong field count or version, malformed bool or float text, a range outside
 * 1–100, or bad escaping rejects the payload and leaves the out value null.
 */
using System;
using System.Globalization;

namespace SolvaVik.QoL;

internal sealed class SyncedSettings
{
public bool AutoRepair;
public bool QuickStack;
public float QuickStackRange;
public bool CraftFromChests;
public float CraftRange;
public bool FoodWarning;
public string FoodWarningText;
public bool GearGraveMarker;

private const int PayloadFieldCount = 9;
private const string PayloadVersion = "1";

public static string Serialize(SyncedSettings s)
{
    // Bools become 1 or 0 and floats use invariant culture with at most three decimals. The
    // warning text is URL-escaped, so a '|' inside it cannot split fields; null text is sent as
    // the default message.
    return string.Join("|", new[]
    {
        PayloadVersion,
        B(s.AutoRepair), B(s.QuickStack), F(s.QuickStackRange),
        B(s.CraftFromChests), F(s.CraftRange),
        B(s.FoodWarning), Uri.EscapeDataString(s.FoodWarningText ?? "EAT OR DIE!"),
        B(s.GearGraveMarker)
    });
}

public static bool TryParse(string text, out SyncedSettings s)
{
    s = null;
    if (string.IsNullOrEmpty(text)) return false;
    var parts = text.Split('|');
    if (parts.Length != PayloadFieldCount || parts[0] != PayloadVersion) return false;
    if (!TryB(parts[1], out var autoRepair)
        || !TryB(parts[2], out var quickStack)
        || !TryF(parts[3], out var quickStackRange)
        || !TryB(parts[4], out var craftFromChests)
        || !TryF(parts[5], out var craftRange)
        || !TryB(parts[6], out var foodWarning)
        || !TryB(parts[8], out var gearGraveMarker)) return false;

    // Both ranges must lie within 1 to 100 inclusive for the payload to be accepted.
    if (float.IsNaN(quickStackRange) || quickStackRange < 1f || quickStackRange > 100f
        || float.IsNaN(craftRange) || craftRange < 1f || craftRange > 100f)
        return false;

    string foodWarningText;
    try
    {
        foodWarningText = Uri.UnescapeDataString(parts[7]);
    }
    catch
    {
        return false;
    }
    // Blank or whitespace-only text falls back to the default message.
    if (string.IsNullOrWhiteSpace(foodWarningText)) foodWarningText = "EAT OR DIE!";

    s = new SyncedSettings
    {
        AutoRepair = autoRepair,
        QuickStack = quickStack,
        QuickStackRange = quickStackRange,
        CraftFromChests = craftFromChests,
        CraftRange = craftRange,
        FoodWarning = foodWarning,
        FoodWarningText = foodWarningText,
        GearGraveMarker = gearGraveMarker,
    };
    return true;
}

private static string B(bool v) => v ? "1" : "0";
private static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
/// <summary>
/// Only the exact strings "1" and "0" are accepted; anything else fails the parse.
/// </summary>
private static bool TryB(string s, out bool v) { if (s == "1") { v = true; return true; } if (s == "0") { v = false; return true; } v = false; return false; }
private static bool TryF(string s, out float v) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
}
