// Stand-in for the game's Door: a networked door whose state lives in the ZDO ("state": 0 closed,
// 1 open forwards, -1 open backwards). Using it asks the ZDO's owner to toggle the state; every
// frame UpdateState turns the door leaf to match the stored state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class Door : MonoBehaviour
{
    public string m_name = "door";
    public bool m_canNotBeClosed;
    public ItemDrop m_keyItem;
    public GameObject m_doorObject;
    public float m_openAngle = 90f;

    private ZNetView m_nview;
    private int m_shownState;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid())
            return;
        m_nview.Register<bool>("UseDoor", RPC_UseDoor);
        UpdateState();
    }

    private void Update() => UpdateState();

    /// <summary>Turns the door leaf to the state kept in the ZDO.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateState()
    {
        if (!m_nview || !m_nview.IsValid())
            return;
        int state = m_nview.GetZDO().GetInt(ZDOVars.s_state, 0);
        if (state == m_shownState)
            return;
        m_shownState = state;
        if (m_doorObject)
            m_doorObject.transform.localRotation = Quaternion.Euler(0f, state * m_openAngle, 0f);
    }

    public int GetState() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) : 0;

    /// <summary>False while a door that cannot be closed stands open.</summary>
    public bool CanInteract() => !(m_canNotBeClosed && GetState() != 0);

    /// <summary>Opens or closes the door away from the user; a locked door needs its key.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !character || !m_nview || !m_nview.IsValid() || !CanInteract())
            return false;
        if (m_keyItem != null && !HaveKey(character))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_door_needkey");
            return true;
        }
        var toUser = (character.transform.position - transform.position).normalized;
        bool forward = Vector3.Dot(transform.forward, toUser) < 0f;
        m_nview.InvokeRPC(m_nview.GetZDO().GetOwner(), "UseDoor", forward);
        return true;
    }

    private bool HaveKey(Humanoid character)
    {
        var inventory = character.GetInventory();
        var key = m_keyItem.m_itemData?.m_shared?.m_name;
        return inventory != null && key != null && inventory.GetItem(key) != null;
    }

    private void RPC_UseDoor(long sender, bool forward)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || !CanInteract())
            return;
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_state, zdo.GetInt(ZDOVars.s_state, 0) == 0 ? (forward ? 1 : -1) : 0);
        UpdateState();
    }
}
