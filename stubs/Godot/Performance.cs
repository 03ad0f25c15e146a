// Stand-in for the Godot engine: Performance monitors; node and object counts are real, timings and render figures 0.
namespace Godot;

public static class Performance
{
    public enum Monitor
    {
        TimeProcess = 1,
        TimePhysicsProcess = 2,
        ObjectCount = 7,
        ObjectNodeCount = 9,
        ObjectOrphanNodeCount = 10,
        RenderTotalDrawCallsInFrame = 13,
        RenderVideoMemUsed = 14,
    }

    // Objects the core reports as made (GodotObject's constructor may call StandInObjectMade), held weakly:
    // a freed or collected object no longer counts.
    private static readonly List<WeakReference<GodotObject>> made = new();
    private static int madeAtLastPrune;

    internal static void StandInObjectMade(GodotObject o)
    {
        made.Add(new WeakReference<GodotObject>(o));
        if (made.Count > 2 * madeAtLastPrune + 1024) Prune();
    }

    private static int Prune()
    {
        made.RemoveAll((w) => !w.TryGetTarget(out var o) || !GodotObject.IsInstanceValid(o));
        madeAtLastPrune = made.Count;
        return made.Count;
    }

    public static double GetMonitor(Monitor monitor) => monitor switch
    {
        Monitor.ObjectNodeCount => Node.StandInAll.Count,
        Monitor.ObjectOrphanNodeCount => Node.StandInAll.Count((n) => !n.IsInsideTree()),
        Monitor.ObjectCount => made.Count > 0 ? Prune() : Node.StandInAll.Count,
        _ => 0,
    };
}
