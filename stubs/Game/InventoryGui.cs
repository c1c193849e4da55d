// Stand-in for the game's InventoryGui.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class InventoryGui : Object
{
    public InventoryGrid ContainerGrid { get; }
    public void DoCrafting(Player player) { throw new System.NotImplementedException(); }
    public void Hide() { throw new System.NotImplementedException(); }
    public static InventoryGui instance { get; }
    public static bool IsVisible() { throw new System.NotImplementedException(); }
    public RectTransform m_container;
    public Component m_containerName;
    public Component m_containerWeight;
    public RectTransform m_player;
    public Component m_repairButton;
    public Component m_stackAllButton;
    public Component m_takeAllButton;
    public Image m_weight;
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier) { throw new System.NotImplementedException(); }
    public void Show(Container container, int activeGroup) { throw new System.NotImplementedException(); }
}
