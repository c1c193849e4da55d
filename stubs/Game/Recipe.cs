// Stand-in for the game's Recipe: what a crafting makes (m_item, m_amount), what it costs
// (m_resources) and where it can be made and repaired (station and minimum station level).
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public partial class Recipe : Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    /// <summary>The station level needed for the given quality: the minimum level plus one per
    /// quality step above 1.</summary>
    public int GetRequiredStationLevel(int quality) => Math.Max(1, m_minStationLevel) + Math.Max(0, quality - 1);

    public override string ToString() => name;
}
