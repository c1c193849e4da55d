// Stand-in for the game's Character: a networked creature with health, death, status effects
// (SEMan) and messages shown through MessageHud when it is the local player.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class Character : MonoBehaviour
{
    public float m_health = 100f;
    public float m_height = 1.8f;
    protected ZNetView m_nview;
    protected SEMan m_seman;
    protected bool m_dead;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this, m_nview);
    }

    public Vector3 GetCenterPoint() => transform.position + Vector3.up * (m_height * 0.5f);

    public SEMan GetSEMan() => m_seman;

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();

    public bool IsDead()
    {
        if (m_dead)
            return true;
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_dead, false);
    }

    public virtual bool IsTeleporting() => false;

    /// <summary>
    /// Health lives only in this field; the game's Character keeps it in the ZDO, so here other
    /// peers never see a change.
    /// </summary>
    public float GetHealth() => m_health;

    /// <summary>Sets the health; at zero or below the owner's character dies.</summary>
    public void SetHealth(float health)
    {
        m_health = health;
        if (m_health <= 0f && !IsDead() && (m_nview == null || !m_nview.IsValid() || m_nview.IsOwner()))
            OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        m_dead = true;
        if (m_nview != null && m_nview.IsValid())
            m_nview.GetZDO().Set(ZDOVars.s_dead, true);
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if ((object)this is Player player && player == Player.m_localPlayer && MessageHud.instance != null)
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }
}
