// Stand-in for the game's TombStone: the grave a dead player leaves, holding the player's items in
// its Container. The owner's id and name are kept in the ZDO; the owner can loot it in one go when
// everything fits, and the grave despawns once its container is empty.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class TombStone : MonoBehaviour
{
    public string m_text = "$piece_tombstone";
    public float m_despawnCheckInterval = 1f;

    private ZNetView m_nview;
    private Container m_container;
    private float m_despawnTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
        if (!m_nview || !m_nview.IsValid())
            return;
        if (m_nview.GetZDO().GetLong(ZDOVars.s_timeOfDeath, 0L) == 0L && ZNet.instance)
            m_nview.GetZDO().Set(ZDOVars.s_timeOfDeath, ZNet.instance.GetTime().Ticks);
    }

    private void Update()
    {
        m_despawnTimer += Time.deltaTime;
        if (m_despawnTimer < m_despawnCheckInterval)
            return;
        m_despawnTimer = 0f;
        UpdateDespawn();
    }

    /// <summary>Marks the grave as the given player's.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(string ownerName, long ownerUID)
    {
        if (!m_nview || !m_nview.IsValid())
            return;
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_ownerName, ownerName ?? "");
        zdo.Set(ZDOVars.s_owner, ownerUID);
        zdo.Set(ZDOVars.s_spawnPoint, transform.position);
    }

    public long GetOwner() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) : 0L;

    /// <summary>True when the local player owns this grave.</summary>
    public bool IsOwner()
    {
        long owner = GetOwner();
        return owner != 0L && Player.m_localPlayer && Player.m_localPlayer.GetPlayerID() == owner;
    }

    /// <summary>The owner of an empty grave that nobody is looking into removes it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateDespawn()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !m_container)
            return;
        var inventory = m_container.GetInventory();
        if (inventory != null && inventory.NrOfItems() == 0 && !m_container.IsInUse())
            m_nview.Destroy();
    }

    /// <summary>Opens the grave; its owner loots it at once when everything fits.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !m_container || !(character is Player player))
            return false;
        if (GetOwner() == player.GetPlayerID() && EasyFitInInventory(player))
        {
            var from = m_container.GetInventory();
            var to = player.GetInventory();
            foreach (var item in new List<ItemDrop.ItemData>(from.GetAllItems()))
                if (to.AddItem(item.Clone()))
                    from.RemoveItem(item);
            if (from.NrOfItems() == 0)
                OnTakeAllSuccess();
            return true;
        }
        return m_container.Interact(character, false, false);
    }

    /// <summary>Everything was taken out of the grave: its owner is told so.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTakeAllSuccess()
    {
        var player = Player.m_localPlayer;
        if (player && GetOwner() == player.GetPlayerID())
            player.Message(MessageHud.MessageType.Center, "$piece_tombstone_recovered");
    }

    /// <summary>True when every stack in the grave has a free slot in the player's inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool EasyFitInInventory(Player player)
    {
        if (!player || !m_container || m_container.GetInventory() == null || player.GetInventory() == null)
            return false;
        int needed = m_container.GetInventory().NrOfItems();
        return needed <= player.GetInventory().GetEmptySlots();
    }
}
