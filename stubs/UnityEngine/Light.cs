// Stand-in for the Unity engine's Light.
namespace UnityEngine
{
    /// <summary>A light that keeps its settings; nothing is lit.</summary>
    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public int cullingMask { get; set; } = -1;
    }
}
