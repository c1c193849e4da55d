// Stand-in for the Unity engine's Canvas.
namespace UnityEngine
{
    /// <summary>The root of a UI tree; keeps whether it overrides its parent canvas's sorting.</summary>
    public class Canvas : Behaviour
    {
        public bool overrideSorting { get; set; }
    }
}
