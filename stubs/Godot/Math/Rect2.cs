// Stand-in for the Godot engine: the 2D rectangle.
namespace Godot;

public struct Rect2
{
    internal Vector2 Position { get; set; }
    public Vector2 Size { get; set; }

    internal Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
}
