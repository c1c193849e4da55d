// Stand-in for the game's ObjectDB: the item prefabs (objects carrying an ItemDrop, served by name
// and by the stable hash of the name), the crafting recipes and the status effects.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public partial class ObjectDB : MonoBehaviour
{
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    public static ObjectDB instance { get; internal set; }

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    /// <summary>Rebuilds the name-hash lookup from m_items.</summary>
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item)
                m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => name == null ? null : GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out GameObject prefab) && prefab && prefab.name.GetStableHashCode() == hash)
            return prefab;
        // Unlike the game's ObjectDB, which answers only from its hash dictionary, this stub also
        // scans m_items when the lookup misses or holds a renamed prefab, and caches the match it
        // finds.
        foreach (GameObject item in m_items)
            if (item && item.name.GetStableHashCode() == hash)
            {
                m_itemByHash[hash] = item;
                return item;
            }
        return null;
    }

    public List<ItemDrop> GetAllItems(ItemDrop.ItemData.ItemType type, string startWith)
    {
        var list = new List<ItemDrop>();
        foreach (GameObject item in m_items)
        {
            ItemDrop drop = item ? item.GetComponent<ItemDrop>() : null;
            if (drop != null && drop.m_itemData.m_shared.m_itemType == type && item.name.StartsWith(startWith ?? "", StringComparison.Ordinal))
                list.Add(drop);
        }
        return list;
    }

    /// <summary>The enabled recipe that makes the item (matched by its shared name).</summary>
    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null)
            return null;
        foreach (Recipe recipe in m_recipes)
            if (recipe != null && recipe.m_enabled && recipe.m_item != null && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name)
                return recipe;
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect effect in m_StatusEffects)
            if (effect && effect.NameHash() == nameHash)
                return effect;
        return null;
    }
}
