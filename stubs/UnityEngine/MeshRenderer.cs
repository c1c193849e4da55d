// Stand-in for the Unity engine's MeshRenderer.
namespace UnityEngine
{
    /// <summary>Draws the mesh of the MeshFilter on the same object.</summary>
    public class MeshRenderer : Renderer
    {
        internal override Bounds MeshBounds()
        {
            var filter = gameObject != null ? GetComponent<MeshFilter>() : null;
            return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : default;
        }
    }
}
