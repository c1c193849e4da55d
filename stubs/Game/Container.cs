// Stand-in for the game's Container: a networked chest whose inventory lives in its ZDO (saved as
// the inventory's bytes under "items", reloaded when the ZDO's data revision moves on), with an
// in-use flag in the ZDO, privacy and ward rules, and opening through InventoryGui.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class Container : MonoBehaviour
{
    private static readonly int s_discoveredBy = "discoveredBy".GetStableHashCode();

    public string m_name = "Chest";
    public int m_width = 3;
    public int m_height = 2;
    public Container.PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public GameObject m_open;
    public GameObject m_closed;
    public GameObject m_rootObjectOverride;
    public Vagon m_wagon;

    private ZNetView m_nview;
    private Piece m_piece;
    private Inventory m_inventory;
    private uint m_lastRevision = uint.MaxValue;
    private bool m_loading;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = m_rootObjectOverride ? m_rootObjectOverride.GetComponent<ZNetView>() : GetComponent<ZNetView>();
        m_piece = m_rootObjectOverride ? m_rootObjectOverride.GetComponent<Piece>() : GetComponent<Piece>();
        m_lastRevision = uint.MaxValue;
        m_loading = false;
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = (Action)Delegate.Combine(m_inventory.m_onChanged, new Action(OnContainerChanged));
        if (!m_nview || m_nview.GetZDO() == null)
            return;
        var wear = (m_rootObjectOverride ? m_rootObjectOverride : gameObject).GetComponent<WearNTear>();
        if (wear)
            wear.m_onDestroyed += OnDestroyed;
        m_nview.Register<long>("RPC_Discovered", RPC_Discovered);
        Load();
        UpdateUseVisual();
    }

    private void Update()
    {
        if (!m_nview || !m_nview.IsValid())
            return;
        CheckForChanges();
        if (m_autoDestroyEmpty && m_nview.IsOwner() && !IsInUse() && m_inventory.NrOfItems() == 0)
            m_nview.Destroy();
    }

    /// <summary>Opens the chest for a player: refused while another player uses it or when the
    /// privacy or ward rules deny the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player) || !m_nview || !m_nview.IsValid())
            return false;
        long playerID = player.GetPlayerID();
        if (!CheckAccess(playerID))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        if (IsInUse())
        {
            player.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return true;
        }
        m_nview.InvokeRPC(m_nview.GetZDO().GetOwner(), "discovered", playerID);
        if (!m_nview.IsOwner())
            m_nview.ClaimOwnership();
        CheckForChanges();
        if (InventoryGui.instance)
            InventoryGui.instance.Show(this, 1);
        return true;
    }

    /// <summary>The owner records in the ZDO which player last discovered the chest.</summary>
    private void RPC_Discovered(long sender, long playerID)
    {
        if (m_nview.IsValid() && m_nview.IsOwner())
            m_nview.GetZDO().Set(s_discoveredBy, playerID);
    }

    /// <summary>Private chests open only for their creator (kept in the piece's ZDO), group and
    /// public ones for everybody; a chest that checks guard stones also needs ward access.</summary>
    private bool CheckAccess(long playerID)
    {
        bool allowed;
        switch (m_privacy)
        {
            case PrivacySetting.Private:
                allowed = Creator() == playerID;
                break;
            default:
                allowed = true;
                break;
        }
        if (allowed && m_checkGuardStone)
            allowed = PrivateArea.HasAccess(transform.position, 0f, playerID, false);
        return allowed;
    }

    private long Creator()
    {
        if (m_piece)
            return m_piece.GetCreator();
        return m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L) : 0L;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInUse(bool inUse)
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || IsInUse() == inUse)
            return;
        m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
        UpdateUseVisual();
    }

    public bool IsInUse() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;

    private void UpdateUseVisual()
    {
        bool open = IsInUse();
        if (m_open)
            m_open.SetActive(open);
        if (m_closed)
            m_closed.SetActive(!open);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved() => !IsInUse() && (m_inventory == null || m_inventory.NrOfItems() == 0);

    /// <summary>The chest is being destroyed: its owner drops what it holds on the ground.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroyed()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner())
            return;
        foreach (var item in new List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
            ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        m_loading = true;
        m_inventory.GetAllItems().Clear();
        m_loading = false;
        Save();
    }

    public Inventory GetInventory() => m_inventory;

    private void OnContainerChanged()
    {
        if (m_loading || !m_nview || !m_nview.IsValid() || !m_nview.IsOwner())
            return;
        Save();
    }

    /// <summary>Writes the inventory's bytes to the ZDO and remembers the revision written.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Save()
    {
        if (!m_nview || !m_nview.IsValid())
            return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_items, pkg.GetArray());
        m_lastRevision = zdo.DataRevision;
    }

    /// <summary>Reloads the inventory from the ZDO unless this revision was already read.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Load()
    {
        if (!m_nview || !m_nview.IsValid())
            return;
        var zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision)
            return;
        m_lastRevision = zdo.DataRevision;
        var data = zdo.GetByteArray(ZDOVars.s_items, null);
        if (data == null || SameBytes(data))
            return;
        m_loading = true;
        try
        {
            m_inventory.Load(new ZPackage(data));
        }
        finally
        {
            m_loading = false;
        }
    }

    /// <summary>True when the inventory already holds exactly what the bytes describe.</summary>
    private bool SameBytes(byte[] data)
    {
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        var current = pkg.GetArray();
        if (current.Length != data.Length)
            return false;
        for (int i = 0; i < data.Length; i++)
            if (current[i] != data[i])
                return false;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckForChanges()
    {
        if (!m_nview || !m_nview.IsValid())
            return;
        Load();
        UpdateUseVisual();
    }

    public enum PrivacySetting
    {
        Private,
        Group,
        Public,
    }
}
