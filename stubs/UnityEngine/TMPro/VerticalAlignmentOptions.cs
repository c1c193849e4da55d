// Stand-in for the Unity engine's VerticalAlignmentOptions.
namespace TMPro
{
    public enum VerticalAlignmentOptions
    {
        Top = 0x100,
        Middle = 0x200,
        Bottom = 0x400,
    }
}
