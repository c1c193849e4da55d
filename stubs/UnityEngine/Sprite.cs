// Stand-in for the Unity engine's Sprite.
namespace UnityEngine
{
    /// <summary>A 2D image; only its name is used.</summary>
    public class Sprite : Object
    {
    }
}
