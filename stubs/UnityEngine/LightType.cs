// Stand-in for the Unity engine's LightType.
namespace UnityEngine
{
    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2,
    }
}
