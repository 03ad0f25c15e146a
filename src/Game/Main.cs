/*
 * Boots the Godot scene from command-line arguments, then does one of the following: runs a pose
 * sheet, prints help, opens the settings window, embeds into a preview host, or builds the world
 * through WorldBuilder and keeps the returned Director. Argument problems and build notes gather
 * in Diagnostics and are printed after the build. Each frame, _Process advances the elapsed clock
 * that the exit guard and the perf log both read, and copies the primary camera onto any mirror
 * cameras. Escape, the exit guard, a window close request and the screenshot timer all end through
 * Quit, which persists the Director first.
 */
using System.Collections.Generic;
using System.Linq;
using Castaway.Sim;
using Castaway.Platform;
using Godot;

namespace Castaway.Game;

/// <summary>Entry point: parses arguments, builds the scene, runs the day.</summary>
public partial class Main : Node3D
{
    public Director Director;
    public LaunchOptions Options;
    public Settings Settings;

    /// <summary>
    /// Set only in screensaver mode; while null, _Input treats the run as demo mode, where only
    /// Escape quits.
    /// </summary>
    private ExitGuard exitGuard;
    /// <summary>
    /// Seconds summed from frame deltas; this is the clock passed to the exit guard and compared
    /// against nextPerf.
    /// </summary>
    private double elapsed;
    /// <summary>
    /// Cover mode for monitors other than the current one: null leaves them alone, "mirror" makes
    /// mirror windows, and any other value blacks them out.
    /// </summary>
    private string otherScreens;
    /// <summary>
    /// Elapsed time at which the next perf line prints, so the first one appears after 5 seconds.
    /// </summary>
    private double nextPerf = 5;
    /// <summary>
    /// Cameras of the mirror windows; list index i names the "-mirror{i}" screenshot.
    /// </summary>
    private readonly List<Camera3D> mirrors = new();
    public readonly List<string> Diagnostics = new();

    public static string UserDir => OS.GetUserDataDir();

