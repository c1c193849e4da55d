// Stand-in for the game's HotkeyBar: the hotbar of the local player's first inventory row. Each
// frame it reads the hotbar buttons ("Hotbar1".."Hotbar8" and their "Alt" bindings, and the
// gamepad's JoyHotbarLeft/Right/Use) and uses the chosen slot through Player.UseHotbarItem.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class HotkeyBar : MonoBehaviour
{
    public int m_selected = -1;
    public int m_slots = 8;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!player || player.IsDead() || Menu.IsVisible())
            return;
        for (int i = 1; i <= m_slots; i++)
            if (ZInput.GetButtonDown("Hotbar" + i) || ZInput.GetButtonDown("Hotbar" + i + "Alt"))
            {
                player.UseHotbarItem(i);
                return;
            }
        if (ZInput.GetButtonDown("JoyHotbarLeft"))
            m_selected = m_selected <= 0 ? m_slots - 1 : m_selected - 1;
        if (ZInput.GetButtonDown("JoyHotbarRight"))
            m_selected = m_selected >= m_slots - 1 ? 0 : m_selected + 1;
        if (m_selected >= 0 && ZInput.GetButtonDown("JoyHotbarUse"))
            player.UseHotbarItem(m_selected + 1);
    }
}
