// Stand-in for the Godot engine: the 2D integer vector.
namespace Godot;

public struct Vector2I
{
    internal int X;
    internal int Y;

    public Vector2I(int x, int y) { X = x; Y = y; }

    public override readonly string ToString() => $"({X}, {Y})";
}
