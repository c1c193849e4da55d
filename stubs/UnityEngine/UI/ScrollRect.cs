// Stand-in for the Unity engine's ScrollRect.
using UnityEngine;

namespace UnityEngine.UI
{
    /// <summary>A scrolling area: keeps its viewport.</summary>
    public class ScrollRect : MonoBehaviour
    {
        public RectTransform viewport { get; set; }
    }
}
