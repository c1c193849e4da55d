// Stand-in for the game's Menu: the in-game pause menu, shown or hidden.
using UnityEngine;

public partial class Menu : MonoBehaviour
{
    public static Menu instance { get; private set; }

    public GameObject m_root;
    private bool m_visible;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public static bool IsVisible() => instance && instance.m_visible;

    public void Show()
    {
        m_visible = true;
        if (m_root)
            m_root.SetActive(true);
    }

    public void Hide()
    {
        m_visible = false;
        if (m_root)
            m_root.SetActive(false);
    }
}
