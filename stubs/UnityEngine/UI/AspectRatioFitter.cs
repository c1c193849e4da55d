// Stand-in for the Unity engine's AspectRatioFitter.
using UnityEngine;

namespace UnityEngine.UI
{
    /// <summary>Sizes its RectTransform to an aspect ratio, when enabled, on every change and frame.</summary>
    public class AspectRatioFitter : MonoBehaviour
    {
        private AspectMode mode = AspectMode.None;
        private float ratio = 1f;

        public AspectRatioFitter.AspectMode aspectMode { get => mode; set { mode = value; UpdateRect(); } }

        /// <summary>Width divided by height.</summary>
        public float aspectRatio { get => ratio; set { ratio = value; UpdateRect(); } }

        private void OnEnable() => UpdateRect();

        private void Update() => UpdateRect();

        /// <summary>
        /// Unlike Unity, where the fitter only marks itself dirty and applies the size on the next
        /// layout pass while locking the driven fields against edits, this stub writes the size
        /// straight away on every change, enable and frame.
        /// </summary>
        private void UpdateRect()
        {
            var rectTransform = transform as RectTransform;
            if (rectTransform == null || !isActiveAndEnabled || ratio <= 0f)
                return;
            switch (mode)
            {
                case AspectMode.WidthControlsHeight:
                    rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rectTransform.rect.width / ratio);
                    break;
                case AspectMode.HeightControlsWidth:
                    rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rectTransform.rect.height * ratio);
                    break;
                case AspectMode.FitInParent:
                case AspectMode.EnvelopeParent:
                    if (!(rectTransform.parent is RectTransform parent))
                        break;
                    var parentSize = new Vector2(parent.rect.width, parent.rect.height);
                    rectTransform.anchorMin = Vector2.zero;
                    rectTransform.anchorMax = Vector2.one;
                    rectTransform.anchoredPosition = Vector2.zero;
                    // Fit shrinks to the parent's smaller side, envelope grows to its larger side.
                    bool parentWider = parentSize.y * ratio < parentSize.x;
                    rectTransform.sizeDelta = parentWider ^ (mode == AspectMode.FitInParent)
                        ? new Vector2(0f, parentSize.x / ratio - parentSize.y)
                        : new Vector2(parentSize.y * ratio - parentSize.x, 0f);
                    break;
            }
        }

        public enum AspectMode
        {
            None,
            WidthControlsHeight,
            HeightControlsWidth,
            FitInParent,
            EnvelopeParent,
        }
    }
}
