// Stand-in for the Godot engine: the named colours.
namespace Godot;

public static class Colors
{
    public static Color Black => new(0f, 0f, 0f, 1f);
    public static Color White => new(1f, 1f, 1f, 1f);
}
