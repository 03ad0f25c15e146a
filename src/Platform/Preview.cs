using System;
using System.Runtime.InteropServices;
using Godot;

namespace Castaway.Platform;

// Puts this scene's window inside a host window given by handle: the window is
// made a visible child, parented to the host, and sized to the host's client
// area as the OS reports it. These calls go to the OS directly.
public static class Preview
{
    [DllImport("user32.dll")] static extern nint SetParent(nint child, nint parent);
    [DllImport("user32.dll")] static extern bool GetClientRect(nint h, out RECT r);

    struct RECT { public int Left, Top, Right, Bottom; }
    [DllImport("user32.dll")] static extern bool MoveWindow(nint h, int x, int y, int w, int hgt, bool repaint);
    [DllImport("user32.dll")] static extern bool IsWindow(nint h);

    const int GWL_STYLE = -16;
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] static extern nint SetWindowLongPtr(nint h, int index, nint value);

    const long WS_CHILD = 0x40000000;
    const long WS_VISIBLE = 0x10000000;

    // The host window the scene was attached to.
    public static nint Parent { get; private set; }

    // Returns false and says why if the window can't be put inside another one -
    // not Windows, no handle, or the host window has gone.
    public static bool Attach(Window window, long parentHandle, out string why)
    {
        why = null;
        // The check runs before any user32 call, because those imports exist only on Windows.
        if (OS.GetName() != "Windows") { why = "the preview box only exists on Windows"; return false; }
        if (parentHandle == 0) { why = "no window handle given"; return false; }

        try
        {
            var parent = new IntPtr(parentHandle);
            if (!IsWindow(parent)) { why = "the preview box has gone"; return false; }

            // With no window id given, this is the native handle of the display server's main
            // window.
            var child = new IntPtr(DisplayServer.WindowGetNativeHandle(DisplayServer.HandleType.WindowHandle));
            // The whole style value is replaced, so only the child and visible bits remain; it is
            // set before SetParent reparents the window.
            SetWindowLongPtr(child, GWL_STYLE, new IntPtr(WS_CHILD | WS_VISIBLE));
            SetParent(child, parent);

            // Size to the host's client area, read back from the OS.
            GetClientRect(parent, out var r);
            // A client rect starts at 0,0, so a host area of 800 by 600 gives a child of 800 by
            // 600.
            MoveWindow(child, 0, 0, r.Right - r.Left, r.Bottom - r.Top, true);
            Parent = parent;

            // Quit if the host window goes.
            var watch = new Timer { WaitTime = 0.5, Autostart = true };
            // Parent is read on each tick, every half second, while the timer stays in the tree.
            watch.Timeout += () => { if (!IsWindow(Parent)) window.GetTree().Quit(); };
            window.AddChild(watch);
            return true;
        }
        catch (Exception e) { why = e.Message; return false; }
    }
}
