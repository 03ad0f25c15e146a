// Stand-in for the Godot engine: Timer (a node that counts down in process time and repeats).
namespace Godot;

public partial class Timer : Node
{
    public class SignalName
    {
        public static readonly StringName Timeout = "timeout";
    }

    private double left;
    private bool running;
    private Action once;

    public double WaitTime { get; set; } = 1;
    public bool Autostart { get; set; }

    public event Action Timeout;

    internal override void StandInEnterTree()
    {
        if (!Autostart || running) return;
        running = true;
        left = WaitTime;
    }

    /// <summary>
    /// Godot's Timer also has OneShot; without it this timer always repeats, which matches Godot's
    /// behaviour when OneShot is left at its default of false.
    /// </summary>
    internal override void StandInProcess(double delta)
    {
        if (!running || (left -= delta) > 0) return;
        left += WaitTime;
        if (left <= 0) left = WaitTime;
        var waiting = once;
        once = null;
        foreach (Action h in Timeout?.GetInvocationList() ?? System.Array.Empty<Delegate>()) SceneTree.Guard(h);
        if (waiting != null) SceneTree.Guard(waiting);
    }

    internal override void StandInConnectOnce(StringName signal, Action callback)
    {
        if (signal == SignalName.Timeout) once += callback;
        else base.StandInConnectOnce(signal, callback);
    }
}
