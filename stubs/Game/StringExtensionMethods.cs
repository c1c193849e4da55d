// Stand-in for the game's StringExtensionMethods: GetStableHashCode, a deterministic 32-bit
// FNV-1a hash of the string's UTF-16 code units (the same value on every run and machine).
using System;

public static partial class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        if (str == null)
            return 0;
        unchecked
        {
            uint hash = 2166136261u;
            foreach (char c in str)
            {
                hash ^= (byte)c;
                hash *= 16777619u;
                hash ^= (byte)(c >> 8);
                hash *= 16777619u;
            }
            return (int)hash;
        }
    }
}
