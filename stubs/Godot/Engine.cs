// Stand-in for the Godot engine: Engine (time scale, frame cap, measured frame rate).
namespace Godot;

public static class Engine
{
    public static double TimeScale { get; set; } = 1;
    /// <summary>
    /// Stored only; caps nothing.
    /// </summary>
    public static int MaxFps { get; set; }

    public static double GetFramesPerSecond() => SceneTree.Current?.Fps ?? 0;
}
