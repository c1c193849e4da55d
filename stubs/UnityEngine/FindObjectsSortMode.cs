// Stand-in for the Unity engine's FindObjectsSortMode.
namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1,
    }
}
