// Stand-in for the Unity engine's TextOverflowModes.
namespace TMPro
{
    public enum TextOverflowModes
    {
        Overflow = 0,
    }
}
