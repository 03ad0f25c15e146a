// Stand-in for the Godot player: makes the scene tree, adds the game's Main, runs frames until Quit and feeds typed input.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using Godot;

namespace Castaway.Host;

public static class Program
{
    /// <summary>
    /// Input here comes from typed stdin lines, one command per line, which the host turns into
    /// input events; the real Godot player takes its input from the window and does not read stdin
    /// for it.
    /// </summary>
    public static int Main(string[] args) => Run(args, Console.In);

    // [--path DIR] [--fixed-fps N] [ARGS] [-- USER ARGS]; stdin lines are the window's input.
    public static int Run(string[] args, TextReader input)
    {
        string path = null;
        int fixedFps = 0;
        var engineArgs = new List<string>();
        var userArgs = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--")
            {
                userArgs.AddRange(args[(i + 1)..]);
                break;
            }
            if (args[i] == "--path" && i + 1 < args.Length) path = args[++i];
            else if (args[i] == "--fixed-fps" && i + 1 < args.Length) int.TryParse(args[++i], CultureInfo.InvariantCulture, out fixedFps);
            else engineArgs.Add(args[i]);
        }
        ProjectSettings.ResPath = Path.GetFullPath(path ?? ProjectFolder());
        OS.CmdlineArgs = engineArgs.Concat(userArgs).ToArray();
        OS.CmdlineUserArgs = userArgs.ToArray();

        var lines = new ConcurrentQueue<string>();
        if (input != null)
            new Thread(() =>
            {
                for (string line; (line = input.ReadLine()) != null;) lines.Enqueue(line);
            }) { IsBackground = true }.Start();

        var tree = new SceneTree { FixedFps = fixedFps > 0 };
        tree.Root.AddChild(new global::Castaway.Game.Main());
        var clock = Stopwatch.StartNew();
        double last = 0, next = 0;
        bool running = true;
        while (running)
        {
            while (lines.TryDequeue(out var line)) Handle(tree, line);
            double delta;
            if (fixedFps > 0) delta = 1.0 / fixedFps;
            else
            {
                // Paced by Engine.MaxFps (60 when uncapped, as V-Sync would); a late frame does not make the next ones hurry.
                double frame = 1.0 / (Engine.MaxFps > 0 ? Engine.MaxFps : 60);
                next = Math.Max(next + frame, clock.Elapsed.TotalSeconds - frame);
                double wait = next - clock.Elapsed.TotalSeconds;
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
                double now = clock.Elapsed.TotalSeconds;
                delta = now - last;
                last = now;
            }
            running = tree.Iterate(delta);
        }
        tree.Finish();
        return tree.ExitCode;
    }

    // The nearest folder upward holding project.godot, else ./src.
    private static string ProjectFolder()
    {
        for (var dir = new DirectoryInfo(Directory.GetCurrentDirectory()); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "project.godot"))) return dir.FullName;
        return "src";
    }

    private static void Handle(SceneTree tree, string line)
    {
        if (UiDriver.Handle(tree, line)) return;
        var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (w.Length == 0) return;
        if (w[0] == "key" && w.Length == 2 && !char.IsDigit(w[1][0]) && Enum.TryParse<Key>(w[1], true, out var key))
        {
            tree.PushInput(new InputEventKey { Keycode = key, Pressed = true });
            tree.PushInput(new InputEventKey { Keycode = key, Pressed = false });
        }
        else if (w[0] is "mouse" or "click" && w.Length == 3 && Number(w[1]) is { } x && Number(w[2]) is { } y)
        {
            var at = new Vector2(x, y);
            if (w[0] == "mouse") tree.PushInput(new InputEventMouseMotion { GlobalPosition = at });
            else
            {
                tree.PushInput(new InputEventMouseButton { GlobalPosition = at, Pressed = true });
                tree.PushInput(new InputEventMouseButton { GlobalPosition = at, Pressed = false });
            }
        }
        else if (w[0] == "close" && w.Length == 1) tree.CloseRequested();
        else Console.Error.WriteLine($"input: not understood: {line}");
    }

    private static float? Number(string s) =>
        float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : null;
}
