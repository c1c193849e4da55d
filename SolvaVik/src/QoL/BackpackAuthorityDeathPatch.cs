/*
 * Runs after every Player.RPC_OnDeath call and passes that player to BackpackAuthority's
 * dedicated-server death notification.
 */
using HarmonyLib;

namespace SolvaVik.QoL
{
    /// <summary>
    /// Postfix on Player.RPC_OnDeath: reports the dying player to
    /// BackpackAuthority so deaths on a dedicated server are handled too.
    /// </summary>
    [HarmonyPatch(typeof(Player), "RPC_OnDeath")]
    internal static class BackpackAuthorityDeathPatch
    {
        /// <summary>
        /// Harmony fills __instance with the Player whose RPC_OnDeath has just finished.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            BackpackAuthority.NotifyDedicatedPlayerDeath(__instance);
        }
    }
}
