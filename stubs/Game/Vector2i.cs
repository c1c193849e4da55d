// Stand-in for the game's Vector2i: an integer grid position.
using System;

public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public static readonly Vector2i zero = new Vector2i(0, 0);

    public static bool operator ==(Vector2i v1, Vector2i v2) => v1.x == v2.x && v1.y == v2.y;
    public static bool operator !=(Vector2i v1, Vector2i v2) => !(v1 == v2);
    public bool Equals(Vector2i other) => this == other;
    public override bool Equals(object obj) => obj is Vector2i other && this == other;
    public override int GetHashCode() => x * 397 ^ y;
    public override string ToString() => "(" + x + ", " + y + ")";
}
