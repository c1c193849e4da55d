// Stand-in for the Unity engine's Image.
using UnityEngine;

namespace UnityEngine.UI
{
    /// <summary>A UI element showing a sprite; keeps its look, draws nothing.</summary>
    public class Image : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public Material material { get; set; }
        public Sprite sprite { get; set; }
        public Image.Type type { get; set; } = Type.Simple;
        public bool preserveAspect { get; set; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;

        public enum Type
        {
            Simple,
            Sliced,
            Tiled,
            Filled,
        }
    }
}
