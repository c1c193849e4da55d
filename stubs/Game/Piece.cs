// Stand-in for the game's Piece.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class Piece
{
    public string FreeBuildKey() { throw new System.NotImplementedException(); }
    public long GetCreator() { throw new System.NotImplementedException(); }
    public CraftingStation m_craftingStation;
    public string m_dlc;
    public bool m_repairPiece;
    public Piece.Requirement[] m_resources;
    public partial class Requirement
    {
        public int GetAmount(int qualityLevel) { throw new System.NotImplementedException(); }
        public int m_amount;
        public int m_extraAmountOnlyOneIngredient;
        public ItemDrop m_resItem;
        public bool m_upgraderResource;
    }
}
