// Stand-in for the Unity engine's Mesh.
using System;

namespace UnityEngine
{
    /// <summary>A mesh as its vertex positions and the local bounds around them.</summary>
    public sealed class Mesh : Object
    {
        private Vector3[] points = Array.Empty<Vector3>();

        public Mesh()
        {
        }

        /// <summary>A copy of the vertex positions; assigning them recalculates the bounds.</summary>
        public Vector3[] vertices
        {
            get => (Vector3[])points.Clone();
            set
            {
                points = value == null ? Array.Empty<Vector3>() : (Vector3[])value.Clone();
                RecalculateBounds();
            }
        }

        public int vertexCount => points.Length;

        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            if (points.Length == 0)
            {
                bounds = default;
                return;
            }
            var result = new Bounds(points[0], Vector3.zero);
            foreach (var point in points)
                result.Encapsulate(point);
            bounds = result;
        }

        public void Clear()
        {
            points = Array.Empty<Vector3>();
            bounds = default;
        }
    }
}
