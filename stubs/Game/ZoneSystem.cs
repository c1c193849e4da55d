// Stand-in for the game's ZoneSystem: the world's global keys (lower-case names such as
// "defeated_eikthyr" or "nocraftcost", optionally followed by a space and a value) and its ground,
// a flat plane at m_groundHeight.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZoneSystem
{
    private readonly Dictionary<string, string> m_globalKeys = new Dictionary<string, string>();
    public float m_groundHeight;

    public static ZoneSystem instance { get; internal set; }

    private static void Split(string key, out string name, out string value)
    {
        key = (key ?? "").Trim().ToLowerInvariant();
        int space = key.IndexOf(' ');
        name = space < 0 ? key : key.Substring(0, space);
        value = space < 0 ? "" : key.Substring(space + 1).Trim();
    }

    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());

    public bool GetGlobalKey(string name)
    {
        Split(name, out string key, out _);
        return m_globalKeys.ContainsKey(key);
    }

    public bool GetGlobalKey(string name, out string value)
    {
        Split(name, out string key, out _);
        return m_globalKeys.TryGetValue(key, out value);
    }

    public void SetGlobalKey(GlobalKeys key) => SetGlobalKey(key.ToString());

    public void SetGlobalKey(GlobalKeys key, float value) =>
        SetGlobalKey(key + " " + value.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>Sets a key ("name" or "name value").</summary>
    public void SetGlobalKey(string name)
    {
        Split(name, out string key, out string value);
        if (key.Length > 0)
            m_globalKeys[key] = value;
    }

    public void RemoveGlobalKey(GlobalKeys key) => RemoveGlobalKey(key.ToString());

    public void RemoveGlobalKey(string name)
    {
        Split(name, out string key, out _);
        m_globalKeys.Remove(key);
    }

    public float GetGroundHeight(Vector3 p) => m_groundHeight;

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = m_groundHeight;
        return true;
    }
}
