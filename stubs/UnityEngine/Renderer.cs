// Stand-in for the Unity engine's Renderer.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Draws nothing; keeps its materials, property block and enabled state, and gives its
    /// bounds from its mesh and transform.</summary>
    public class Renderer : Component
    {
        private bool isEnabled = true;
        private Material[] materials = Array.Empty<Material>();
        // Replaced, never changed in place, so a cloned renderer never shares later edits.
        private Dictionary<string, Color> propertyBlock;

        public bool enabled { get => isEnabled; set => isEnabled = value; }

        /// <summary>A copy of the material array; assigning copies the given array.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone();
        }

        /// <summary>The bounds of what is drawn, in the renderer's local space.</summary>
        public Bounds localBounds => MeshBounds();

        public Matrix4x4 localToWorldMatrix => transform != null ? transform.localToWorldMatrix : Matrix4x4.identity;

        public Matrix4x4 worldToLocalMatrix => transform != null ? transform.worldToLocalMatrix : Matrix4x4.identity;

        /// <summary>The world-space axis-aligned box around the local bounds.</summary>
        public Bounds bounds => Bounds.Transform(localToWorldMatrix, localBounds);

        /// <summary>Fills the block with this renderer's overrides (clearing what it held).</summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
                throw new ArgumentNullException(nameof(properties));
            properties.Load(propertyBlock);
        }

        /// <summary>Keeps a copy of the block's values; null removes the overrides.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) =>
            propertyBlock = properties == null || properties.isEmpty ? null : properties.Snapshot();

        /// <summary>The local bounds of the drawn mesh; a renderer without one has empty bounds.</summary>
        internal virtual Bounds MeshBounds() => default;
    }
}
