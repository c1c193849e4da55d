// Stand-in for the game's Recipe.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class Recipe
{
    public CraftingStation m_craftingStation;
    public int m_minStationLevel;
    public CraftingStation m_repairStation;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources;
}
