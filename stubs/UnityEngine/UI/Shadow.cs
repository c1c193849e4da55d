// Stand-in for the Unity engine's Shadow.
using UnityEngine;

namespace UnityEngine.UI
{
    /// <summary>A drop-shadow effect on a UI element; keeps its settings.</summary>
    public class Shadow : MonoBehaviour
    {
        private const float MaxEffectDistance = 600f;
        private Vector2 distance = new Vector2(1f, -1f);

        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);

        /// <summary>The offset of the shadow, each axis limited to ±600.</summary>
        public Vector2 effectDistance
        {
            get => distance;
            set => distance = new Vector2(Mathf.Clamp(value.x, -MaxEffectDistance, MaxEffectDistance), Mathf.Clamp(value.y, -MaxEffectDistance, MaxEffectDistance));
        }

        public bool useGraphicAlpha { get; set; } = true;
    }
}
