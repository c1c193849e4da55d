// Stand-in for the game's ItemDrop: an item lying in the world (a networked object whose ZDO keeps
// the item record under ZDOVars.s_itemData and its spawn time under s_spawnTime), and its nested
// ItemData (one stack of an item: stack, quality, durability, grid position, crafter, custom data)
// with the SharedData every item of one prefab shares (name, type, stack size, weight, durability,
// food, status effects). ItemData saves to and loads from a ZPackage record.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public partial class ItemDrop : MonoBehaviour
{
    public ItemDrop.ItemData m_itemData = new ItemDrop.ItemData();
    public static float m_autoPickupDelay = 0.5f;

    private static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    private ZNetView m_nview;
    private float m_spawnTime;
    private uint m_loadedRevision = uint.MaxValue;

    public static List<ItemDrop> GetInstances() => new List<ItemDrop>(s_instances);
    internal static void ClearInstances() => s_instances.Clear();

    private void Awake()
    {
        // Each drop owns its stack; the shared data stays shared with the prefab.
        m_itemData = m_itemData.Clone();
        m_loadedRevision = uint.MaxValue;
        if (!m_itemData.m_dropPrefab && ObjectDB.instance)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(ZNetScene.GetPrefabName(gameObject));
        m_spawnTime = Time.time;
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid())
            return;
        m_nview.Register("RPC_RequestOwn", RPC_RequestOwn);
        ZDO zdo = m_nview.GetZDO();
        if (m_nview.IsOwner() && zdo.GetLong(ZDOVars.s_spawnTime, 0L) == 0L)
            zdo.Set(ZDOVars.s_spawnTime, ZNet.instance ? ZNet.instance.GetTime().Ticks : DateTime.Now.Ticks);
        if (zdo.GetByteArray(ZDOVars.s_itemData) == null)
            Save();
        Load();
    }

    private void OnDestroy() => s_instances.Remove(this);

    /// <summary>Seconds since this drop was first spawned (network time when a ZDO is bound).</summary>
    public float GetTimeSinceSpawned()
    {
        if (m_nview && m_nview.IsValid() && ZNet.instance)
        {
            long spawned = m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L);
            if (spawned > 0L)
                return (float)((ZNet.instance.GetTime().Ticks - spawned) / (double)TimeSpan.TicksPerSecond);
        }
        return Time.time - m_spawnTime;
    }

    public bool CanPickup(bool autoPickupDelay = true)
    {
        if (!this || m_itemData == null || m_itemData.m_stack <= 0)
            return false;
        if (m_nview && !m_nview.IsValid())
            return false;
        return !autoPickupDelay || GetTimeSinceSpawned() >= m_autoPickupDelay;
    }

    /// <summary>Asks the owner of this drop for ownership (granted at once when nobody owns it).</summary>
    public void RequestOwn()
    {
        if (!m_nview || !m_nview.IsValid() || m_nview.IsOwner())
            return;
        ZDO zdo = m_nview.GetZDO();
        if (!zdo.HasOwner())
        {
            m_nview.ClaimOwnership();
            return;
        }
        m_nview.InvokeRPC(zdo.GetOwner(), "RPC_RequestOwn");
    }

    private void RPC_RequestOwn(long sender)
    {
        if (m_nview.IsOwner())
            m_nview.GetZDO().SetOwner(sender);
    }

    /// <summary>Writes this drop's item into its ZDO (owner only).</summary>
    private void Save()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner())
            return;
        SaveToZDO(m_itemData, m_nview.GetZDO());
        m_loadedRevision = m_nview.GetZDO().DataRevision;
    }

    /// <summary>Reads this drop's item from its ZDO when the ZDO changed since the last read.</summary>
    private void Load()
    {
        if (!m_nview || !m_nview.IsValid())
            return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_loadedRevision)
            return;
        m_loadedRevision = zdo.DataRevision;
        LoadFromZDO(m_itemData, zdo, -1);
    }

    public static void SaveToZDO(ItemDrop.ItemData itemData, ZDO zdo)
    {
        var pkg = new ZPackage();
        itemData.Save(pkg);
        zdo.Set(ZDOVars.s_itemData, pkg.GetArray());
    }

    /// <summary>Fills the item's own fields (not its shared data) from the record saved in the ZDO.</summary>
    public static void LoadFromZDO(ItemDrop.ItemData itemData, ZDO zdo, int version)
    {
        byte[] data = zdo.GetByteArray(ZDOVars.s_itemData);
        if (itemData == null || data == null || data.Length == 0)
            return;
        var pkg = new ZPackage(data);
        var (_, loaded) = ItemDrop.ItemData.Load(pkg, version < 0 ? Version.Item.Current : (Version.Item)version);
        itemData.m_stack = loaded.m_stack;
        itemData.m_durability = loaded.m_durability;
        itemData.m_quality = loaded.m_quality;
        itemData.m_variant = loaded.m_variant;
        itemData.m_crafterID = loaded.m_crafterID;
        itemData.m_crafterName = loaded.m_crafterName;
        itemData.m_worldLevel = loaded.m_worldLevel;
        itemData.m_pickedUp = loaded.m_pickedUp;
        itemData.m_customData = loaded.m_customData;
    }

    /// <summary>Spawns a drop of the given amount of the item (its drop prefab) at the position.</summary>
    public static ItemDrop DropItem(ItemDrop.ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = item.m_dropPrefab;
        if (!prefab && ObjectDB.instance)
            prefab = ObjectDB.instance.GetItemPrefab(item.m_shared.m_name);
        if (!prefab)
            return null;
        GameObject go = Object.Instantiate(prefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null)
            return null;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = prefab;
        drop.m_itemData.m_equipped = false;
        drop.m_itemData.m_gridPos = new Vector2i(0, 0);
        if (amount > 0)
            drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    public partial class ItemData
    {
        public ItemDrop.ItemData.SharedData m_shared = new ItemDrop.ItemData.SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_cheated;
        public bool m_pickedUp;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;

        /// <summary>A copy with its own custom data; the shared data and drop prefab stay shared.</summary>
        public ItemDrop.ItemData Clone()
        {
            var copy = (ItemDrop.ItemData)MemberwiseClone();
            copy.m_customData = m_customData == null ? new Dictionary<string, string>() : new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon: case ItemType.Bow: case ItemType.Shield: case ItemType.Helmet:
                case ItemType.Chest: case ItemType.Ammo: case ItemType.Legs: case ItemType.Hands:
                case ItemType.TwoHandedWeapon: case ItemType.Torch: case ItemType.Shoulder: case ItemType.Utility:
                case ItemType.Tool: case ItemType.Attach_Atgeir: case ItemType.TwoHandedWeaponLeft: case ItemType.Trinket:
                    return true;
                default:
                    return false;
            }
        }

        public bool IsTwoHanded() =>
            m_shared.m_itemType == ItemType.TwoHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft ||
            m_shared.m_itemType == ItemType.Bow || m_shared.m_itemType == ItemType.Attach_Atgeir;

        public float GetMaxDurability() => GetMaxDurability(m_quality);

        public float GetMaxDurability(int quality) =>
            m_shared.m_maxDurability + Math.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        /// <summary>Weight of the whole stack.</summary>
        public float GetWeight(int stackOverride = -1) => m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);

        /// <summary>The prefab hash that identifies this item's kind in a save.</summary>
        public int GetPrefabHash()
        {
            if (m_dropPrefab)
                return ZNetScene.GetPrefabName(m_dropPrefab).GetStableHashCode();
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(m_shared.m_name) : null;
            return prefab ? prefab.name.GetStableHashCode() : 0;
        }

        /// <summary>Writes one item record: quality, prefab hash, stack, durability, grid position,
        /// equipped, variant, crafter id and name, custom data, world level, picked-up flag.</summary>
        public void Save(ZPackage pkg)
        {
            pkg.Write(m_quality);
            pkg.Write(GetPrefabHash());
            pkg.Write(m_stack);
            pkg.Write(m_durability);
            pkg.Write(m_gridPos);
            pkg.Write(m_equipped);
            pkg.Write(m_variant);
            pkg.Write(m_crafterID);
            pkg.Write(m_crafterName ?? "");
            var custom = m_customData ?? new Dictionary<string, string>();
            pkg.Write(custom.Count);
            foreach (KeyValuePair<string, string> pair in custom)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
            pkg.Write(m_worldLevel);
            pkg.Write(m_pickedUp);
        }

        /// <summary>Reads one item record; returns the prefab hash and an item whose shared data the
        /// caller resolves from that prefab.</summary>
        public static (int, ItemDrop.ItemData) Load(ZPackage pkg, Version.Item version)
        {
            var item = new ItemDrop.ItemData { m_shared = null };
            item.m_quality = pkg.ReadInt();
            int prefabHash = pkg.ReadInt();
            item.m_stack = pkg.ReadInt();
            item.m_durability = pkg.ReadSingle();
            item.m_gridPos = pkg.ReadVector2i();
            item.m_equipped = pkg.ReadBool();
            item.m_variant = pkg.ReadInt();
            item.m_crafterID = pkg.ReadLong();
            item.m_crafterName = pkg.ReadString();
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string key = pkg.ReadString();
                item.m_customData[key] = pkg.ReadString();
            }
            item.m_worldLevel = pkg.ReadInt();
            item.m_pickedUp = pkg.ReadBool();
            return (prefabHash, item);
        }

        public override string ToString() => (m_shared?.m_name ?? "?") + " x" + m_stack + " q" + m_quality + " @" + m_gridPos.x + "," + m_gridPos.y;

        public enum ItemType
        {
            None,
            Material,
            Consumable,
            OneHandedWeapon,
            Bow,
            Shield,
            Helmet,
            Chest,
            Ammo,
            Customization,
            Legs,
            Hands,
            Trophy,
            TwoHandedWeapon,
            Torch,
            Misc,
            Shoulder,
            Utility,
            Tool,
            Attach_Atgeir,
            Fish,
            TwoHandedWeaponLeft,
            AmmoNonEquipable,
            Trinket,
        }

        public partial class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemDrop.ItemData.ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_teleportable = true;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public bool m_canBeReparied = true;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public StatusEffect m_equipStatusEffect;
            public string m_dlc = "";
        }
    }
}
