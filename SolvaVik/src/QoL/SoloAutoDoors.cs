/*
 * Closes doors automatically in solo play after a configurable delay. A Harmony postfix on
 * Door.UpdateState passes each door and its private network view to Observe. Observe records when
 * an eligible owned door was first seen open and forgets it once it is closed. Tick runs at most
 * five times a second: it sets the ZDO state of each door open longer than the delay back to zero,
 * and drops entries that closed or became invalid. Disabling the feature or leaving solo
 * automation clears all tracking on the next Tick.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SolvaVik.QoL
{
    [HarmonyPatch(typeof(Door), "UpdateState")]
    internal static class SoloAutoDoorStatePatch
    {
        /// <summary>
        /// ___m_nview receives the door's private m_nview field through Harmony's triple-underscore
        /// injection.
        /// </summary>
        private static void Postfix(Door __instance, ZNetView ___m_nview)
        {
            Plugin.Instance?.SoloDoors?.Observe(__instance, ___m_nview);
        }
    }

    /// <summary>
    /// Closes Valheim's native doors after a delay while solo automation is active.
    /// </summary>
    internal sealed class SoloAutoDoors
    {
        private readonly ConfigEntry<bool> enabled;
        private readonly ConfigEntry<float> delay;
        private readonly Dictionary<ZNetView, float> openedAt = new Dictionary<ZNetView, float>();
        private readonly List<ZNetView> finished = new List<ZNetView>();
        private float nextTick;

        internal SoloAutoDoors(ConfigFile config)
        {
            enabled = config.Bind("AutoDoors",
                "Enabled", true,
                "Close supported doors automatically in solo worlds.");
            // AcceptableValueRange limits the delay to 0.5–120 seconds.
            delay = config.Bind("AutoDoors",
                "DelaySeconds", 5f,
                new ConfigDescription("Seconds to wait before closing an open door.",
                    new AcceptableValueRange<float>(.5f, 120f)));
        }

        internal void Observe(Door door, ZNetView view)
        {
            // Doors that cannot be closed, doors that need a key, and views this client does not
            // own are never tracked.
            if (!enabled.Value || !SoloAutomation.IsActive || door.m_canNotBeClosed ||
                door.m_keyItem != null || view == null || !view.IsValid() || !view.IsOwner()) return;
            // A state of zero means closed. TryAdd keeps the first timestamp, so repeated updates
            // while the door stays open do not restart the countdown.
            if (view.GetZDO().GetInt(ZDOVars.s_state, 0) == 0) openedAt.Remove(view);
            else openedAt.TryAdd(view, Time.unscaledTime);
        }

        internal void Clear() { openedAt.Clear(); finished.Clear(); nextTick = 0f; }

        internal void Tick()
        {
            if (!enabled.Value || !SoloAutomation.IsActive)
            {
                if (openedAt.Count > 0) Clear(); return;
            }
            float now = Time.unscaledTime;
            if (now < nextTick || openedAt.Count == 0) return;
            // Limits work to one pass every 0.2 s.
            nextTick = now + .2f;
            // Example: a door first seen open at 10.0 with a 5 s delay closes on the first tick at
            // or after 15.0, so up to 0.2 s late.
            foreach (var tracked in openedAt)
            {
                var view = tracked.Key;
                // Unity's == null also catches destroyed views, so they are queued for removal.
                if (view == null || !view.IsValid() || !view.IsOwner()) { finished.Add(view); continue; }
                var zdo = view.GetZDO();
                if (zdo.GetInt(ZDOVars.s_state, 0) == 0) finished.Add(view);
                else if (now - tracked.Value >= delay.Value)
                {
                    zdo.Set(ZDOVars.s_state, 0);
                    finished.Add(view);
                }
            }
            // Removal waits until after the loop, because removing from a Dictionary while
            // enumerating it throws.
            foreach (var view in finished) openedAt.Remove(view);
            finished.Clear();
        }
    }

}
