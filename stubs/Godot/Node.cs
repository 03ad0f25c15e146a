// Stand-in for the Godot engine: Node (the tree, paths, names and the life cycle).
using Godot.Collections;

namespace Godot;

public partial class Node : GodotObject
{
    public const long NotificationWMCloseRequest = 1006;
    internal const int NotificationEnterTree = 10, NotificationExitTree = 11, NotificationReady = 13;

    // Every node not yet freed, for Performance's node counts.
    internal static readonly HashSet<Node> StandInAll = new();
    private static long autoNameSerial;

    private readonly List<Node> children = new();
    private Node parent;
    private string name = "";
    private SceneTree tree;
    private bool readyDone, readyNotified;

    // Set by scene instancing; FindChildren(owned: true) looks only at nodes that have one.
    internal Node Owner;

    public Node() => StandInAll.Add(this);

    internal virtual void StandInEnterTree() { }
    internal virtual void StandInExitTree() { }
    internal virtual void StandInProcess(double delta) { }

    public virtual void _EnterTree() { }
    public virtual void _ExitTree() { }
    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _Input(InputEvent @event) { }

    public StringName Name
    {
        get => name;
        set
        {
            // An empty name is accepted here, and it becomes the type name under a parent, whereas
            // Godot rejects an empty name with an error and keeps the old one.
            var n = Validated(value);
            name = parent != null ? parent.UniqueName(this, n, true) : n;
        }
    }

    internal bool IsInsideTree() => tree != null;
    internal bool ProcessEnabled { get; private set; } = true;

    /// <summary>
    /// Outside the tree this returns null silently, whereas Godot also returns null but pushes an
    /// error.
    /// </summary>
    public SceneTree GetTree() => tree;

    public Node GetParent() => parent;

    public Array<Node> GetChildren() => new(children);

    public T GetChild<T>(int idx) where T : class
    {
        if (idx < 0) idx += children.Count;
        if (idx >= 0 && idx < children.Count) return (T)(object)children[idx];
        GD.PushError($"Index {idx} out of bounds: '{name}' has {children.Count} children.");
        return null;
    }

    public Viewport GetViewport() => Nearest<Viewport>();

    public Window GetWindow() => Nearest<Window>();

    public double GetProcessDeltaTime() => tree?.ProcessDelta ?? 0;

    public void SetProcess(bool enable) => ProcessEnabled = enable;

    /// <summary>
    /// Outside the tree the tween goes to the most recently made SceneTree, whereas Godot refuses
    /// to create a tween for a node outside the tree.
    /// </summary>
    public Tween CreateTween() => new(this, tree ?? SceneTree.Current);

    public void AddChild(Node node)
    {
        if (node == null || node.parent != null || !IsInstanceValid(node))
        {
            GD.PushError($"Can't add child '{node?.name}' to '{name}': it is null, freed or already has a parent.");
            return;
        }
        for (var a = this; a != null; a = a.parent)
            if (a == node)
            {
                GD.PushError($"Can't add child '{node.name}' to '{name}': it is this node or an ancestor of it.");
                return;
            }
        node.name = UniqueName(node, node.name, false);
        node.parent = this;
        children.Add(node);
        if (tree == null) return;
        node.PropagateEnterTree(tree);
        if (readyNotified) node.PropagateReady();
    }

    public void RemoveChild(Node node)
    {
        if (node == null || node.parent != this)
        {
            GD.PushError($"Cannot remove child '{node?.name}' as it is not a child of '{name}'.");
            return;
        }
        if (tree != null) node.PropagateExitTree();
        children.Remove(node);
        node.parent = null;
    }

    public Node GetNode(NodePath path)
    {
        var n = Resolve(path);
        if (n == null) GD.PushError($"Node not found: \"{path}\" (relative to \"{AbsolutePath()}\").");
        return n;
    }

    public T GetNode<T>(NodePath path) where T : class => (T)(object)GetNode(path);

    public T GetNodeOrNull<T>(NodePath path) where T : class => Resolve(path) as T;

    public NodePath GetPathTo(Node node)
    {
        var mine = Ancestry(this);
        var theirs = Ancestry(node);
        int common = 0;
        while (common < mine.Count && common < theirs.Count && mine[common] == theirs[common]) common++;
        if (common == 0)
        {
            GD.PushError($"Can't get path to '{node.name}': the nodes share no tree.");
            return new NodePath("");
        }
        var parts = Enumerable.Repeat("..", mine.Count - common)
            .Concat(theirs.Skip(common).Select(n => n.name)).ToList();
        return new NodePath(parts.Count == 0 ? "." : string.Join("/", parts));
    }

