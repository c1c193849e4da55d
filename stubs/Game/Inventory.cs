// Stand-in for the game's Inventory: a width x height grid of item stacks. The items are one list
// (GetAllItems returns the live list), each item's m_gridPos is its cell. Adding stacks onto
// matching stacks (same name, quality and world level) up to the item's max stack size, then into
// the first empty cell (FindEmptySlot); removing, counting, moving, weight, teleportability, and
// saving/loading through a ZPackage (format int, ushort count, one ItemData record per stack).
// Every change ends in Changed(), which updates the weight and calls m_onChanged.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Inventory
{
    private const int CurrentVersion = (int)Version.Item.Current;

    private string m_name;
    private int m_width = 4;
    private int m_height = 4;
    private List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private float m_totalWeight;
    private bool m_temoraryInventory;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>Resizes the grid (items keep their cells) and reports the change.</summary>
    public void SetSize(int width, int height)
    {
        m_width = width;
        m_height = height;
        Changed();
    }
    public int NrOfItems() => m_inventory.Count;

    private static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;

    private static bool TopFirst(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        return type == ItemDrop.ItemData.ItemType.Ammo || type == ItemDrop.ItemData.ItemType.Consumable ||
            item.IsEquipable();
    }

    // ---- adding ----

    /// <summary>Adds the whole stack: onto matching stacks first, the rest into the first empty
    /// cell. If there is no empty cell and the stacks cannot take it all, nothing changes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null || item.m_stack <= 0)
            return false;
        Vector2i slot = FindEmptySlot(TopFirst(item));
        if (slot.x < 0 || slot.y < 0)
        {
            if (FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel, item.m_quality) < item.m_stack)
                return false;
        }
        if (item.m_shared.m_maxStackSize > 1)
        {
            while (item.m_stack > 0)
            {
                ItemDrop.ItemData stack = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
                if (stack == null || stack == item)
                    break;
                int moved = Math.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
                stack.m_stack += moved;
                item.m_stack -= moved;
            }
        }
        if (item.m_stack > 0)
        {
            if (slot.x < 0 || slot.y < 0 || GetItemAt(slot.x, slot.y) != null)
            {
                Changed();
                return false;
            }
            item.m_gridPos = slot;
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    /// <summary>Puts the item at the cell: into an empty cell, or onto a matching stack there that
    /// has room for all of it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null || item.m_shared == null || pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height)
            return false;
        ItemDrop.ItemData there = GetItemAt(pos.x, pos.y);
        if (there == null)
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
            Changed();
            return true;
        }
        if (there == item || !SameKind(there, item) || there.m_stack + item.m_stack > there.m_shared.m_maxStackSize)
            return false;
        there.m_stack += item.m_stack;
        Changed();
        return true;
    }

    /// <summary>Makes a new stack of the named item prefab and adds it; returns the item, or null
    /// when the prefab is unknown or the stack does not fit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        bool pickedUp = false, int worldLevel = 0)
    {
        ItemDrop.ItemData item = NewItem(name);
        if (item == null)
            return null;
        item.m_stack = Math.Min(stack, item.m_shared.m_maxStackSize);
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_durability = item.GetMaxDurability();
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName ?? "";
        item.m_pickedUp = pickedUp;
        item.m_worldLevel = worldLevel;
        return AddItem(item) ? item : null;
    }

    /// <summary>Makes a stack of the named item prefab with every saved field and puts it at the
    /// cell, whatever is there (the form the game's loader uses).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(string name, int stack, float durability, Vector2i pos, bool equipped, int quality, int variant,
        long crafterID, string crafterName, Dictionary<string, string> customData, int worldLevel, bool pickedUp)
    {
        if (!PlaceNew(name, stack, durability, pos, equipped, quality, variant, crafterID, crafterName, customData, worldLevel, pickedUp))
            return false;
        Changed();
        return true;
    }

    private bool PlaceNew(string name, int stack, float durability, Vector2i pos, bool equipped, int quality, int variant,
        long crafterID, string crafterName, Dictionary<string, string> customData, int worldLevel, bool pickedUp)
    {
        ItemDrop.ItemData item = NewItem(name);
        if (item == null || pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height)
            return false;
        item.m_stack = stack;
        item.m_durability = durability;
        item.m_equipped = equipped;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName ?? "";
        item.m_customData = customData == null ? new Dictionary<string, string>() : new Dictionary<string, string>(customData);
        item.m_worldLevel = worldLevel;
        item.m_pickedUp = pickedUp;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        return true;
    }

    private static ItemDrop.ItemData NewItem(string name)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
            return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_equipped = false;
        return item;
    }

    /// <summary>True when the whole given amount (or the item's stack when stack is below 0) fits.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null || item.m_shared == null)
            return false;
        if (stack <= 0)
            stack = item.m_stack;
        int space = FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel, item.m_quality);
        return space + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
    }

    /// <summary>The first empty cell, rows from the top (or from the bottom), or (-1,-1).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2i FindEmptySlot(bool topFirst)
    {
        if (topFirst)
        {
            for (int y = 0; y < m_height; y++)
                for (int x = 0; x < m_width; x++)
                    if (GetItemAt(x, y) == null)
                        return new Vector2i(x, y);
        }
        else
        {
            for (int y = m_height - 1; y >= 0; y--)
                for (int x = 0; x < m_width; x++)
                    if (GetItemAt(x, y) == null)
                        return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    /// <summary>A stack of the item that is not full yet, or null.</summary>
    public ItemDrop.ItemData FindFreeStackItem(string name, int quality, int worldLevel)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && item.m_quality == quality && item.m_worldLevel == worldLevel &&
                item.m_stack < item.m_shared.m_maxStackSize)
                return item;
        return null;
    }

    /// <summary>Room left in the stacks of the named item (any quality when quality is below 0).</summary>
    public int FindFreeStackSpace(string name, int worldLevel, int quality = -1)
    {
        int space = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && item.m_worldLevel == worldLevel && (quality < 0 || item.m_quality == quality))
                space += Math.Max(0, item.m_shared.m_maxStackSize - item.m_stack);
        return space;
    }

    /// <summary>Moves the item (or the given amount of it) from another inventory into this one:
    /// onto a matching stack or into an empty cell, at the given cell when x and y are set.</summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount = -1, int x = -1, int y = -1)
    {
        if (fromInventory == null || item == null || !fromInventory.ContainsItem(item))
            return false;
        if (amount < 0 || amount > item.m_stack)
            amount = item.m_stack;
        if (amount <= 0)
            return false;
        ItemDrop.ItemData part = item.Clone();
        part.m_stack = amount;
        part.m_equipped = false;
        bool added = x >= 0 && y >= 0 ? AddItem(part, new Vector2i(x, y)) : AddItem(part);
        if (!added)
        {
            // A partial merge left the rest in part: take back only what moved.
            int moved = amount - part.m_stack;
            if (moved > 0)
                fromInventory.RemoveItem(item, moved);
            return false;
        }
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    // ---- removing ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item))
            return false;
        Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || amount <= 0 || !m_inventory.Contains(item) || amount > item.m_stack)
            return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0)
            m_inventory.Remove(item);
        Changed();
        return true;
    }

    /// <summary>Removes the given amount of the named item (matching quality when itemQuality is
    /// 0 or more, and the world's level when worldLevelBased), smallest stacks first.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        var matches = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && (itemQuality < 0 || item.m_quality == itemQuality) &&
                (!worldLevelBased || item.m_worldLevel >= Game.m_worldLevel))
                matches.Add(item);
        matches.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (ItemDrop.ItemData item in matches)
        {
            if (amount <= 0)
                break;
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0)
                m_inventory.Remove(item);
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    // ---- queries ----

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y)
                return item;
        return null;
    }

    public bool ContainsItem(ItemDrop.ItemData item) => item != null && m_inventory.Contains(item);

    /// <summary>The first stack of the named item (matching quality when quality is 0 or more).</summary>
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            string itemName = isPrefabName ? (item.m_dropPrefab ? item.m_dropPrefab.name : "") : item.m_shared.m_name;
            if (itemName == name && (quality < 0 || item.m_quality == quality))
                return item;
        }
        return null;
    }

    /// <summary>How many of the named item the inventory holds (quality 0 or more matches that
    /// quality; matchWorldLevel counts only items at or above the world's level).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality) &&
                (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel))
                count += item.m_stack;
        return count;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetTotalWeight() => m_totalWeight;

    private void UpdateTotalWeight()
    {
        float weight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory)
            weight += item.GetWeight();
        m_totalWeight = weight;
    }

    /// <summary>False when an item that may not pass a portal is inside (ignored when the player
    /// carries everything through).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTeleportable(bool ignoreRestrictions = false)
    {
        if (ignoreRestrictions)
            return true;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (!item.m_shared.m_teleportable)
                return false;
        return true;
    }

    /// <summary>Equipped items whose durability is below its maximum.</summary>
    public void GetWornItems(List<ItemDrop.ItemData> worn)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability())
                worn.Add(item);
    }

    /// <summary>True when a stack of one of the required resources was marked as cheated.</summary>
    public bool ItemCheated(Piece.Requirement[] resources, int itemQuality = -1, bool matchWorldLevel = true)
    {
        if (resources == null)
            return false;
        foreach (Piece.Requirement req in resources)
        {
            if (req == null || req.m_resItem == null)
                continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            foreach (ItemDrop.ItemData item in m_inventory)
                if (item.m_cheated && item.m_shared.m_name == name && (itemQuality < 0 || item.m_quality == itemQuality) &&
                    (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel))
                    return true;
        }
        return false;
    }

    // ---- change and persistence ----

    /// <summary>Called after every change: updates the weight and, unless the change came from
    /// Load or is silent, tells m_onChanged.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Changed(bool loading = false, bool silent = false)
    {
        UpdateTotalWeight();
        if (!loading && !silent)
            m_onChanged?.Invoke();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(CurrentVersion);
        pkg.Write((ushort)m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
            item.Save(pkg);
    }

    /// <summary>Replaces the contents with the saved stacks; a stack whose prefab is unknown or whose
    /// cell is off the grid is dropped.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        int count = pkg.ReadUShort();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            var (prefabHash, saved) = ItemDrop.ItemData.Load(pkg, (Version.Item)version);
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefabHash) : null;
            if (!prefab)
                continue;
            PlaceNew(prefab.name, saved.m_stack, saved.m_durability, saved.m_gridPos, saved.m_equipped, saved.m_quality,
                saved.m_variant, saved.m_crafterID, saved.m_crafterName, saved.m_customData, saved.m_worldLevel,
                saved.m_pickedUp);
        }
        Changed(true);
    }
}
