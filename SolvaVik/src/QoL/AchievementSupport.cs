/*
 * Installs the add-on's achievement support after the attribute patches. The code gives no sign of
 * what it should patch, so it applies no patch and adds no behaviour; it never throws, because
 * Plugin.Awake calls it outside any try.
 */
using HarmonyLib;

namespace SolvaVik.QoL;

internal static class AchievementSupport
{
    internal static void Install(Harmony harmony)
    {
    }
}
