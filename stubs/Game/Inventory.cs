// Stand-in for the game's Inventory.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class Inventory
{
    public Inventory(string name, object arg1, int w, int h) { }
    public bool AddItem(ItemDrop.ItemData item) { throw new System.NotImplementedException(); }
    public bool CanAddItem(ItemDrop.ItemData item, int stack) { throw new System.NotImplementedException(); }
    public bool ContainsItem(ItemDrop.ItemData item) { throw new System.NotImplementedException(); }
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) { throw new System.NotImplementedException(); }
    public List<ItemDrop.ItemData> GetAllItems() { throw new System.NotImplementedException(); }
    public int GetHeight() { throw new System.NotImplementedException(); }
    public ItemDrop.ItemData GetItem(string name) { throw new System.NotImplementedException(); }
    public ItemDrop.ItemData GetItemAt(int x, int y) { throw new System.NotImplementedException(); }
    public float GetTotalWeight() { throw new System.NotImplementedException(); }
    public int GetWidth() { throw new System.NotImplementedException(); }
    public void GetWornItems(List<ItemDrop.ItemData> worn) { throw new System.NotImplementedException(); }
    public bool IsTeleportable(bool arg0) { throw new System.NotImplementedException(); }
    public bool ItemCheated(Piece.Requirement[] resources) { throw new System.NotImplementedException(); }
    public void Load(ZPackage pkg) { throw new System.NotImplementedException(); }
    public Action m_onChanged;
    public int NrOfItems() { throw new System.NotImplementedException(); }
    public bool RemoveItem(ItemDrop.ItemData item) { throw new System.NotImplementedException(); }
    public bool RemoveItem(ItemDrop.ItemData item, int amount) { throw new System.NotImplementedException(); }
    public void Save(ZPackage pkg) { throw new System.NotImplementedException(); }
}
