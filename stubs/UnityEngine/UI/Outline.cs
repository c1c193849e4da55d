// Stand-in for the Unity engine's Outline.
namespace UnityEngine.UI
{
    /// <summary>A Shadow drawn on all four sides.</summary>
    public class Outline : Shadow
    {
    }
}
