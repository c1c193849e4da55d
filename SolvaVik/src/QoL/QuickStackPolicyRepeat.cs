using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SolvaVik.QoL
{
    /// <summary>
    /// Allows quick-stack deposits into a chest only when it is not marked Private and lies inside
    /// no enabled private area. The area list and its checks are reached by reflection. A missing
    /// member, a non-enumerable list or any exception refuses the deposit.
    /// </summary>
    static class QuickStackPolicy
    {
        /// <summary>
        /// Resolved once when the class initializes; each stays null if the member is not found,
        /// which `CanStore` treats as a refusal.
        /// </summary>
        static readonly FieldInfo Areas = AccessTools.Field(
            typeof(PrivateArea), "m_allAreas");
        static readonly MethodInfo Enabled = AccessTools.Method(
            typeof(PrivateArea), "IsEnabled", Type.EmptyTypes);
        static readonly MethodInfo Inside = AccessTools.Method(
            typeof(PrivateArea), "IsInside",
            new[] { typeof(Vector3), typeof(float) });

        internal static bool CanStore(Container chest)
        {
            if (chest == null ||
                chest.m_privacy == Container.PrivacySetting.Private)
            {
                return false;
            }
            if (Areas == null || Enabled == null || Inside == null)
            {
                return false;
            }
            try
            {
                if (!(Areas.GetValue(null) is IEnumerable all))
                {
                    return false;
                }
                foreach (var candidate in all)
                {
                    var area = candidate as PrivateArea;
                    // A radius of 0 tests only the chest's own position against each enabled area.
                    if (area == null || !(bool)Enabled.Invoke(area, null) ||
                        !(bool)Inside.Invoke(area, new object[] {
                            chest.transform.position, 0f }))
                    {
                        continue;
                    }
                    return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
