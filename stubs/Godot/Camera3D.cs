// Stand-in for the Godot engine: Camera3D, a perspective camera projecting against its viewport's size.
namespace Godot;

public class Camera3D : Node3D
{
    private bool current;
    internal float Near = 0.05f;

    public float Fov { get; set; } = 75f;   // vertical, in degrees
    public float Far { get; set; } = 4000f;
    public Environment Environment { get; set; }
    public CameraAttributes Attributes { get; set; }

    public bool Current
    {
        get => IsInsideTree() ? GetViewport()?.GetCamera3D() == this : current;
        set
        {
            current = value;
            if (!IsInsideTree()) return;
            var vp = GetViewport();
            if (vp == null) return;
            if (value) vp.CurrentCamera = this;
            else if (vp.CurrentCamera == this) vp.CurrentCamera = null;
        }
    }

    internal override void StandInEnterTree()
    {
        base.StandInEnterTree();
        if (current && GetViewport() is { } vp) vp.CurrentCamera = this;
    }

    private Vector2 ViewSize()
    {
        var vp = IsInsideTree() ? GetViewport() : null;
        // Outside the scene tree this stub projects against a fixed 1280 by 720 view, where Godot
        // reports an error and returns a zero result.
        return vp != null ? vp.GetVisibleRect().Size : new Vector2(1280, 720);
    }

    // Half the view's height and width at one unit in front of the camera.
    private (float x, float y) HalfExtents(Vector2 size)
    {
        float y = (float)Math.Tan(Fov * Math.PI / 360.0);
        return (y * size.X / size.Y, y);
    }

    public Vector2 UnprojectPosition(Vector3 worldPoint)
    {
        var size = ViewSize();
        var (hx, hy) = HalfExtents(size);
        var local = GlobalTransform.AffineInverse() * worldPoint;
        float w = -local.Z;
        if (w == 0) w = 1e-6f;
        float nx = local.X / w / hx, ny = local.Y / w / hy;
        return new Vector2((nx + 1) * 0.5f * size.X, (1 - ny) * 0.5f * size.Y);
    }

    public Vector3 ProjectPosition(Vector2 screenPoint, float zDepth)
    {
        var size = ViewSize();
        var (hx, hy) = HalfExtents(size);
        float nx = screenPoint.X / size.X * 2 - 1, ny = 1 - screenPoint.Y / size.Y * 2;
        var local = new Vector3(nx * hx * zDepth, ny * hy * zDepth, -zDepth);
        return GlobalTransform * local;
    }

    // Behind: not in front of the near plane.
    public bool IsPositionBehind(Vector3 worldPoint)
    {
        var local = GlobalTransform.AffineInverse() * worldPoint;
        return -local.Z < Near;
    }
}
