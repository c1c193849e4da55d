// Stand-in for the game's WearNTear: the health of a built piece, kept in the ZDO ("health").
// Damage that brings it to zero, or removal, destroys the piece: Destroy tells m_onDestroyed's
// listeners (a chest drops its items) and destroys the networked object.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public Action m_onDestroyed;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public float GetHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    /// <summary>The owner takes the damage off the health kept in the ZDO; at zero the piece is destroyed.</summary>
    public void Damage(float damage)
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || damage <= 0f)
            return;
        float health = Mathf.Max(0f, GetHealth() - damage);
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f)
            Destroy();
    }

    /// <summary>Removes the piece (as the hammer does).</summary>
    public bool Remove()
    {
        if (!m_nview || !m_nview.IsValid())
            return false;
        if (!m_nview.IsOwner())
            m_nview.ClaimOwnership();
        Destroy();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Destroy()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner())
            return;
        m_onDestroyed?.Invoke();
        m_nview.Destroy();
    }
}
