// Stand-in for the Godot engine: Time (ticks on the scene tree's clock, virtual under --fixed-fps).
namespace Godot;

public static class Time
{
    private static readonly System.Diagnostics.Stopwatch sinceStart = System.Diagnostics.Stopwatch.StartNew();

    public static ulong GetTicksMsec() => (ulong)((SceneTree.Current?.Now ?? sinceStart.Elapsed.TotalSeconds) * 1000);
}
