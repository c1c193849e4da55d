// Stand-in for the Unity engine's RectTransform: a transform with a rectangle laid out by
// anchors, pivot, anchored position and size relative to its parent rectangle. Its local position
// is the anchor reference point in the parent's rectangle plus the anchored position.
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        private float depth;

        public Vector2 anchoredPosition { get; set; }

        public override Vector3 localPosition
        {
            get
            {
                var reference = AnchorReference;
                return new Vector3(reference.x + anchoredPosition.x, reference.y + anchoredPosition.y, depth);
            }
            set
            {
                var reference = AnchorReference;
                anchoredPosition = new Vector2(value.x - reference.x, value.y - reference.y);
                depth = value.z;
            }
        }

        /// <summary>The point between the anchors, placed by the pivot, in the parent's rectangle.</summary>
        private Vector2 AnchorReference
        {
            get
            {
                if (!(parent is RectTransform p))
                    return Vector2.zero;
                var area = p.rect;
                return new Vector2(area.x + area.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                    area.y + area.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
            }
        }
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        private Vector2 ParentSize => parent is RectTransform p ? new Vector2(p.rect.width, p.rect.height) : Vector2.zero;

        private Vector2 Size
        {
            get
            {
                var parentSize = ParentSize;
                return new Vector2(sizeDelta.x + (anchorMax.x - anchorMin.x) * parentSize.x,
                    sizeDelta.y + (anchorMax.y - anchorMin.y) * parentSize.y);
            }
        }

        public Rect rect
        {
            get
            {
                var size = Size;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 offsetMin
        {
            get => new Vector2(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
            set
            {
                var max = offsetMax;
                SetOffsets(value, max);
            }
        }

        public Vector2 offsetMax
        {
            get => new Vector2(anchoredPosition.x + sizeDelta.x * (1f - pivot.x), anchoredPosition.y + sizeDelta.y * (1f - pivot.y));
            set
            {
                var min = offsetMin;
                SetOffsets(min, value);
            }
        }

        private void SetOffsets(Vector2 min, Vector2 max)
        {
            sizeDelta = new Vector2(max.x - min.x, max.y - min.y);
            anchoredPosition = new Vector2(min.x + sizeDelta.x * pivot.x, min.y + sizeDelta.y * pivot.y);
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var parentSize = ParentSize;
            if (axis == Axis.Horizontal)
                sizeDelta = new Vector2(size - (anchorMax.x - anchorMin.x) * parentSize.x, sizeDelta.y);
            else
                sizeDelta = new Vector2(sizeDelta.x, size - (anchorMax.y - anchorMin.y) * parentSize.y);
        }

        /// <summary>The rectangle's corners in world space: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            // A null array, or one shorter than four, throws here. Unity instead logs an error and
            // returns without writing any corners.
            var size = Size;
            float xMin = -pivot.x * size.x, yMin = -pivot.y * size.y;
            fourCornersArray[0] = TransformPoint(new Vector3(xMin, yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(xMin, yMin + size.y, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(xMin + size.x, yMin + size.y, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(xMin + size.x, yMin, 0f));
        }

        internal override void CopyLocal(Transform other)
        {
            base.CopyLocal(other);
            if (other is RectTransform r)
            {
                anchoredPosition = r.anchoredPosition;
                anchorMin = r.anchorMin;
                anchorMax = r.anchorMax;
                pivot = r.pivot;
                sizeDelta = r.sizeDelta;
            }
        }

        public enum Axis
        {
            Horizontal,
            Vertical,
        }
    }
}
