// Stand-in for the Godot engine: SceneTree (the main loop: frames, timers, tweens, deferred calls, input, quitting) and SceneTreeTimer.
namespace Godot;

public class SceneTree : GodotObject
{
    public class SignalName
    {
        public static readonly StringName ProcessFrame = "process_frame";
    }

    // The tree made last: the one Time, CallDeferred and node-less tweens follow.
    internal static SceneTree Current;

    // Calls made with CallDeferred, run at the frame's end.
    internal static readonly Queue<Action> Deferred = new();

    private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
    private readonly List<SceneTreeTimer> timers = new();
    private readonly List<Tween> tweens = new();
    private readonly List<Node> deleteQueue = new();
    private List<Action> onProcessFrame = new();
    private double virtualNow, fpsSince;
    private int fpsFrames;
    private bool quitting;

    public Window Root { get; }

    internal bool FixedFps;
    internal int ExitCode;
    internal double ProcessDelta;
    internal double Fps;

    // Seconds since the start: virtual under --fixed-fps, else real.
    internal double Now => FixedFps ? virtualNow : clock.Elapsed.TotalSeconds;

    internal SceneTree()
    {
        Current = this;
        Root = new Window { Name = "root", Title = ProjectSettings.ProjectName(), Size = new Vector2I(1280, 720), World3D = new World3D() };
        Root.PropagateEnterTree(this);
        Root.PropagateReady();
    }

    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
    {
        var t = new SceneTreeTimer(timeSec, ignoreTimeScale);
        timers.Add(t);
        return t;
    }

    public void Quit(int exitCode = 0)
    {
        ExitCode = exitCode;
        quitting = true;
    }

    internal override void StandInConnectOnce(StringName signal, Action callback)
    {
        if (signal == SignalName.ProcessFrame) onProcessFrame.Add(callback);
        else base.StandInConnectOnce(signal, callback);
    }

    // One frame: process_frame, every node's processing in tree order, deferred calls, timers, tweens, frees.
    // Returns false once Quit was called and the frame is over.
    internal bool Iterate(double delta)
    {
        Current = this;
        virtualNow += delta;
        CountFrame();
        double scaled = delta * Engine.TimeScale;
        ProcessDelta = scaled;

        var waiting = onProcessFrame;
        onProcessFrame = new();
        foreach (var w in waiting) Guard(w);
        FlushDeferred();

        var nodes = new List<Node>();
        Root.Collect(nodes, true);
        foreach (var n in nodes)
        {
            if (!IsInstanceValid(n) || n.GetTree() != this) continue;
            try { n.StandInProcess(scaled); } catch (Exception e) { Report(e); }
            if (n.ProcessEnabled)
                try { n._Process(scaled); } catch (Exception e) { Report(e); }
        }
        FlushDeferred();

        foreach (var t in timers.ToArray())
            if (t.Advance(t.IgnoreTimeScale ? delta : scaled)) timers.Remove(t);
        foreach (var t in tweens.ToArray())
            if (!t.Advance(scaled)) tweens.Remove(t);
        FlushDeferred();

        var doomed = deleteQueue.ToArray();
        deleteQueue.Clear();
        foreach (var n in doomed) n.Free();
        return !quitting;
    }

    // Delivers an input event to a window (the root by default): its WindowInput event, then _Input on its nodes,
    // last in tree order first, without entering nested viewports.
    internal void PushInput(InputEvent e, Window target = null)
    {
        target ??= Root;
        target.EmitWindowInput(e);
        var nodes = new List<Node>();
        target.Collect(nodes, false);
        for (int i = nodes.Count - 1; i >= 0; i--)
            if (IsInstanceValid(nodes[i]) && nodes[i].GetTree() == this) Guard(() => nodes[i]._Input(e));
    }

    // The window manager asks to close: every node hears it, then the tree quits.
    internal void CloseRequested()
    {
        Root.PropagateNotification((int)Node.NotificationWMCloseRequest);
        Quit(0);
    }

    // Ends the run as Godot does on quitting: the whole tree leaves and is freed.
    internal void Finish() => Root.Free();

    internal void QueueDelete(Node n)
    {
        if (!deleteQueue.Contains(n)) deleteQueue.Add(n);
    }

    internal void AddTween(Tween t) => tweens.Add(t);

    // Runs engine-called game code; an exception is reported and the loop goes on, as in Godot.
    internal static void Guard(Action a)
    {
        try { a(); }
        catch (Exception e) { Report(e); }
    }

    private static void Report(Exception e) => GD.PushError(e.ToString());

    private static void FlushDeferred()
    {
        while (Deferred.TryDequeue(out var a)) Guard(a);
    }

    private void CountFrame()
    {
        fpsFrames++;
        double now = Now;
        if (now - fpsSince < 1) return;
        Fps = fpsFrames / (now - fpsSince);
        fpsFrames = 0;
        fpsSince = now;
    }
}

public class SceneTreeTimer : GodotObject
{
    private double left;

    internal readonly bool IgnoreTimeScale;

    public event Action Timeout;

    internal SceneTreeTimer(double timeSec, bool ignoreTimeScale)
    {
        left = timeSec;
        IgnoreTimeScale = ignoreTimeScale;
    }

    internal override void StandInConnectOnce(StringName signal, Action callback)
    {
        if (signal == Timer.SignalName.Timeout) Timeout += callback;
        else base.StandInConnectOnce(signal, callback);
    }

    // Counts down; true once it fired.
    internal bool Advance(double delta)
    {
        left -= delta;
        if (left > 0) return false;
        foreach (Action h in Timeout?.GetInvocationList() ?? System.Array.Empty<Delegate>()) SceneTree.Guard(h);
        return true;
    }
}
