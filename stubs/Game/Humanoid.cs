// Stand-in for the game's Humanoid.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class Humanoid : Character
{
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects) { throw new System.NotImplementedException(); }
    public Inventory GetInventory() { throw new System.NotImplementedException(); }
    public ItemDrop.ItemData GetLeftItem() { throw new System.NotImplementedException(); }
    public ItemDrop.ItemData GetRightItem() { throw new System.NotImplementedException(); }
    public bool IsItemEquiped(ItemDrop.ItemData item) { throw new System.NotImplementedException(); }
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects) { throw new System.NotImplementedException(); }
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui) { throw new System.NotImplementedException(); }
}
