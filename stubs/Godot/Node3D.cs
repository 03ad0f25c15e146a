// Stand-in for the Godot engine: Node3D (local and global transforms, Euler rotation and scale, visibility).
namespace Godot;

public partial class Node3D : Node
{
    private Transform3D local = Transform3D.Identity;
    // Rotation and scale as last set, kept so they read back unchanged; rebuilt from the basis when it was set directly.
    private Vector3 euler, scale = Vector3.One;
    private bool eulerStale;
    private bool topLevel;

    public Transform3D Transform
    {
        get => local;
        set { local = value; eulerStale = true; }
    }

    public Basis Basis
    {
        get => local.Basis;
        set { local.Basis = value; eulerStale = true; }
    }

    public Vector3 Position
    {
        get => local.Origin;
        set => local.Origin = value;
    }

    public Vector3 Rotation
    {
        get { Refresh(); return euler; }
        set { Refresh(); euler = value; Compose(); }
    }

    public Vector3 RotationDegrees
    {
        get { var r = Rotation; return new Vector3(Mathf.RadToDeg(r.X), Mathf.RadToDeg(r.Y), Mathf.RadToDeg(r.Z)); }
        set => Rotation = new Vector3(Mathf.DegToRad(value.X), Mathf.DegToRad(value.Y), Mathf.DegToRad(value.Z));
    }

    public Vector3 Scale
    {
        get { Refresh(); return scale; }
        set { Refresh(); scale = value; Compose(); }
    }

    public bool Visible { get; set; } = true;

    public bool TopLevel
    {
        get => topLevel;
        set
        {
            if (value == topLevel) return;
            // Inside the tree the node keeps its place in the world.
            var global = IsInsideTree() ? GlobalTransform : local;
            topLevel = value;
            if (IsInsideTree()) GlobalTransform = global;
        }
    }

    public Transform3D GlobalTransform
    {
        // Outside the tree this still composes the Node3D parents' transforms, whereas Godot
        // returns an identity transform with an error.
        get => ParentSpace() is { } p ? p.GlobalTransform * local : local;
        set => Transform = ParentSpace() is { } p ? p.GlobalTransform.AffineInverse() * value : value;
    }

    public Vector3 GlobalPosition
    {
        get => GlobalTransform.Origin;
        set => local.Origin = ParentSpace() is { } p ? p.GlobalTransform.AffineInverse() * value : value;
    }

    public Vector3 GlobalRotation => GlobalTransform.Basis.Orthonormalized().GetEuler();

    public bool IsVisibleInTree()
    {
        if (!IsInsideTree()) return false;
        for (Node n = this; n is Node3D n3; n = n.GetParent())
            if (!n3.Visible) return false;
        return true;
    }

    public void RotateX(float angle) => Basis = new Basis(Vector3.Right, angle) * Basis;

    public void RotateZ(float angle) => Basis = new Basis(Vector3.Back, angle) * Basis;

    public void RotateObjectLocal(Vector3 axis, float angle) => Basis = Basis * new Basis(axis, angle);

    public void LookAt(Vector3 target, Vector3? up = null) => Look(GlobalPosition, target, up ?? Vector3.Up);

    public void LookAtFromPosition(Vector3 position, Vector3 target) => Look(position, target, Vector3.Up);

    // Puts the node at `position` turning -Z toward the target, with +Y as near `u` as it can be; the scale stays.
    private void Look(Vector3 position, Vector3 target, Vector3 u)
    {
        var forward = target - position;
        if (forward.LengthSquared() < 1e-10f || u.Cross(forward).LengthSquared() < 1e-10f)
        {
            GD.PushError("look_at() failed: the target is at the node's origin, or the up vector is along the view.");
            return;
        }
        var keep = Scale;
        GlobalTransform = new Transform3D(Basis.LookingAt(forward, u), position);
        Scale = keep;
    }

    private Node3D ParentSpace() => topLevel ? null : GetParent() as Node3D;

    private void Refresh()
    {
        if (!eulerStale) return;
        scale = local.Basis.Scale;
        euler = local.Basis.Orthonormalized().GetEuler();
        eulerStale = false;
    }

    private void Compose() => local.Basis = Basis.FromEuler(euler).ScaledLocal(scale);
}