    public override void _Ready()
    {
        var cmdline = OS.GetCmdlineUserArgs();
        var args = cmdline.Length > 0 ? cmdline : OS.GetCmdlineArgs().Where((a) => !a.EndsWith(".pck") && !a.StartsWith("res://")).ToArray();

        // --posesheet=... [--set=...]: a pose sheet run instead of the screensaver.
        var psPath = args.FirstOrDefault((a) => a.StartsWith("--posesheet="));

        if (psPath is not null)
        {
            // Slicing from 6 drops "--set=", so "--set=idle" gives "idle"; with no --set argument
            // the set is "moves".
            var set = args.FirstOrDefault((a) => a.StartsWith("--set="))?[6..] ?? "moves";

            // Slicing from 12 drops the "--posesheet=" prefix, leaving the path.
            PoseSheet.Run(this, psPath[12..], set);
            return;
        }

        Options = LaunchOptions.Parse(args);

        // Parse problems are recorded but do not stop the launch.
        foreach (var p in Options.Problems) Diagnostics.Add("argument: " + p);

        if (Options.Mode == LaunchMode.Help)
        {
            GD.Print(LaunchOptions.HelpText);
            GetTree().Quit(0);
            return;
        }

        Prof.On = Options.Diagnostics;

        // Render-time measurement is switched on only when profiling, because only the perf line
        // reads it.
        if (Prof.On) RenderingServer.ViewportSetMeasureRenderTime(GetViewport().GetViewportRid(), true);

        var saveDir = Options.SaveDir ?? UserDir;

        Settings = Settings.Load(saveDir + "/settings.json");

        // The timer is armed before the mode branches, so it also fires in configure mode; it
        // reads mirrors when it fires, after CoverOtherScreens has filled the list.
        if (Options.ShotPath is not null)
        {
            // Automated screenshot runs, including the mirror windows.
            GetTree().CreateTimer(Options.ShotSeconds).Timeout += () =>
            {
                GetViewport().GetTexture().GetImage().SavePng(Options.ShotPath);
                GD.Print("shot saved: " + Options.ShotPath);

                for (int i = 0; i < mirrors.Count; i++)
                    if (mirrors[i].GetViewport() is Window w)
                    {
                        // "shots/a.png" with i = 0 becomes "shots/a-mirror0.png"; Replace rewrites
                        // every ".png" in the path.
                        var mirrorShot = Options.ShotPath.Replace(".png", $"-mirror{i}.png");
                        w.GetTexture().GetImage().SavePng(mirrorShot);
                        GD.Print("shot saved: " + mirrorShot);
                    }

                Quit(0);
            };
        }

        if (Options.Mode == LaunchMode.Configure)
        {
            // The settings window is mounted on its own CanvasLayer.
            var layer = new CanvasLayer();
            AddChild(layer);
            layer.AddChild(new ConfigWindow { Settings = Settings, SavePath = saveDir + "/settings.json" });
            return; // settings only, no world
        }

        // Preview mode (/p <HWND>): embed into the host window. Screensaver mode: full screen.
        if (Options.Mode == LaunchMode.Preview && !Preview.Attach(GetWindow(), Options.PreviewParent, out var previewNote))
        {
            // Diagnostics are printed here because the normal print at the end of _Ready is never
            // reached.
            foreach (var d in Diagnostics) GD.Print("diagnostics: " + d);
            GD.Print("preview: " + previewNote);
            GetTree().Quit(0);
            return;
        }

        if (Options.Mode == LaunchMode.Screensaver)
        {
            DisplayServer.WindowSetMode(DisplayServer.WindowMode.ExclusiveFullscreen);
            Input.MouseMode = Input.MouseModeEnum.Hidden;
            exitGuard = new(Settings.ExitMouseJitter, 1.5);
            // CoverOthers upgrades the "desktop" setting to "black"; any other setting, such as
            // "mirror", passes through unchanged.
            var cover = Options.CoverOthers && Settings.Screens == "desktop" ? "black" : Settings.Screens;

            if (cover != "desktop")
                otherScreens = cover;

            if (Options.TestMirror) otherScreens = "mirror";
        }

        // Preview is capped at 15 fps; the other modes use the rate from settings.
        Engine.MaxFps = Options.Mode == LaunchMode.Preview ? 15 : Settings.EffectiveFps;
        Director = WorldBuilder.Build(this, GetViewport(), Settings, Options, Diagnostics);

        // Mirror or black out the other monitors; mirrors render the shared 3D world.
        if (otherScreens is not null) CoverOtherScreens(otherScreens == "mirror");

        if (Options.Diagnostics || Diagnostics.Count > 0)
            foreach (var d in Diagnostics) GD.Print("diagnostics: " + d);

        if (Options.TourDir is not null)
        {
            // " a, ,b" becomes {"a", "b"}; with no TourOnly the set is null.
            AddChild(new Tour { Main = this, Dir = Options.TourDir, Only = Options.TourOnly?.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries).ToHashSet() });
        }
    }

    // Event JSON files of a res:// or file-system directory in ordinal order; oversized files and links are skipped.
    public static IEnumerable<(string Path, string Json)> ListEvents(string dir)
    {
        if (dir.StartsWith("res://"))
        {
            using var d = DirAccess.Open(dir);

            // A directory that cannot be opened yields an empty sequence.
            if (d is null) yield break;

            foreach (var f in d.GetFiles().Where((f) => f.EndsWith(".json")).OrderBy((f) => f, System.StringComparer.Ordinal))
                yield return (dir + "/" + f, FileAccess.GetFileAsString(dir + "/" + f));

            yield break;
        }

        if (!System.IO.Directory.Exists(dir)) yield break;

        var root = System.IO.Path.GetFullPath(dir);

        foreach (var f in System.IO.Directory.GetFiles(dir, "*.json").OrderBy((f) => f, System.StringComparer.Ordinal))
        {
            var fi = new System.IO.FileInfo(f);

            // Files are skipped if their full path falls outside the root, if they exceed 262,144
            // bytes (256 KiB), or if they are links.
            if (!System.IO.Path.GetFullPath(f).StartsWith(root, System.StringComparison.Ordinal) || fi.Length > 262_144 || fi.LinkTarget is not null) continue;
            string text;

            // Unreadable files are skipped silently; enumeration is lazy, so reads happen only as
            // the caller iterates.
            try { text = System.IO.File.ReadAllText(f); } catch { continue; }
            yield return (f, text);
        }
    }

    public override void _Process(double delta)
    {
        elapsed += delta;
        Prof.Frame();

        if (Options?.Diagnostics == true && elapsed >= nextPerf)
        {
            // Short screenshot runs (under 120 s) log every 10 seconds; every other run logs every
            // 60.
            nextPerf = elapsed + (Options.ShotPath is not null && Options.ShotSeconds < 120 ? 10 : 60);
            GD.Print($"perf: t={elapsed:0}s fps={Engine.GetFramesPerSecond():0} mem={OS.GetStaticMemoryUsage() / 1048576.0:0.0}MB nodes={Performance.GetMonitor(Performance.Monitor.ObjectNodeCount):0} " +
                $"objects={Performance.GetMonitor(Performance.Monitor.ObjectCount):0} orphans={Performance.GetMonitor(Performance.Monitor.ObjectOrphanNodeCount):0} " +
                $"cpu={Performance.GetMonitor(Performance.Monitor.TimeProcess) * 1000:0.0}ms physics={Performance.GetMonitor(Performance.Monitor.TimePhysicsProcess) * 1000:0.0}ms draws={Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame):0} vram={Performance.GetMonitor(Performance.Monitor.RenderVideoMemUsed) / 1048576.0:0}MB managed={System.GC.GetTotalMemory(false) / 1048576.0:0.0}MB " +
                $"event={Director?.Current?.Id ?? "-"}  ms/frame: render-cpu={RenderingServer.ViewportGetMeasuredRenderTimeCpu(GetViewport().GetViewportRid()) + RenderingServer.GetFrameSetupTimeCpu():0.00} render-gpu={RenderingServer.ViewportGetMeasuredRenderTimeGpu(GetViewport().GetViewportRid()):0.00} {Prof.Report()}");
        }

        // Mirror displays render the same world through their own cameras.
        if (mirrors.Count > 0 && GetViewport().GetCamera3D() is { } primary)
            foreach (var m in mirrors)
            {
                // Copying every frame keeps each mirror on the primary camera's current view and
                // look.
                m.GlobalTransform = primary.GlobalTransform;
                m.Fov = primary.Fov;
                m.Environment = primary.Environment;
                m.Attributes = primary.Attributes;
            }
    }

    public override void _Input(InputEvent e)
    {
        // Without an exit guard, every input other than Escape is ignored.
        if (exitGuard is null)
        {
            if (e is InputEventKey k && k.Pressed && k.Keycode == Key.Escape) Quit(); // demo mode only
            return;
        }

        // Motion goes to the guard with its position and time; only presses of keys, mouse buttons
        // and joypad buttons count, and releases fall through to false.
        var exit = e switch
        {
            InputEventMouseMotion m => exitGuard.OnMouseMove(m.GlobalPosition.X, m.GlobalPosition.Y, elapsed),
            InputEventKey { Pressed: true } or InputEventMouseButton { Pressed: true } or InputEventJoypadButton { Pressed: true } => exitGuard.OnKeyOrButton(elapsed),
            _ => false,
        };

        if (exit) Quit();
    }

    private void CoverOtherScreens(bool mirror)
    {
        var current = DisplayServer.WindowGetCurrentScreen();
        var test = Options.TestMirror;

        // Test mode builds a single window for screen 0, even when that is the current screen.
        for (int s = 0; s < (test ? 1 : DisplayServer.GetScreenCount()); s++)
        {
            if (s == current && !test) continue;

            var w = new Window { Borderless = true, Unresizable = true, Title = "Castaway Chronicles", Transient = false, Position = DisplayServer.ScreenGetPosition(s), Size = DisplayServer.ScreenGetSize(s), CurrentScreen = s };

            if (mirror)
            {
                // Sharing World3D lets the new camera render the same scene, with the main
                // viewport's anti-aliasing settings.
                w.World3D = GetViewport().World3D;
                w.Msaa3D = GetViewport().Msaa3D;
                w.ScreenSpaceAA = GetViewport().ScreenSpaceAA;
                var cam = new Camera3D { Current = true };
                w.AddChild(cam);
                mirrors.Add(cam);
            }
            else
            {
                var black = new ColorRect { Color = Colors.Black };
                black.SetAnchorsPreset(Control.LayoutPreset.FullRect);
                w.AddChild(black);
            }

            // Input in the extra windows is forwarded so that it can also trigger an exit.
            w.WindowInput += (e) => _Input(e);
            AddChild(w);

            if (test)
            {
                // A small windowed size keeps the test mirror visible beside the main window.
                w.Size = new Vector2I(640, 360);
                w.Position = new Vector2I(40, 40);
            }
            else
            {
                w.Mode = Window.ModeEnum.ExclusiveFullscreen;
            }
        }
    }

    public override void _Notification(int what)
    {
        if (what == NotificationWMCloseRequest) Quit();
    }

    public void Quit(int code = 0)
    {
        // Director is still null before the world is built, so quitting then skips persistence.
        Director?.Persist();
        GetTree().Quit(code);
    }
}
