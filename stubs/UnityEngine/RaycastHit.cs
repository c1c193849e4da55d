// Stand-in for the Unity engine's RaycastHit.
namespace UnityEngine
{
    /// <summary>Where a ray met a collider.</summary>
    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
    }
}
