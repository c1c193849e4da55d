// Stand-in for the game's Minimap.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class Minimap
{
    public Minimap.PinData AddPin(Vector3 pos, Minimap.PinType type, string name, bool save, bool isChecked, long ownerID, object arg6) { throw new System.NotImplementedException(); }
    public static Minimap instance { get; }
    public static bool IsOpen() { throw new System.NotImplementedException(); }
    public void RemovePin(Minimap.PinData pin) { throw new System.NotImplementedException(); }
    public enum MapMode
    {
        Large,
    }
    public partial class PinData
    {
        public Image m_iconElement;
        public string m_name;
        public Minimap.PinNameData m_NamePinData;
        public Vector3 m_pos;
        public Minimap.PinType m_type;
        public Transform m_uiElement;
    }
    public partial class PinNameData
    {
        public GameObject PinNameGameObject;
        public TMP_Text PinNameText;
    }
    public enum PinType
    {
        Death,
    }
}
