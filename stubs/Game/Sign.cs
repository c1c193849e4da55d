// Stand-in for the game's Sign: a networked sign whose text lives in the ZDO ("text", with its
// author) and is shown by the TMP_Text label m_textWidget, which follows the ZDO every frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class Sign : MonoBehaviour
{
    public string m_name = "sign";
    public TMP_Text m_textWidget;
    public int m_characterLimit = 50;
    public string m_defaultText = "";

    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || !m_nview.IsValid())
            return;
        UpdateText();
    }

    private void Update()
    {
        if (m_nview && m_nview.IsValid())
            UpdateText();
    }

    public string GetText() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_text, m_defaultText) : m_defaultText;

    /// <summary>Writes the text (cut to the character limit) to the ZDO, taking ownership first.</summary>
    public void SetText(string text)
    {
        if (!m_nview || !m_nview.IsValid())
            return;
        text = text ?? "";
        if (text.Length > m_characterLimit)
            text = text.Substring(0, m_characterLimit);
        if (!m_nview.IsOwner())
            m_nview.ClaimOwnership();
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_text, text);
        zdo.Set(ZDOVars.s_author, Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID().ToString() : "");
        UpdateText();
    }

    private void UpdateText()
    {
        string text = GetText();
        if (m_textWidget && m_textWidget.text != text)
            m_textWidget.text = text;
    }
}
