// Stand-in for the Unity engine's Collider.
namespace UnityEngine
{
    /// <summary>A collision shape kept as a box in the object's local space (center and size, as a
    /// BoxCollider has). There is no physics engine: its world bounds are the axis-aligned box
    /// around that local box, and a raycast tests the ray against those bounds.</summary>
    public class Collider : Component
    {
        private bool isEnabled = true;

        public bool enabled { get => isEnabled; set => isEnabled = value; }
        public bool isTrigger { get; set; }

        /// <summary>The center of the collider's box in the object's local space.</summary>
        public Vector3 center { get; set; }

        /// <summary>The size of the collider's box in the object's local space.</summary>
        public Vector3 size { get; set; } = Vector3.one;

        /// <summary>The world-space axis-aligned bounds of the collider's box.</summary>
        public Bounds bounds
        {
            get
            {
                var local = new Bounds(center, size);
                return transform != null ? Bounds.Transform(transform.localToWorldMatrix, local) : local;
            }
        }

        /// <summary>Casts the ray against this collider only. A disabled collider, or one on an
        /// inactive object, is not hit, nor is one the ray starts inside.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!enabled || gameObject != null && !gameObject.activeInHierarchy)
                return false;
            var box = bounds;
            if (!box.IntersectRay(ray, out var distance) || distance < 0f || distance > maxDistance)
                return false;
            var point = ray.GetPoint(distance);
            hitInfo.point = point;
            hitInfo.distance = distance;
            hitInfo.normal = FaceNormal(box, point);
            hitInfo.collider = this;
            return true;
        }

        private static Vector3 FaceNormal(Bounds box, Vector3 point)
        {
            var local = point - box.center;
            var e = box.extents;
            int axis = 0;
            float best = -1f;
            for (int i = 0; i < 3; i++)
            {
                float closeness = e[i] > 0f ? Mathf.Abs(local[i]) / e[i] : 1f;
                if (closeness > best)
                {
                    best = closeness;
                    axis = i;
                }
            }
            var normal = Vector3.zero;
            normal[axis] = local[axis] >= 0f ? 1f : -1f;
            return normal;
        }
    }
}