    public Array<Node> FindChildren(string pattern, string type, bool recursive, bool owned)
    {
        var found = new Array<Node>();
        foreach (var c in children)
        {
            if ((!owned || c.Owner != null) && Matches(c.name, pattern) && (type == "" || Classes(c).Contains(type))) found.Add(c);
            if (recursive)
                foreach (var d in c.FindChildren(pattern, type, true, owned)) found.Add(d);
        }
        return found;
    }

    public void QueueFree() => (tree ?? SceneTree.Current)?.QueueDelete(this);

    internal override void StandInFree()
    {
        parent?.RemoveChild(this);
        foreach (var c in children.ToArray()) c.Free();
        StandInAll.Remove(this);
    }

    internal void PropagateEnterTree(SceneTree t)
    {
        tree = t;
        SceneTree.Guard(StandInEnterTree);
        SceneTree.Guard(() => _Notification(NotificationEnterTree));
        SceneTree.Guard(_EnterTree);
        for (int i = 0; i < children.Count; i++)
            if (children[i].tree != t) children[i].PropagateEnterTree(t);
    }

    internal void PropagateReady()
    {
        readyNotified = true;
        for (int i = 0; i < children.Count; i++) children[i].PropagateReady();
        if (readyDone) return;
        readyDone = true;
        SceneTree.Guard(() => _Notification(NotificationReady));
        SceneTree.Guard(_Ready);
    }

    internal void PropagateExitTree()
    {
        for (int i = children.Count - 1; i >= 0; i--)
            if (i < children.Count) children[i].PropagateExitTree();
        SceneTree.Guard(() => _Notification(NotificationExitTree));
        SceneTree.Guard(_ExitTree);
        SceneTree.Guard(StandInExitTree);
        tree = null;
        readyNotified = false;
    }

    // This node and its descendants in tree order, not entering nested viewports when asked.
    internal void Collect(List<Node> into, bool intoViewports)
    {
        into.Add(this);
        foreach (var c in children)
            if (intoViewports || c is not Viewport) c.Collect(into, intoViewports);
    }

    internal void PropagateNotification(int what)
    {
        SceneTree.Guard(() => _Notification(what));
        foreach (var c in children.ToArray()) c.PropagateNotification(what);
    }

    private Node Resolve(NodePath path)
    {
        if (path == null) return null;
        var text = path.NodePart;
        Node n = this;
        if (text.StartsWith('/'))
        {
            if (tree == null) return null;
            n = null;
            text = text[1..];
        }
        foreach (var part in text.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (n == null) n = tree.Root.name == part ? tree.Root : null;
            else if (part == ".") continue;
            else if (part == "..") n = n.parent;
            else n = n.children.FirstOrDefault(c => c.name == part);
            if (n == null) return null;
        }
        return n;
    }

    // This node or its nearest ancestor of type T, while inside the tree.
    private T Nearest<T>() where T : Node
    {
        for (var n = tree == null ? null : this; n != null; n = n.parent)
            if (n is T t) return t;
        return null;
    }

    private string AbsolutePath() =>
        tree == null ? name : "/" + string.Join("/", Ancestry(this).Select(n => n.name));

    private static List<Node> Ancestry(Node n)
    {
        var list = new List<Node>();
        for (; n != null; n = n.parent) list.Insert(0, n);
        return list;
    }

    // The engine classes a node is, most derived first (the game's own classes are scripts, not classes).
    private static IEnumerable<string> Classes(Node n)
    {
        for (var t = n.GetType(); t != typeof(GodotObject); t = t.BaseType)
            if (t.Assembly == typeof(Node).Assembly) yield return t.Name;
    }

    // Godot's wildcard match: * any run of characters, ? one character.
    private static bool Matches(string text, string pattern) =>
        System.Text.RegularExpressions.Regex.IsMatch(text,
            "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$",
            System.Text.RegularExpressions.RegexOptions.Singleline);

    private static string Validated(string n)
    {
        n ??= "";
        foreach (var bad in ".:@/\"%") n = n.Replace(bad, '_');
        return n;
    }

    // A name no sibling of `child` has: the type name when empty; on a clash "Name2", "Name3"... when readable,
    // else "@Name@serial" as Godot's unreadable automatic names.
    private string UniqueName(Node child, string wanted, bool readable)
    {
        bool Taken(string s) => children.Any(c => c != child && c.name == s);
        if (wanted.Length == 0)
        {
            wanted = Classes(child).First();
            if (!readable) return $"@{wanted}@{++autoNameSerial}";
        }
        if (!Taken(wanted)) return wanted;
        if (!readable) return $"@{wanted}@{++autoNameSerial}";
        var stem = wanted.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
        long n = stem.Length < wanted.Length && long.TryParse(wanted[stem.Length..], out var k) ? k : 1;
        while (Taken(stem + ++n)) { }
        return stem + n;
    }
}
