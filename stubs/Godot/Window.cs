// Stand-in for the Godot engine: Window (title, mode, size, position and flags kept as data; its input event).
namespace Godot;

public partial class Window : Viewport
{
    public enum ModeEnum { Windowed = 0, ExclusiveFullscreen = 4 }
    public enum ContentScaleModeEnum { Disabled = 0 }

    public delegate void WindowInputEventHandler(InputEvent @event);

    public event WindowInputEventHandler WindowInput;

    public string Title { get; set; } = "";
    public ModeEnum Mode { get; set; }
    public Vector2I Size { get; set; } = new(100, 100);
    public Vector2I Position { get; set; }
    public bool Borderless { get; set; }
    public bool Transient { get; set; }
    public bool Unresizable { get; set; }
    public int CurrentScreen { get; set; }
    public ContentScaleModeEnum ContentScaleMode { get; set; }

    // Whether the window is showing (dialogs start hidden until PopupCentered).
    internal bool Shown = true;

    internal override Vector2I StandInSize => Size;

    // Shows the window at the middle of the viewport it is embedded in, at least `minsize` big.
    public void PopupCentered(Vector2I? minsize = null)
    {
        if (minsize is { } m) Size = new Vector2I(Math.Max(Size.X, m.X), Math.Max(Size.Y, m.Y));
        var host = GetParent()?.GetViewport();
        if (host != null)
        {
            var outer = host.StandInSize;
            Position = new Vector2I((outer.X - Size.X) / 2, (outer.Y - Size.Y) / 2);
        }
        Shown = true;
    }

    internal void EmitWindowInput(InputEvent e)
    {
        foreach (WindowInputEventHandler h in WindowInput?.GetInvocationList() ?? System.Array.Empty<Delegate>())
            SceneTree.Guard(() => h(e));
    }
}
