// Stand-in for the Unity engine's RawImage.
using UnityEngine;

namespace UnityEngine.UI
{
    /// <summary>A UI element showing a texture; keeps its look, draws nothing.</summary>
    public class RawImage : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RenderTexture texture { get; set; }

        /// <summary>The part of the texture shown, in 0..1 texture coordinates.</summary>
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        public RectTransform rectTransform => transform as RectTransform;
    }
}
