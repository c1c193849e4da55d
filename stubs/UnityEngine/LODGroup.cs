// Stand-in for the Unity engine's LODGroup.
using System;

namespace UnityEngine
{
    /// <summary>Keeps the levels of detail of an object and the renderers of each.</summary>
    public class LODGroup : Component
    {
        private bool isEnabled = true;
        private LOD[] levels = Array.Empty<LOD>();

        public bool enabled { get => isEnabled; set => isEnabled = value; }

        /// <summary>A copy of the levels, highest detail first.</summary>
        public LOD[] GetLODs() => (LOD[])levels.Clone();
    }
}
