// Stand-in for the game's TextInput: the text entry dialog (e.g. for a sign's text), shown while
// it waits for the player's text and hidden when closed.
using System;
using UnityEngine;

public partial class TextInput : MonoBehaviour
{
    public static TextInput instance { get; private set; }

    public GameObject m_panel;
    private bool m_visible;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public static bool IsVisible() => instance && instance.m_visible;

    /// <summary>Shows the dialog; no player types in the stand-in, so the callback is never called.</summary>
    public void RequestText(string topic, Action<string> onText)
    {
        m_visible = true;
        if (m_panel)
            m_panel.SetActive(true);
    }

    public void Hide()
    {
        m_visible = false;
        if (m_panel)
            m_panel.SetActive(false);
    }
}
