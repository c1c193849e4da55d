// Stand-in for the game's InventoryGrid: draws an inventory as a grid of cells (one Element per
// cell, each a GameObject under m_gridRoot with children "icon", "amount", "quality", "binding",
// "equiped", "queued", "noteleport", "durability" and "selected"), rebuilt when the inventory's size
// changes and refilled from its items on every UpdateInventory. A click on a cell is reported to
// m_onSelected (with the modifier) or m_onRightClick; DropItem puts a dragged item (or part of
// its stack) on a cell: onto an empty cell, onto a stack of the same item, or swapped with another
// (a whole stack moved within one grid keeps its identity and only changes cell).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class InventoryGrid : MonoBehaviour
{
    public enum Modifier
    {
        Select,
        Split,
        Move,
        Drop,
    }

    public class Element
    {
        public Vector2i m_pos;
        public GameObject m_go;
        public Image m_icon;
        public TMP_Text m_amount;
        public TMP_Text m_quality;
        public TMP_Text m_binding;
        public Image m_equiped;
        public Image m_queued;
        public GameObject m_selected;
        public Image m_noteleport;
        public Image m_durability;
        public UITooltip m_tooltip;
        public bool m_used;
    }

    public RectTransform m_gridRoot;
    public float m_elementSpace = 70f;
    public GameObject m_elementPrefab;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, InventoryGrid.Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    private readonly List<Element> m_elements = new List<Element>();
    private Inventory m_inventory;
    private int m_width = 4;
    private int m_height = 4;

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    private void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null)
        {
            foreach (Element element in m_elements)
                if (element.m_go)
                    element.m_go.SetActive(false);
            return;
        }
        int width = m_inventory.GetWidth(), height = m_inventory.GetHeight();
        if (width != m_width || height != m_height || m_elements.Count != width * height)
            Rebuild(width, height);
        foreach (Element element in m_elements)
            element.m_used = false;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            Element element = GetElement(item.m_gridPos.x, item.m_gridPos.y, width);
            if (element == null)
                continue;
            element.m_used = true;
            // Only the icon's visibility, tint and name are set here; the sprite is never
            // assigned, unlike the game's grid, which sets it from the item's icon.
            element.m_icon.gameObject.SetActive(true);
            element.m_icon.color = item == dragItem ? new Color(0.5f, 0.5f, 0.5f, 1f) : Color.white;
            element.m_icon.gameObject.name = "icon";
            int maxStack = item.m_shared != null ? item.m_shared.m_maxStackSize : 1;
            element.m_amount.gameObject.SetActive(maxStack > 1);
            element.m_amount.text = maxStack > 1 ? item.m_stack + "/" + maxStack : "";
            int maxQuality = item.m_shared != null ? item.m_shared.m_maxQuality : 1;
            element.m_quality.gameObject.SetActive(maxQuality > 1);
            element.m_quality.text = item.m_quality.ToString();
            element.m_equiped.gameObject.SetActive(player && item.m_equipped);
            element.m_queued.gameObject.SetActive(player && player.IsEquipActionQueued(item));
            // The durability bar is always hidden in this stub, unlike the game's grid, which
            // shows it for items that use durability and are below their maximum.
            element.m_durability.gameObject.SetActive(false);
            element.m_tooltip.Set(item.m_shared != null ? item.m_shared.m_name : "", "");
        }
        foreach (Element element in m_elements)
            if (!element.m_used)
            {
                element.m_icon.gameObject.SetActive(false);
                element.m_amount.gameObject.SetActive(false);
                element.m_quality.gameObject.SetActive(false);
                element.m_equiped.gameObject.SetActive(false);
                element.m_queued.gameObject.SetActive(false);
                element.m_durability.gameObject.SetActive(false);
                element.m_tooltip.Set("", "");
            }
    }

    private void Rebuild(int width, int height)
    {
        foreach (Element old in m_elements)
            if (old.m_go)
                Object.Destroy(old.m_go);
        m_elements.Clear();
        m_width = width;
        m_height = height;
        Transform root = m_gridRoot ? (Transform)m_gridRoot : transform;
        if (m_gridRoot)
            m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height * m_elementSpace);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                GameObject go = m_elementPrefab ? Object.Instantiate(m_elementPrefab, root, false) : NewElementObject(root);
                go.name = "element (" + x + "," + y + ")";
                go.SetActive(true);
                var rect = (RectTransform)go.transform;
                rect.anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                var element = new Element
                {
                    m_pos = new Vector2i(x, y),
                    m_go = go,
                    m_icon = Child(go, "icon").GetComponent<Image>(),
                    m_amount = Child(go, "amount").GetComponent<TMP_Text>(),
                    m_quality = Child(go, "quality").GetComponent<TMP_Text>(),
                    m_binding = Child(go, "binding").GetComponent<TMP_Text>(),
                    m_equiped = Child(go, "equiped").GetComponent<Image>(),
                    m_queued = Child(go, "queued").GetComponent<Image>(),
                    m_selected = Child(go, "selected").gameObject,
                    m_noteleport = Child(go, "noteleport").GetComponent<Image>(),
                    m_durability = Child(go, "durability").GetComponent<Image>(),
                    m_tooltip = go.GetComponent<UITooltip>(),
                };
                element.m_binding.text = y == 0 && x < 8 && m_inventory != null && Player.m_localPlayer && m_inventory == Player.m_localPlayer.GetInventory() ? (x + 1).ToString() : "";
                element.m_binding.gameObject.SetActive(element.m_binding.text.Length > 0);
                element.m_selected.SetActive(false);
                m_elements.Add(element);
            }
    }

    private static Transform Child(GameObject go, string name) => go.transform.Find(name);

    /// <summary>A cell: an Image with the named children an Element reads.</summary>
    private static GameObject NewElementObject(Transform parent)
    {
        var go = new GameObject("element", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        go.AddComponent<Image>();
        go.AddComponent<UITooltip>();
        foreach (string name in new[] { "icon", "equiped", "queued", "noteleport", "durability" })
            NewChild(go, name).AddComponent<Image>();
        foreach (string name in new[] { "amount", "quality", "binding" })
            NewChild(go, name).AddComponent<TMP_Text>();
        NewChild(go, "selected");
        return go;
    }

    private static GameObject NewChild(GameObject parent, string name)
    {
        var child = new GameObject(name, typeof(RectTransform));
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    private Element GetElement(int x, int y, int width)
    {
        int index = y * width + x;
        return x >= 0 && x < width && index >= 0 && index < m_elements.Count ? m_elements[index] : null;
    }

    /// <summary>The element drawn at a cell, or null.</summary>
    public Element GetElement(Vector2i pos) => GetElement(pos.x, pos.y, m_width);

    /// <summary>Driver: a click on a cell (left click with the given modifier).</summary>
    public void OnLeftClick(Vector2i pos, InventoryGrid.Modifier mod = Modifier.Select)
    {
        ItemDrop.ItemData item = m_inventory?.GetItemAt(pos.x, pos.y);
        m_onSelected?.Invoke(this, item, pos, mod);
    }

    /// <summary>Driver: a right click on a cell.</summary>
    public void OnRightClick(Vector2i pos)
    {
        ItemDrop.ItemData item = m_inventory?.GetItemAt(pos.x, pos.y);
        m_onRightClick?.Invoke(this, item, pos);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        if (m_inventory == null || fromInventory == null || item == null || amount <= 0)
            return false;
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_inventory.GetWidth() || pos.y >= m_inventory.GetHeight())
            return false;
        ItemDrop.ItemData target = m_inventory.GetItemAt(pos.x, pos.y);
        if (target == item)
            return true;
        amount = Math.Min(amount, item.m_stack);
        if (fromInventory == m_inventory && amount == item.m_stack && (target == null || target.m_shared.m_name != item.m_shared.m_name
            || target.m_quality != item.m_quality || target.m_shared.m_maxStackSize <= 1))
        {
            // A whole stack moved within one grid only changes cell (swapping with a different item there).
            if (target != null)
                target.m_gridPos = item.m_gridPos;
            item.m_gridPos = pos;
            m_inventory.Changed();
            return true;
        }
        if (target == null)
        {
            if (amount == item.m_stack)
            {
                Vector2i from = item.m_gridPos;
                fromInventory.RemoveItem(item);
                if (m_inventory.AddItem(item, pos))
                    return true;
                fromInventory.AddItem(item, from);
                return false;
            }
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = amount;
            if (!m_inventory.AddItem(part, pos))
                return false;
            fromInventory.RemoveItem(item, amount);
            return true;
        }
        bool sameKind = target.m_shared.m_name == item.m_shared.m_name && target.m_quality == item.m_quality
            && target.m_shared.m_maxStackSize > 1;
        if (sameKind)
        {
            int moved = Math.Min(amount, target.m_shared.m_maxStackSize - target.m_stack);
            if (moved <= 0)
                return false;
            if (!fromInventory.RemoveItem(item, moved))
                return false;
            target.m_stack += moved;
            m_inventory.Changed();
            return true;
        }
        // A different item: only a whole stack swaps places with it.
        if (amount != item.m_stack)
            return false;
        Vector2i source = item.m_gridPos;
        fromInventory.RemoveItem(item);
        m_inventory.RemoveItem(target);
        if (m_inventory.AddItem(item, pos))
        {
            if (fromInventory.AddItem(target, source))
                return true;
            m_inventory.RemoveItem(item);
        }
        m_inventory.AddItem(target, pos);
        fromInventory.AddItem(item, source);
        return false;
    }
}
