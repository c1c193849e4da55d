// Stand-in for the Unity engine's SkinnedMeshRenderer.
using System;

namespace UnityEngine
{
    /// <summary>Draws its own mesh. There are no bones, so the mesh is drawn as it is.</summary>
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        /// <summary>Writes the current pose into the mesh: the shared mesh's vertices, unchanged by
        /// any bones; an empty mesh when there is no shared mesh.</summary>
        public void BakeMesh(Mesh mesh)
        {
            if (ReferenceEquals(mesh, null))
                throw new ArgumentNullException(nameof(mesh));
            if (sharedMesh != null)
                mesh.vertices = sharedMesh.vertices;
            else
                mesh.Clear();
        }

        internal override Bounds MeshBounds() => sharedMesh != null ? sharedMesh.bounds : default;
    }
}
