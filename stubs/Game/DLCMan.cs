// Stand-in for the game's DLCMan: knows which DLCs are installed (none until the driver installs one).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class DLCMan
{
    private readonly HashSet<string> m_installed = new HashSet<string>();

    public static DLCMan instance { get; } = new DLCMan();

    public bool IsDLCInstalled(string name) => string.IsNullOrEmpty(name) || m_installed.Contains(name);

    internal void SetInstalled(string name, bool installed)
    {
        if (installed)
            m_installed.Add(name);
        else
            m_installed.Remove(name);
    }

    internal void Clear() => m_installed.Clear();
}
