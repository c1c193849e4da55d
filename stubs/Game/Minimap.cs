// Stand-in for the game's Minimap: the map in its three modes (hidden, small corner map, large
// map toggled with the "Map" button) and its pins. Each frame UpdatePins gives every pin an icon
// (and a name label when it has a name) under the open map's pin root, placed by the pin's world
// position, and drops the visuals of removed pins.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        None,
        Small,
        Large,
    }

    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Death,
        Bed,
        Icon4,
        Shout,
        None,
        Boss,
        Player,
        RandomEvent,
        Ping,
        EventArea,
    }

    public partial class PinData
    {
        public string m_name;
        public Minimap.PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public object m_author;
        public Transform m_uiElement;
        public Image m_iconElement;
        public Minimap.PinNameData m_NamePinData;
    }

    public partial class PinNameData
    {
        public GameObject PinNameGameObject;
        public TMP_Text PinNameText;
        public Minimap.PinData ParentPin;

        public PinNameData(Minimap.PinData pin) => ParentPin = pin;
    }

    public static Minimap instance { get; private set; }

    public MapMode m_mode = MapMode.None;
    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public RectTransform m_pinRootSmall;
    public RectTransform m_pinRootLarge;
    public RectTransform m_pinNameRootSmall;
    public RectTransform m_pinNameRootLarge;
    public float m_pixelSize = 64f;
    public float m_smallZoom = 0.01f;
    public float m_largeZoom = 0.1f;
    public Sprite[] m_icons = new Sprite[0];
    private readonly List<PinData> m_pins = new List<PinData>();
    private readonly List<PinData> m_removedPins = new List<PinData>();

    private void Awake()
    {
        instance = this;
        SetMapMode(MapMode.Small);
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player && !InventoryGui.IsVisible() && !Menu.IsVisible() && !Console.IsVisible() && !TextInput.IsVisible()
            && !(Chat.instance && Chat.instance.HasFocus()) && (ZInput.GetButtonDown("Map") || ZInput.GetButtonDown("JoyMap")))
            SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        UpdatePins();
    }

    public static bool IsOpen() => instance && instance.m_mode == MapMode.Large;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        if (m_smallRoot)
            m_smallRoot.SetActive(mode == MapMode.Small);
        if (m_largeRoot)
            m_largeRoot.SetActive(mode == MapMode.Large);
    }

    public Minimap.PinData AddPin(Vector3 pos, Minimap.PinType type, string name, bool save, bool isChecked, long ownerID = 0, object author = null)
    {
        var pin = new PinData
        {
            m_type = type,
            m_name = name ?? "",
            m_pos = pos,
            m_save = save,
            m_checked = isChecked,
            m_ownerID = ownerID,
            m_author = author,
            m_icon = (int)type < m_icons.Length ? m_icons[(int)type] : null,
        };
        if (!string.IsNullOrEmpty(pin.m_name))
            pin.m_NamePinData = new PinNameData(pin);
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(Minimap.PinData pin)
    {
        if (pin != null && m_pins.Remove(pin))
            m_removedPins.Add(pin);
    }

    /// <summary>Removes the pin of that type nearest the position (within the radius); true if one was.</summary>
    public bool RemovePin(Vector3 pos, float radius)
    {
        PinData closest = GetClosestPin(pos, radius);
        if (closest == null)
            return false;
        RemovePin(closest);
        return true;
    }

    public Minimap.PinData GetClosestPin(Vector3 pos, float radius)
    {
        PinData best = null;
        float bestDistance = radius;
        foreach (PinData pin in m_pins)
        {
            float distance = Vector3.Distance(pin.m_pos, pos);
            if (distance <= bestDistance)
            {
                best = pin;
                bestDistance = distance;
            }
        }
        return best;
    }

    public List<Minimap.PinData> GetPins() => new List<PinData>(m_pins);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdatePins()
    {
        foreach (PinData removed in m_removedPins)
            DestroyPinVisuals(removed);
        m_removedPins.Clear();
        RectTransform root = m_mode == MapMode.Large ? m_pinRootLarge : m_pinRootSmall;
        RectTransform nameRoot = m_mode == MapMode.Large ? m_pinNameRootLarge : m_pinNameRootSmall;
        float zoom = m_mode == MapMode.Large ? m_largeZoom : m_smallZoom;
        Vector3 centre = Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;
        foreach (PinData pin in m_pins)
        {
            if (m_mode == MapMode.None || root == null)
            {
                DestroyPinVisuals(pin);
                continue;
            }
            if (pin.m_uiElement == null || pin.m_uiElement.parent != root)
            {
                DestroyPinVisuals(pin);
                var icon = new GameObject("pin", typeof(RectTransform));
                icon.transform.SetParent(root, false);
                pin.m_iconElement = icon.AddComponent<Image>();
                pin.m_uiElement = icon.transform;
            }
            pin.m_iconElement.sprite = pin.m_icon;
            pin.m_iconElement.color = pin.m_checked ? new Color(1f, 1f, 1f, 0.5f) : Color.white;
            // Unlike the game's map, which the player can pan and zoom when it is large, both
            // modes here are centred on the local player at a fixed zoom. For example, a pin 100
            // units east of the player, with zoom 0.1 and pixel size 64, lands 640 pixels right of
            // the centre.
            var position = new Vector2((pin.m_pos.x - centre.x) * zoom * m_pixelSize, (pin.m_pos.z - centre.z) * zoom * m_pixelSize);
            ((RectTransform)pin.m_uiElement).anchoredPosition = position;
            if (pin.m_NamePinData == null)
                continue;
            if (pin.m_NamePinData.PinNameGameObject == null)
            {
                var label = new GameObject("pin_name", typeof(RectTransform));
                label.transform.SetParent(nameRoot != null ? nameRoot : root, false);
                pin.m_NamePinData.PinNameText = label.AddComponent<TMP_Text>();
                pin.m_NamePinData.PinNameGameObject = label;
            }
            pin.m_NamePinData.PinNameText.text = Localization.instance != null ? Localization.instance.Localize(pin.m_name) : pin.m_name;
            ((RectTransform)pin.m_NamePinData.PinNameGameObject.transform).anchoredPosition = position + new Vector2(0f, -16f);
        }
    }

    private static void DestroyPinVisuals(PinData pin)
    {
        if (pin.m_uiElement != null)
            Object.Destroy(pin.m_uiElement.gameObject);
        pin.m_uiElement = null;
        pin.m_iconElement = null;
        if (pin.m_NamePinData != null)
        {
            if (pin.m_NamePinData.PinNameGameObject != null)
                Object.Destroy(pin.m_NamePinData.PinNameGameObject);
            pin.m_NamePinData.PinNameGameObject = null;
            pin.m_NamePinData.PinNameText = null;
        }
    }
}
