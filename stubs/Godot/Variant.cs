// Stand-in for the Godot engine: Variant, StringName, NodePath and Callable.
namespace Godot;

/// <summary>
/// The stub can build a Variant from only a handful of types and read back only three array kinds,
/// far fewer than Godot's Variant.
/// </summary>
public readonly struct Variant
{
    internal readonly object Obj;

    private Variant(object obj) => Obj = obj;

    public float[] AsFloat32Array() => Obj as float[] ?? System.Array.Empty<float>();
    public int[] AsInt32Array() => Obj as int[] ?? System.Array.Empty<int>();
    public Vector3[] AsVector3Array() => Obj as Vector3[] ?? System.Array.Empty<Vector3>();

    public override string ToString() => Obj?.ToString() ?? "<null>";

    public static implicit operator Variant(int v) => new(v);
    public static implicit operator Variant(float v) => new(v);
    public static implicit operator Variant(double v) => new(v);
    public static implicit operator Variant(Vector3 v) => new(v);
    public static implicit operator Variant(Color v) => new(v);
    public static implicit operator Variant(float[] v) => new(v);
    public static implicit operator Variant(int[] v) => new(v);
    public static implicit operator Variant(Vector2[] v) => new(v);
    public static implicit operator Variant(Vector3[] v) => new(v);
    public static implicit operator Variant(GodotObject v) => new(v);
}

public sealed class StringName
{
    private readonly string name;

    public StringName(string name) => this.name = name ?? "";

    public override string ToString() => name;
    public override bool Equals(object obj) => obj is StringName s && s.name == name;
    public override int GetHashCode() => name.GetHashCode();

    public static bool operator ==(StringName left, StringName right) => (left?.name ?? "") == (right?.name ?? "");
    public static bool operator !=(StringName left, StringName right) => !(left == right);

    public static implicit operator StringName(string from) => from == null ? null : new StringName(from);
    public static implicit operator string(StringName from) => from?.name;
}

public sealed class NodePath
{
    private readonly string path;

    public NodePath(string path) => this.path = path ?? "";

    // "A/B:sub:name" -> "sub:name".
    public string GetConcatenatedSubNames()
    {
        int colon = path.IndexOf(':');
        return colon < 0 ? "" : path[(colon + 1)..];
    }

    // The node part, without the sub-names.
    internal string NodePart => path.IndexOf(':') is var c && c >= 0 ? path[..c] : path;

    internal bool IsEmpty => path.Length == 0;

    public override string ToString() => path;
    public override bool Equals(object obj) => obj is NodePath p && p.path == path;
    public override int GetHashCode() => path.GetHashCode();

    public static implicit operator NodePath(string from) => from == null ? null : new NodePath(from);
    public static implicit operator string(NodePath from) => from?.path;
}

public readonly struct Callable
{
    private readonly Action action;

    private Callable(Action action) => this.action = action;

    public static Callable From(Action action) => new(action);

    /// <summary>
    /// The arguments are dropped and the action runs with none, whereas Godot passes them to the
    /// callable. The call still waits on SceneTree.Deferred.
    /// </summary>
    public void CallDeferred(params Variant[] args)
    {
        var a = action;
        SceneTree.Deferred.Enqueue(() => a?.Invoke());
    }
}
