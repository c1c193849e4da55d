/*
 * Quick-stack may use a chest only if it is not private and not inside any enabled private area.
 * Areas are read by reflection. A missing member or a thrown exception answers false.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SolvaVik.QoL;

internal static class QuickStackPolicy
{
    static readonly FieldInfo Areas = AccessTools.Field(typeof(PrivateArea), "m_allAreas");
    static readonly MethodInfo Enabled = AccessTools.Method(typeof(PrivateArea), "IsEnabled", System.Type.EmptyTypes);
    static readonly MethodInfo Inside = AccessTools.Method(typeof(PrivateArea), "IsInside", new[] { typeof(Vector3), typeof(float) });

    internal static bool CanStore(Container chest)
    {
        if (chest == null || chest.m_privacy == Container.PrivacySetting.Private) return false;
        if (Areas == null || Enabled == null || Inside == null) return false;
        try
        {
            if (Areas.GetValue(null) is not System.Collections.IEnumerable areas) return false;
            foreach (object area in areas)
                if (area is PrivateArea home && home && (bool)Enabled.Invoke(home, null) && (bool)Inside.Invoke(home, new object[] { chest.transform.position, 0f })) return false;
            return true;
        }
        catch { return false; }
    }
}
