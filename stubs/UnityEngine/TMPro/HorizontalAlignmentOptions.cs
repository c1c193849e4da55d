// Stand-in for the Unity engine's HorizontalAlignmentOptions.
namespace TMPro
{
    public enum HorizontalAlignmentOptions
    {
        Left = 0x1,
        Center = 0x2,
        Right = 0x4,
    }
}
