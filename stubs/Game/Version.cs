// Stand-in for the game's Version: the save-format version numbers; Item is the format of a
// serialized inventory (Current = 110).
using System;

public partial class Version
{
    public enum Item
    {
        Current = 110,
    }
}
