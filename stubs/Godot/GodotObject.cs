// Stand-in for the Godot engine: GodotObject (validity, Free, notifications, signal awaits), SignalAwaiter, Rid, Error.
using System.Runtime.CompilerServices;

namespace Godot;

public class GodotObject
{
    private bool freed;

    public GodotObject() => Performance.StandInObjectMade(this);

    public static bool IsInstanceValid(GodotObject instance) => instance != null && !instance.freed;

    public void Free()
    {
        if (freed) return;
        StandInFree();
        freed = true;
    }

    // Engine-side work when the object is freed (Node detaches itself and frees its children).
    internal virtual void StandInFree() { }

    public virtual void _Notification(int what) { }

    public SignalAwaiter ToSignal(GodotObject source, StringName signal) => new(source, signal);

    // Runs the callback once, on the main loop, the next time this object emits the signal.
    internal virtual void StandInConnectOnce(StringName signal, Action callback) =>
        throw new NotSupportedException($"stand-in: {GetType().Name} has no signal '{signal}' to await");
}

public sealed class SignalAwaiter : INotifyCompletion
{
    private bool done;
    private Action continuation;

    internal SignalAwaiter(GodotObject source, StringName signal) => source.StandInConnectOnce(signal, () =>
    {
        done = true;
        var c = continuation;
        continuation = null;
        c?.Invoke();
    });

    public SignalAwaiter GetAwaiter() => this;

    public bool IsCompleted => done;

    public void OnCompleted(Action continuation)
    {
        if (done) continuation();
        else this.continuation = continuation;
    }

    public Variant[] GetResult() => System.Array.Empty<Variant>();
}

public readonly struct Rid
{
    internal readonly ulong Id;

    internal Rid(ulong id) => Id = id;
}

public enum Error
{
    Ok = 0,
    Failed = 1,
    CantOpen = 19,
    InvalidParameter = 31,
    AlreadyExists = 32,
}
