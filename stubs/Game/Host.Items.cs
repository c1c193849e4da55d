// Stand-in host driver, items part: makes item prefabs (served by ObjectDB and ZNetScene), items,
// requirements, recipes, status effects and crafting stations, and clears the item statics.
using System;
using UnityEngine;
using Object = UnityEngine.Object;

public static partial class Host
{
    /// <summary>Driver: the ObjectDB, created on first use.</summary>
    public static ObjectDB EnsureObjectDB()
    {
        if (!ObjectDB.instance)
            new GameObject("_ObjectDB").AddComponent<ObjectDB>();
        return ObjectDB.instance;
    }

    /// <summary>Driver: a registered item prefab (ZNetView + ItemDrop) named <paramref name="name"/>, whose
    /// shared name is <paramref name="sharedName"/> (default "$item_" + lower-case name).</summary>
    public static ItemDrop MakeItemPrefab(string name, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material,
        int maxStack = 50, float weight = 1f, string sharedName = null, bool teleportable = true)
    {
        ObjectDB db = EnsureObjectDB();
        GameObject prefab = NewPrefab(name, typeof(ZNetView), typeof(ItemDrop));
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = sharedName ?? "$item_" + name.ToLowerInvariant();
        shared.m_itemType = type;
        shared.m_maxStackSize = maxStack;
        shared.m_weight = weight;
        shared.m_teleportable = teleportable;
        shared.m_useDurability = drop.m_itemData.IsEquipable();
        drop.m_itemData.m_dropPrefab = prefab;
        drop.m_itemData.m_durability = drop.m_itemData.GetMaxDurability();
        db.m_items.RemoveAll(p => !p || p.name == name);
        db.m_items.Add(prefab);
        db.UpdateRegisters();
        return drop;
    }

    /// <summary>Driver: a new stack of a registered item prefab (full durability, not in any inventory).</summary>
    public static ItemDrop.ItemData CreateItem(string prefabName, int stack = 1, int quality = 1)
    {
        GameObject prefab = EnsureObjectDB().GetItemPrefab(prefabName)
            ?? throw new ArgumentException("No item prefab " + prefabName + ": call MakeItemPrefab first.");
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_durability = item.GetMaxDurability();
        return item;
    }

    /// <summary>Driver: a requirement of <paramref name="amount"/> of a registered item (per extra quality level: <paramref name="amountPerLevel"/>).</summary>
    public static Piece.Requirement Requirement(string prefabName, int amount, int amountPerLevel = 1, bool recover = true)
    {
        GameObject prefab = EnsureObjectDB().GetItemPrefab(prefabName)
            ?? throw new ArgumentException("No item prefab " + prefabName + ": call MakeItemPrefab first.");
        return new Piece.Requirement { m_resItem = prefab.GetComponent<ItemDrop>(), m_amount = amount, m_amountPerLevel = amountPerLevel, m_recover = recover };
    }

    /// <summary>Driver: a recipe for <paramref name="amount"/> of a registered item, added to ObjectDB.</summary>
    public static Recipe AddRecipe(string prefabName, int amount, CraftingStation station, int minStationLevel, params Piece.Requirement[] resources)
    {
        ObjectDB db = EnsureObjectDB();
        GameObject prefab = db.GetItemPrefab(prefabName)
            ?? throw new ArgumentException("No item prefab " + prefabName + ": call MakeItemPrefab first.");
        var recipe = new Recipe
        {
            name = "Recipe_" + prefabName,
            m_item = prefab.GetComponent<ItemDrop>(),
            m_amount = amount,
            m_craftingStation = station,
            m_minStationLevel = minStationLevel,
            m_resources = resources ?? new Piece.Requirement[0],
        };
        db.m_recipes.Add(recipe);
        return recipe;
    }

    /// <summary>Driver: a status effect named <paramref name="name"/> (its NameHash) registered in ObjectDB.</summary>
    public static StatusEffect MakeStatusEffect(string name, string displayName = null, float ttl = 0f)
    {
        var effect = new StatusEffect { name = name, m_name = displayName ?? "$se_" + name.ToLowerInvariant(), m_ttl = ttl };
        EnsureObjectDB().m_StatusEffects.Add(effect);
        return effect;
    }

    /// <summary>Driver: a live crafting station object named <paramref name="prefabName"/> at the position.</summary>
    public static CraftingStation MakeCraftingStation(string prefabName, string name, Vector3 position, float useDistance = 2f, float buildRange = 10f)
    {
        var go = new GameObject(prefabName);
        go.transform.position = position;
        CraftingStation station = go.AddComponent<CraftingStation>();
        station.m_name = name;
        station.m_useDistance = useDistance;
        station.m_rangeBuild = buildRange;
        return station;
    }

    /// <summary>Driver: destroys ObjectDB and clears the item, station, piece and translation statics.</summary>
    public static void ResetItems()
    {
        if (ObjectDB.instance)
            Object.DestroyImmediate(ObjectDB.instance.gameObject);
        ObjectDB.instance = null;
        CraftingStation.Instances.Clear();
        ItemDrop.ClearInstances();
        Piece.ClearPieces();
        Localization.ResetInstance();
    }
}
