// Stand-in for the Unity engine's MeshFilter.
namespace UnityEngine
{
    /// <summary>Holds the mesh that the object's MeshRenderer draws.</summary>
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
