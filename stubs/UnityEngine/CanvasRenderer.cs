// Stand-in for the Unity engine's CanvasRenderer.
namespace UnityEngine
{
    /// <summary>The part of a UI element that draws it; there is nothing to draw, so it only marks
    /// the object as a drawn UI element.</summary>
    public sealed class CanvasRenderer : Component
    {
    }
}
