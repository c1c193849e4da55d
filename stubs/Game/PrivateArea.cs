// Stand-in for the game's PrivateArea: a ward. Every live ward is in m_allAreas; an enabled ward
// denies, inside its radius (measured on the ground plane), everybody but its creator and the
// players it permits. Enabled flag and permitted list live in its ZDO.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public string m_name = "Ward";
    public float m_radius = 32f;

    private ZNetView m_nview;
    private Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (!m_nview || !m_nview.IsValid())
            return;
        m_allAreas.Add(this);
        m_nview.Register<long>("ToggleEnabled", RPC_ToggleEnabled);
        m_nview.Register<long>("TogglePermitted", RPC_TogglePermitted);
    }

    private void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled, false);

    /// <summary>True when the point, or a circle of the given radius around it, reaches into the ward.</summary>
    public bool IsInside(Vector3 point, float radius)
    {
        var offset = point - transform.position;
        offset.y = 0f;
        return offset.magnitude < m_radius + radius;
    }

    public bool IsPermitted(long playerID)
    {
        foreach (var id in GetPermitted())
            if (id == playerID)
                return true;
        return false;
    }

    public long GetCreator()
    {
        if (m_piece)
            return m_piece.GetCreator();
        return m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L) : 0L;
    }

    private bool HaveAccess(long playerID) => playerID != 0L && (GetCreator() == playerID || IsPermitted(playerID));

    private List<long> GetPermitted()
    {
        var list = new List<long>();
        if (!m_nview || !m_nview.IsValid())
            return list;
        var zdo = m_nview.GetZDO();
        int count = zdo.GetInt(ZDOVars.s_permitted, 0);
        for (int i = 0; i < count; i++)
            list.Add(zdo.GetLong("pu_id" + i, 0L));
        return list;
    }

    private void SetPermitted(List<long> ids)
    {
        var zdo = m_nview.GetZDO();
        for (int i = 0; i < ids.Count; i++)
            zdo.Set("pu_id" + i, ids[i]);
        zdo.Set(ZDOVars.s_permitted, ids.Count);
    }

    internal void SetEnabled(bool enabled)
    {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner())
            m_nview.GetZDO().Set(ZDOVars.s_enabled, enabled);
    }

    internal void AddPermitted(long playerID)
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || IsPermitted(playerID))
            return;
        var ids = GetPermitted();
        ids.Add(playerID);
        SetPermitted(ids);
    }

    internal void RemovePermitted(long playerID)
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner())
            return;
        var ids = GetPermitted();
        ids.RemoveAll(id => id == playerID);
        SetPermitted(ids);
    }

    /// <summary>The creator switches the ward on or off; anybody else asks to be (un)permitted
    /// while it is off.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player) || !m_nview || !m_nview.IsValid())
            return false;
        long id = player.GetPlayerID();
        long owner = m_nview.GetZDO().GetOwner();
        if (GetCreator() == id)
            m_nview.InvokeRPC(owner, "ToggleEnabled", id);
        else if (!IsEnabled())
            m_nview.InvokeRPC(owner, "TogglePermitted", id);
        else
            return false;
        return true;
    }

    private void RPC_ToggleEnabled(long sender, long playerID)
    {
        if (GetCreator() == playerID)
            SetEnabled(!IsEnabled());
    }

    private void RPC_TogglePermitted(long sender, long playerID)
    {
        if (IsEnabled())
            return;
        if (IsPermitted(playerID))
            RemovePermitted(playerID);
        else
            AddPermitted(playerID);
    }

    /// <summary>False when the point lies in an enabled ward that does not admit the local player
    /// (with wardCheck, in any ward that does not admit them). Nothing is drawn, so flash changes nothing.</summary>
    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck)
    {
        long id = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
        return HasAccess(point, radius, id, wardCheck);
    }

    /// <summary>The same rule for a given player.</summary>
    internal static bool HasAccess(Vector3 point, float radius, long playerID, bool wardCheck = false)
    {
        foreach (var area in m_allAreas.ToArray())
        {
            if (!area || !area.m_nview || !area.m_nview.IsValid() || !area.IsInside(point, radius))
                continue;
            if (!wardCheck && !area.IsEnabled() || area.HaveAccess(playerID))
                continue;
            return false;
        }
        return true;
    }
}
