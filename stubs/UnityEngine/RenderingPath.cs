// Stand-in for the Unity engine's RenderingPath.
namespace UnityEngine
{
    public enum RenderingPath
    {
        UsePlayerSettings = -1,
    }
}
