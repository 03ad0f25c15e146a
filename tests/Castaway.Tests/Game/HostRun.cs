using Castaway.Game;
using Godot;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Castaway.Tests;

// Runs the game through the stand-in host, as `dotnet run --project stubs/Host -- ARGS` does, and keeps what it printed.
static class HostRun
{
    /// <summary>
    /// Root walks up from the test binaries to the folder that holds Castaway.sln.
    /// </summary>
    public static readonly string Src = Path.Combine(Root(), "src");

    public static (int Code, string Out) Run(string input, params string[] args)
    {
        // Console.Out and XDG_DATA_HOME are process-wide, so these helpers depend on the assembly
        // turning off parallel tests.
        var was = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { return (Castaway.Host.Program.Run(["--path", Src, "--fixed-fps", "60", .. args], new StringReader(input)), output.ToString()); }
        finally { Console.SetOut(was); }
    }

    // The game started in a new tree as the host starts it, with a fresh user://, to be stepped frame by frame.
    public static Main Start(params string[] args)
    {
        NewUserDir();
        ProjectSettings.ResPath = Src;
        OS.CmdlineArgs = OS.CmdlineUserArgs = args;
        var main = new Main();
        new SceneTree { FixedFps = true }.Root.AddChild(main);
        return main;
    }

    // Runs frames of 1/60 s; false once the game has quit.
    public static bool Frames(this Main main, double seconds, Func<bool> until = null)
    {
        // seconds × 60 frames, so 0.1 s is 6 frames and 0 runs none. until is checked only after a
        // frame has run.
        for (int i = 0; i < seconds * 60; i++)
            if (!main.GetTree().Iterate(1 / 60.0)) return false;
            else if (until?.Invoke() == true) break;
        return true;
    }

    public static string TempDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "castaway-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    // A fresh user:// for the game (through XDG_DATA_HOME, as Godot finds it on Linux); returns its path.
    public static string NewUserDir()
    {
        var data = TempDir();
        System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        return data + "/godot/app_userdata/Castaway Chronicles";
    }

    static string Root()
    {
        // If no parent holds Castaway.sln, d becomes null and this throws.
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "Castaway.sln"))) d = d.Parent;
        return d.FullName;
    }
}
