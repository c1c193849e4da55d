// Stand-in for the game's Console: the developer console window, shown or hidden.
using UnityEngine;

public partial class Console : MonoBehaviour
{
    public static Console instance { get; private set; }

    public GameObject m_chatWindow;
    private bool m_visible;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public static bool IsVisible() => instance && instance.m_visible;

    /// <summary>Driver: opens (true) or closes (false) the console window.</summary>
    public void SetVisible(bool visible)
    {
        m_visible = visible;
        if (m_chatWindow)
            m_chatWindow.SetActive(visible);
    }
}
