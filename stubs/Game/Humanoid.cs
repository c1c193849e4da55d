// Stand-in for the game's Humanoid: a Character with an inventory and equipment slots (hands,
// armour, utility, trinket, ammo); equipping sets the slot and the item's m_equipped flag and
// keeps the equipment status effects in the SEMan.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class Humanoid : Character
{
    public int m_inventoryWidth = 8;
    public int m_inventoryHeight = 4;
    protected Inventory m_inventory;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected ItemDrop.ItemData m_trinketItem;
    protected ItemDrop.ItemData m_ammoItem;
    protected HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, m_inventoryWidth, m_inventoryHeight);
        m_equipmentStatusEffects = new HashSet<StatusEffect>();
    }

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetRightItem() => m_rightItem;

    public ItemDrop.ItemData GetLeftItem() => m_leftItem;

    public ItemDrop.ItemData GetHelmetItem() => m_helmetItem;

    public ItemDrop.ItemData GetChestItem() => m_chestItem;

    public ItemDrop.ItemData GetLegItem() => m_legItem;

    public ItemDrop.ItemData GetShoulderItem() => m_shoulderItem;

    public ItemDrop.ItemData GetUtilityItem() => m_utilityItem;

    public ItemDrop.ItemData GetTrinketItem() => m_trinketItem;

    public static bool IsEquipable(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null)
            return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Shoulder:
            case ItemDrop.ItemData.ItemType.Utility:
            case ItemDrop.ItemData.ItemType.Trinket:
            case ItemDrop.ItemData.ItemType.Ammo:
                return true;
            default:
                return false;
        }
    }

    private static bool IsTwoHanded(ItemDrop.ItemData item) =>
        item != null && (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
                         item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft ||
                         item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Attach_Atgeir ||
                         item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !IsEquipable(item))
            return false;
        if (IsItemEquiped(item))
            return true;
        if (m_inventory == null || !m_inventory.ContainsItem(item))
            return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Torch:
                if (m_rightItem != null) UnequipItem(m_rightItem, triggerEquipEffects);
                if (IsTwoHanded(m_leftItem)) UnequipItem(m_leftItem, triggerEquipEffects);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                if (m_leftItem != null) UnequipItem(m_leftItem, triggerEquipEffects);
                if (IsTwoHanded(m_rightItem)) UnequipItem(m_rightItem, triggerEquipEffects);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                if (m_rightItem != null) UnequipItem(m_rightItem, triggerEquipEffects);
                if (m_leftItem != null) UnequipItem(m_leftItem, triggerEquipEffects);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                if (m_rightItem != null) UnequipItem(m_rightItem, triggerEquipEffects);
                if (m_leftItem != null) UnequipItem(m_leftItem, triggerEquipEffects);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                if (m_helmetItem != null) UnequipItem(m_helmetItem, triggerEquipEffects);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                if (m_chestItem != null) UnequipItem(m_chestItem, triggerEquipEffects);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                if (m_legItem != null) UnequipItem(m_legItem, triggerEquipEffects);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                if (m_shoulderItem != null) UnequipItem(m_shoulderItem, triggerEquipEffects);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                if (m_utilityItem != null) UnequipItem(m_utilityItem, triggerEquipEffects);
                m_utilityItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Trinket:
                if (m_trinketItem != null) UnequipItem(m_trinketItem, triggerEquipEffects);
                m_trinketItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
                if (m_ammoItem != null) UnequipItem(m_ammoItem, triggerEquipEffects);
                m_ammoItem = item;
                break;
        }
        // This stub changes only the slot, the m_equipped flag and the equipment status effects.
        // triggerEquipEffects is only passed on to UnequipItem, which does nothing with it, so no
        // effects play and no visible equipment is rebuilt. The game's Humanoid creates its equip
        // effects when the flag is true and refreshes the equipment visuals.
        item.m_equipped = true;
        UpdateEquipmentStatusEffects();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
            return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
        UpdateEquipmentStatusEffects();
    }

    public void UnequipAllItems()
    {
        foreach (var item in EquippedItems())
            UnequipItem(item, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        if (item == null)
            return false;
        return m_rightItem == item || m_leftItem == item || m_helmetItem == item || m_chestItem == item ||
               m_legItem == item || m_shoulderItem == item || m_utilityItem == item || m_trinketItem == item ||
               m_ammoItem == item;
    }

    protected List<ItemDrop.ItemData> EquippedItems()
    {
        var list = new List<ItemDrop.ItemData>();
        foreach (var item in new[] { m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_ammoItem })
            if (item != null && !list.Contains(item))
                list.Add(item);
        return list;
    }

    /// <summary>Adds the equip status effect of every equipped item and removes the ones no
    /// equipped item gives any more.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEquipmentStatusEffects()
    {
        var wanted = new HashSet<StatusEffect>();
        foreach (var item in EquippedItems())
            if (item.m_shared != null && item.m_shared.m_equipStatusEffect)
                wanted.Add(item.m_shared.m_equipStatusEffect);
        if (m_seman == null)
            return;
        foreach (var effect in new List<StatusEffect>(m_equipmentStatusEffects))
            if (!wanted.Contains(effect))
            {
                if (effect)
                    m_seman.RemoveStatusEffect(effect.NameHash(), true);
                m_equipmentStatusEffects.Remove(effect);
            }
        foreach (var effect in wanted)
            if (!m_equipmentStatusEffects.Contains(effect))
            {
                m_seman.AddStatusEffect(effect);
                m_equipmentStatusEffects.Add(effect);
            }
    }

    /// <summary>Drops to the ground every item whose grid position lies outside the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropInvalidItems()
    {
        if (m_inventory == null)
            return;
        foreach (var item in new List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
        {
            if (item.m_gridPos.x >= 0 && item.m_gridPos.y >= 0 && item.m_gridPos.x < m_inventory.GetWidth() && item.m_gridPos.y < m_inventory.GetHeight())
                continue;
            if (IsItemEquiped(item))
                UnequipItem(item, false);
            ItemDrop.DropItem(item, item.m_stack, transform.position + transform.forward + Vector3.up, transform.rotation);
            m_inventory.RemoveItem(item);
        }
    }

    /// <summary>Uses an item: food is eaten, equipment is equipped or unequipped.</summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null)
            inventory = m_inventory;
        // fromInventoryGui is ignored here, and nothing under the cursor is tried. In the game, a
        // call that does not come from the inventory screen first offers the item to the hovered
        // object's Interactable before eating or equipping it.
        if (item == null || inventory == null || !inventory.ContainsItem(item))
            return;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            if (ConsumeItem(inventory, item))
                inventory.RemoveItem(item, 1);
            return;
        }
        if (inventory == m_inventory && IsEquipable(item))
            ToggleEquipped(item);
    }

    protected virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item) => false;

    protected virtual bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (IsItemEquiped(item))
        {
            UnequipItem(item, true);
            return true;
        }
        return EquipItem(item, true);
    }
}
