// Stand-in for the Unity engine's LOD.
namespace UnityEngine
{
    /// <summary>One level of detail of a LODGroup: the renderers drawn at that level.</summary>
    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }
}
