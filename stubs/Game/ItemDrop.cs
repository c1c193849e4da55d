// Stand-in for the game's ItemDrop.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class ItemDrop : Component
{
    public bool CanPickup(bool autoPickupDelay) { throw new System.NotImplementedException(); }
    public static void DropItem(ItemDrop.ItemData item, int amount, Vector3 position, Quaternion rotation) { throw new System.NotImplementedException(); }
    public static void LoadFromZDO(ItemDrop.ItemData itemData, ZDO zdo, int version) { throw new System.NotImplementedException(); }
    public ItemDrop.ItemData m_itemData;
    public partial class ItemData
    {
        public ItemDrop.ItemData Clone() { throw new System.NotImplementedException(); }
        public float GetMaxDurability() { throw new System.NotImplementedException(); }
        public static (int, ItemDrop.ItemData) Load(ZPackage pkg, Version.Item version) { throw new System.NotImplementedException(); }
        public bool m_cheated;
        public Dictionary<string, string> m_customData;
        public GameObject m_dropPrefab;
        public float m_durability;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public int m_quality;
        public ItemDrop.ItemData.SharedData m_shared;
        public int m_stack;
        public int m_variant;
        public int m_worldLevel;
        public enum ItemType
        {
            Attach_Atgeir,
            Bow,
            Chest,
            Consumable,
            Hands,
            Helmet,
            Legs,
            OneHandedWeapon,
            Shield,
            Shoulder,
            Tool,
            Torch,
            Trinket,
            TwoHandedWeapon,
            TwoHandedWeaponLeft,
            Utility,
        }
        public partial class SharedData
        {
            public bool m_canBeReparied;
            public StatusEffect m_equipStatusEffect;
            public float m_food;
            public float m_foodBurnTime;
            public float m_foodEitr;
            public float m_foodStamina;
            public ItemDrop.ItemData.ItemType m_itemType;
            public int m_maxQuality;
            public int m_maxStackSize;
            public string m_name;
        }
    }
}
