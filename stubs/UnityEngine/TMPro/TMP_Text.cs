// Stand-in for the Unity engine's TMP_Text.
using System;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TMPro
{
    /// <summary>A TextMeshPro text. There is no font: every character is half the font size wide
    /// and every line one font size high. Lines break at '\n' and, with word wrapping on, where the
    /// RectTransform's width is full; rich-text tags take no room. The text block is placed in the
    /// RectTransform's rectangle by the alignment (at the origin without one).</summary>
    public class TMP_Text : MonoBehaviour
    {
        private const float CharacterWidth = 0.5f;
        private static readonly Regex Tag = new Regex("<[^<>]*>");

        private string content = "";
        private object meshKey;
        private Bounds meshBounds;

        public string text { get => content; set => content = value ?? ""; }
        public Color color { get; set; } = Color.white;
        public float fontSize { get; set; } = 36f;
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public HorizontalAlignmentOptions horizontalAlignment { get; set; } = HorizontalAlignmentOptions.Left;
        public VerticalAlignmentOptions verticalAlignment { get; set; } = VerticalAlignmentOptions.Top;
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
        public bool enableWordWrapping { get; set; } = true;
        public bool richText { get; set; } = true;
        public bool overrideColorTags { get; set; }
        public bool enableVertexGradient { get; set; }
        public Material fontSharedMaterial { get; set; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>The local-space box around the text as last generated. An active text is
        /// regenerated whenever it has changed; an inactive one keeps its last mesh until
        /// ForceMeshUpdate(true). Empty text has empty bounds.</summary>
        public Bounds textBounds
        {
            get
            {
                if (isActiveAndEnabled && !Equals(meshKey, LayoutKey()))
                    GenerateMesh();
                return meshBounds;
            }
        }

        /// <summary>Regenerates the text's mesh now; an inactive text only with ignoreActiveState.</summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            if (!ignoreActiveState && !isActiveAndEnabled)
                return;
            if (forceTextReparsing || !Equals(meshKey, LayoutKey()))
                GenerateMesh();
        }

        private void GenerateMesh()
        {
            var rect = LayoutRect();
            var size = Measure(rect, out int characters);
            meshKey = LayoutKey();
            if (characters == 0)
            {
                meshBounds = default;
                return;
            }
            float x = horizontalAlignment switch
            {
                HorizontalAlignmentOptions.Center => rect.center.x,
                HorizontalAlignmentOptions.Right => rect.xMax - size.x / 2f,
                _ => rect.xMin + size.x / 2f,
            };
            float y = verticalAlignment switch
            {
                VerticalAlignmentOptions.Middle => rect.center.y,
                VerticalAlignmentOptions.Bottom => rect.yMin + size.y / 2f,
                _ => rect.yMax - size.y / 2f,
            };
            meshBounds = new Bounds(new Vector3(x, y, 0f), new Vector3(size.x, size.y, 0f));
        }

        private Rect LayoutRect()
        {
            var rt = rectTransform;
            return rt != null ? rt.rect : default;
        }

        private object LayoutKey() => (content, fontSize, enableAutoSizing, fontSizeMin, fontSizeMax, enableWordWrapping, richText,
            (horizontalAlignment, verticalAlignment, LayoutRect()));

        /// <summary>Width and height of the text laid out in the rectangle (no wrapping or auto-size
        /// for a zero-size one), and its visible character count.</summary>
        private Vector2 Measure(Rect rect, out int characters)
        {
            var visible = (richText ? Tag.Replace(content, "") : content).Replace("\r", "");
            var lines = visible.Split('\n');
            int longest = 0;
            characters = 0;
            foreach (var line in lines)
            {
                longest = Math.Max(longest, line.Length);
                characters += line.Trim().Length;
            }
            if (characters == 0)
                return Vector2.zero;
            float size = fontSize;
            if (enableAutoSizing && rect.width > 0f && rect.height > 0f)
                size = Mathf.Clamp(Mathf.Min(rect.width / (longest * CharacterWidth), rect.height / lines.Length), fontSizeMin, fontSizeMax);
            int perLine = enableWordWrapping && rect.width > 0f ? Math.Max(1, (int)(rect.width / (size * CharacterWidth))) : int.MaxValue;
            int lineCount = 0, widest = 0;
            foreach (var line in lines)
            {
                lineCount += Math.Max(1, (int)Math.Ceiling(line.Length / (double)perLine));
                widest = Math.Max(widest, Math.Min(line.Length, perLine));
            }
            return new Vector2(widest * size * CharacterWidth, lineCount * size);
        }
    }
}
