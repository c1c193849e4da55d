// Stand-in for the game's TextInput: the text entry dialog (e.g. for a sign's text), shown while
// it waits for the player's text and hidden once the text is given or the dialog cancelled.
using System;
using UnityEngine;

public partial class TextInput : MonoBehaviour
{
    public static TextInput instance { get; private set; }

    public GameObject m_panel;
    private bool m_visible;
    private string m_topic = "";
    private Action<string> m_onText;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public static bool IsVisible() => instance && instance.m_visible;

    /// <summary>Shows the dialog; the given callback gets the text the player enters.</summary>
    public void RequestText(string topic, Action<string> onText)
    {
        m_topic = topic ?? "";
        m_onText = onText;
        m_visible = true;
        if (m_panel)
            m_panel.SetActive(true);
    }

    public string GetTopic() => m_topic;

    /// <summary>Driver: the player enters the text (passed to the requester) and the dialog closes.</summary>
    public void EnterText(string text)
    {
        Action<string> onText = m_onText;
        Hide();
        onText?.Invoke(text);
    }

    public void Hide()
    {
        m_visible = false;
        m_onText = null;
        if (m_panel)
            m_panel.SetActive(false);
    }
}
