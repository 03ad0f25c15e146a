// Stand-in for the Godot engine: Viewport, SubViewport, ViewportTexture and World3D (kept as data, never drawn).
namespace Godot;

public partial class Viewport : Node
{
    public enum Msaa { Disabled = 0, Msaa2X = 1, Msaa4X = 2 }
    public enum ScreenSpaceAAEnum { Disabled = 0 }

    private static ulong ridSerial;
    private readonly Rid rid = new(++ridSerial);
    private ViewportTexture texture;

    // The camera this viewport renders through (Camera3D sets it).
    internal Camera3D CurrentCamera;

    public bool HandleInputLocally { get; set; } = true;
    public bool OwnWorld3D { get; set; }
    public Msaa Msaa3D { get; set; }
    public ScreenSpaceAAEnum ScreenSpaceAA { get; set; }
    public World3D World3D { get; set; }

    /// <summary>
    /// A plain Viewport reports a 0 by 0 size here, so its visible rect and texture are empty. In
    /// Godot a window has its real size.
    /// </summary>
    internal virtual Vector2I StandInSize => new(0, 0);

    public Rect2 GetVisibleRect() => new(new Vector2(0, 0), new Vector2(StandInSize.X, StandInSize.Y));

    public Rid GetViewportRid() => rid;

    public ViewportTexture GetTexture() => texture ??= new ViewportTexture(this);

    public Camera3D GetCamera3D()
    {
        if (IsInstanceValid(CurrentCamera) && CurrentCamera.IsInsideTree() && CurrentCamera.GetViewport() == this)
            return CurrentCamera;
        var nodes = new List<Node>();
        Collect(nodes, false);
        return CurrentCamera = nodes.OfType<Camera3D>().FirstOrDefault();
    }
}

public partial class SubViewport : Viewport
{
    public Vector2I Size { get; set; } = new(512, 512);

    internal override Vector2I StandInSize => Size;
}

// The image of a viewport: its size filled with the clear colour.
public class ViewportTexture : Texture2D
{
    private readonly Viewport viewport;

    internal ViewportTexture(Viewport viewport) => this.viewport = viewport;

    public override Image GetImage()
    {
        var size = viewport.StandInSize;
        var image = Image.CreateEmpty(size.X, size.Y, false, Image.Format.Rgba8);
        // Godot returns the frame the viewport last rendered. This stub returns a new image of the
        // viewport's size filled with a fixed grey.
        image.Fill(new Color(0.3f, 0.3f, 0.3f, 1));
        return image;
    }

    public override int GetWidth() => viewport.StandInSize.X;
}

public class World3D : Resource
{
}
