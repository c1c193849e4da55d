// Stand-in for the Unity engine's Material.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A material as a set of named colour properties. There are no shaders, so a material
    /// has exactly the properties that were set on it or on the material it was copied from.</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        /// <summary>Copies the source's name and properties; a null source gives an empty material.</summary>
        public Material(Material source)
        {
            if (ReferenceEquals(source, null))
                return;
            name = source.name;
            foreach (var pair in source.colors)
                colors[pair.Key] = pair.Value;
        }

        public bool HasProperty(string name) => name != null && colors.ContainsKey(name);

        /// <summary>The colour property's value, or clear (all zero) when the material lacks it.</summary>
        public Color GetColor(string name) => name != null && colors.TryGetValue(name, out var value) ? value : default;

        public void SetColor(string name, Color value) => colors[name] = value;

        /// <summary>The main colour, the "_Color" property.</summary>
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    }
}
