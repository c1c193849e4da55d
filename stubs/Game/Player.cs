// Stand-in for the game's Player.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class Player : Humanoid
{
    public void AddUniqueKeyValue(string key, string value) { throw new System.NotImplementedException(); }
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier) { throw new System.NotImplementedException(); }
    public List<Piece> GetBuildPieces() { throw new System.NotImplementedException(); }
    public ItemDrop.ItemData GetFirstRequiredItem(object arg0, Recipe recipe, int qualityLevel, out int amount, out int extraAmount, int craftMultiplier) { throw new System.NotImplementedException(); }
    public List<Player.Food> GetFoods() { throw new System.NotImplementedException(); }
    public long GetPlayerID() { throw new System.NotImplementedException(); }
    public Piece GetSelectedPiece() { throw new System.NotImplementedException(); }
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount) { throw new System.NotImplementedException(); }
    public bool HaveRequirements(Piece piece, Player.RequirementMode mode) { throw new System.NotImplementedException(); }
    public bool InPlaceMode() { throw new System.NotImplementedException(); }
    public bool IsEquipActionQueued(ItemDrop.ItemData item) { throw new System.NotImplementedException(); }
    public Dictionary<string, string> m_customData;
    public static Player m_localPlayer;
    public float m_placeDelay;
    public bool NoCostCheat() { throw new System.NotImplementedException(); }
    public bool TryGetUniqueKeyValue(string key, out string value) { throw new System.NotImplementedException(); }
    public bool TryPlacePiece(Piece piece) { throw new System.NotImplementedException(); }
    public void Update() { throw new System.NotImplementedException(); }
    public void UpdatePlacement(bool takeInput, float dt) { throw new System.NotImplementedException(); }
    public void UseHotbarItem() { throw new System.NotImplementedException(); }
    public partial class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_time;
    }
    public enum RequirementMode
    {
        CanAlmostBuild,
    }
}
