// Stand-in for the game's UITooltip: the tooltip text (topic and body) a UI element shows on hover.
using UnityEngine;

public partial class UITooltip : MonoBehaviour
{
    public string m_topic = "";
    public string m_text = "";

    public void Set(string topic, string text)
    {
        m_topic = topic ?? "";
        m_text = text ?? "";
    }
}
