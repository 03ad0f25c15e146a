// Stand-in for the Godot engine: Input (mouse mode as data), the input events and Key.
namespace Godot;

public static class Input
{
    public enum MouseModeEnum { Visible = 0, Hidden = 1 }

    /// <summary>
    /// Only stored here; Godot's setter also shows or hides the real cursor.
    /// </summary>
    public static MouseModeEnum MouseMode { get; set; }
}

public class InputEvent : Resource
{
}

public class InputEventKey : InputEvent
{
    public bool Pressed { get; set; }
    public Key Keycode { get; set; }
}

public class InputEventMouse : InputEvent
{
    public Vector2 GlobalPosition { get; set; }
}

public class InputEventMouseButton : InputEventMouse
{
    public bool Pressed { get; set; }
}

public class InputEventMouseMotion : InputEventMouse
{
}

public class InputEventJoypadButton : InputEvent
{
    public bool Pressed { get; set; }
}

public enum Key : long
{
    None = 0,
    Space = 32,
    Escape = 4194305,
    Tab = 4194306,
    Enter = 4194309,
}
