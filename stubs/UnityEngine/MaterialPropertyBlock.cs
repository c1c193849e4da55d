// Stand-in for the Unity engine's MaterialPropertyBlock.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Per-renderer colour overrides, applied on top of the renderer's materials.</summary>
    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public MaterialPropertyBlock()
        {
        }

        public bool isEmpty => colors.Count == 0;

        public void SetColor(string name, Color value) => colors[name] = value;

        public Color GetColor(string name) => colors.TryGetValue(name, out var value) ? value : default;

        public void Clear() => colors.Clear();

        /// <summary>A copy of the block's values, for a renderer to keep.</summary>
        internal Dictionary<string, Color> Snapshot() => new Dictionary<string, Color>(colors);

        /// <summary>Replaces the block's values with the given ones (none when null).</summary>
        internal void Load(Dictionary<string, Color> values)
        {
            colors.Clear();
            if (values != null)
                foreach (var pair in values)
                    colors[pair.Key] = pair.Value;
        }
    }
}
