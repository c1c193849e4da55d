// Stand-in for the game's Chat: the chat window, which has the keyboard focus while the player
// types a line (opened with the "Chat" button, closed by sending or cancelling).
using System;
using System.Collections.Generic;
using UnityEngine;
using TMPro;

public partial class Chat : MonoBehaviour
{
    public static Chat instance { get; private set; }

    public TMP_Text m_input;
    public readonly List<string> m_sent = new List<string>();
    private bool m_focused;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    private void Update()
    {
        if (!m_focused)
        {
            if (ZInput.GetButtonDown("Chat"))
                SetFocus(true);
            return;
        }
        if (ZInput.GetButtonDown("Chat"))
        {
            string line = m_input != null ? m_input.text : "";
            if (!string.IsNullOrEmpty(line))
                m_sent.Add(line);
            SetFocus(false);
        }
        else if (ZInput.GetButtonDown("JoyButtonB") || ZInput.GetButtonDown("Escape"))
            SetFocus(false);
    }

    public bool HasFocus() => m_focused;

    /// <summary>Driver: gives the chat input line the focus (true) or takes it away (false).</summary>
    public void SetFocus(bool focus)
    {
        m_focused = focus;
        if (!focus && m_input != null)
            m_input.text = "";
    }
}
