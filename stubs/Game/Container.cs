// Stand-in for the game's Container.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class Container : Component
{
    public bool CanBeRemoved() { throw new System.NotImplementedException(); }
    public Inventory GetInventory() { throw new System.NotImplementedException(); }
    public bool IsInUse() { throw new System.NotImplementedException(); }
    public bool m_autoDestroyEmpty;
    public bool m_checkGuardStone;
    public object m_closed;
    public int m_height;
    public string m_name;
    public object m_open;
    public Container.PrivacySetting m_privacy;
    public GameObject m_rootObjectOverride;
    public object m_wagon;
    public int m_width;
    public void SetInUse(bool inUse) { throw new System.NotImplementedException(); }
    public enum PrivacySetting
    {
        Group,
        Private,
        Public,
    }
}
