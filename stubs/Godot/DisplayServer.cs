// Stand-in for the Godot engine: DisplayServer with one 1920x1080 screen; the main window's size, title, mode and screen are kept as data.
namespace Godot;

public static class DisplayServer
{
    public enum WindowMode { ExclusiveFullscreen = 4 }
    public enum HandleType { WindowHandle = 1 }

    internal static readonly Vector2I ScreenSize = new Vector2I(1920, 1080);

    internal static Vector2I WindowSize = new Vector2I(1280, 720);
    internal static string WindowTitle = "";
    internal static WindowMode Mode = (WindowMode)0; // windowed
    internal static int CurrentScreen;

    // The main window is the root window of the running tree; it follows what is set here.
    private static Window MainWindow => SceneTree.Current?.Root;

    /// <summary>
    /// Always one screen, unlike Godot, which counts the connected displays.
    /// </summary>
    public static int GetScreenCount() => 1;

    // -1 is the screen the main window is on.
    public static Vector2I ScreenGetPosition(int screen = -1) =>
        screen == -1 || screen == 0 ? new Vector2I(0, 0) : NoScreen(screen);

    public static Vector2I ScreenGetSize(int screen = -1) =>
        screen == -1 || screen == 0 ? ScreenSize : NoScreen(screen);

    private static Vector2I NoScreen(int screen)
    {
        GD.PushError($"DisplayServer: no screen {screen}.");
        return new Vector2I(0, 0);
    }

    public static int WindowGetCurrentScreen(int windowId = 0) => CurrentScreen;

    // There is no native window.
    public static long WindowGetNativeHandle(HandleType handleType, int windowId = 0) => 0;

    // Exclusive full screen covers the screen.
    public static void WindowSetMode(WindowMode mode, int windowId = 0)
    {
        Mode = mode;
        if (mode == WindowMode.ExclusiveFullscreen) WindowSize = ScreenSize;
        if (MainWindow is { } w)
        {
            w.Mode = (Window.ModeEnum)(int)mode;
            w.Size = WindowSize;
            w.Position = new Vector2I(0, 0);
        }
    }

    public static void WindowSetSize(Vector2I size, int windowId = 0)
    {
        WindowSize = size;
        if (MainWindow is { } w) w.Size = size;
    }

    public static void WindowSetTitle(string title, int windowId = 0)
    {
        WindowTitle = title ?? "";
        if (MainWindow is { } w) w.Title = WindowTitle;
    }
}
