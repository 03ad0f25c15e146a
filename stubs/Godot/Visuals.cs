// Stand-in for the Godot engine: visual nodes (lights, particles, 3D labels and sprites), kept as plain data and never drawn.
namespace Godot;

public class VisualInstance3D : Node3D
{
    // The local bounding box.
    public Aabb GetAabb() => StandInAabb();

    /// <summary>
    /// Only a MeshInstance3D with a mesh, and the subclasses that override this, get a non-empty
    /// box here. Every other visual node, lights included, reports an empty one, unlike Godot,
    /// where an omni or spot light's box follows its range.
    /// </summary>
    internal virtual Aabb StandInAabb() => this is MeshInstance3D mi && mi.Mesh != null ? mi.Mesh.GetAabb() : default;
}

public class GeometryInstance3D : VisualInstance3D
{
    /// <summary>
    /// Only Off is named in this stub, and the default is set as the bare value 1. Godot's enum
    /// also names On, DoubleSided and ShadowsOnly.
    /// </summary>
    public enum ShadowCastingSetting { Off = 0 }

    public Material MaterialOverride { get; set; }
    public float Transparency { get; set; }
    public ShadowCastingSetting CastShadow { get; set; } = (ShadowCastingSetting)1; // on
}

public class Light3D : VisualInstance3D
{
    public Color LightColor { get; set; } = new Color(1, 1, 1, 1);
    public float LightEnergy { get; set; } = 1f;
    public bool ShadowEnabled { get; set; }
}

public class DirectionalLight3D : Light3D
{
    public float DirectionalShadowMaxDistance { get; set; } = 100f;
}

public class CpuParticles3D : GeometryInstance3D
{
    /// <summary>
    /// Only Sphere is named here. Godot's enum also names Point, SphereSurface, Box and further
    /// shapes.
    /// </summary>
    public enum EmissionShapeEnum { Sphere = 1 }

    public bool Emitting { get; set; } = true;
    public int Amount { get; set; } = 8;
    public double Lifetime { get; set; } = 1.0;
    public bool OneShot { get; set; }
    public float Explosiveness { get; set; }
    public Mesh Mesh { get; set; }
    public EmissionShapeEnum EmissionShape { get; set; } = (EmissionShapeEnum)0; // a point
    public float EmissionSphereRadius { get; set; } = 1f;
    public Vector3 Direction { get; set; } = new Vector3(1, 0, 0);
    public float Spread { get; set; } = 45f;
    public Vector3 Gravity { get; set; } = new Vector3(0, -9.8f, 0);
    public float InitialVelocityMin { get; set; }
    public float InitialVelocityMax { get; set; }
    public float ScaleAmountMin { get; set; } = 1f;
    public float ScaleAmountMax { get; set; } = 1f;

    // Starts the emission over, emitting.
    public void Restart() => Emitting = true;
}

public class GpuParticles3D : GeometryInstance3D
{
    public bool Emitting { get; set; } = true;
    public int Amount { get; set; } = 8;
    public float AmountRatio { get; set; } = 1f;
    public double Lifetime { get; set; } = 1.0;
    public int FixedFps { get; set; } = 30;
    public Aabb VisibilityAabb { get; set; } = new Aabb(new Vector3(-4, -4, -4), new Vector3(8, 8, 8));
    public Material ProcessMaterial { get; set; }
    public Mesh DrawPass1 { get; set; }

    internal override Aabb StandInAabb() => VisibilityAabb;
}

public class Label3D : GeometryInstance3D
{
    public string Text { get; set; } = "";
    public int FontSize { get; set; } = 32;
    public float PixelSize { get; set; } = 0.005f;
    public Color Modulate { get; set; } = new Color(1, 1, 1, 1);
    public int OutlineSize { get; set; } = 12;
    public Color OutlineModulate { get; set; } = new Color(0, 0, 0, 1);
    public BaseMaterial3D.BillboardModeEnum Billboard { get; set; } = BaseMaterial3D.BillboardModeEnum.Disabled;
    public bool DoubleSided { get; set; } = true;
    public bool FixedSize { get; set; }
    public bool NoDepthTest { get; set; }
    public int RenderPriority { get; set; }
    public TextServer.AutowrapMode AutowrapMode { get; set; }
    public float Width { get; set; } = 500f;

    // No font is shaped: the box is estimated from the text, a glyph 0.55 of the font size wide and a
    // line 1.2 of it high, wrapped at Width when autowrap is on, centred on the node in its XY plane.
    internal override Aabb StandInAabb()
    {
        if (string.IsNullOrEmpty(Text)) return default;
        float advance = FontSize * 0.55f, lineHeight = FontSize * 1.2f;
        int perLine = AutowrapMode != default && Width > 0 ? Math.Max(1, (int)(Width / advance)) : int.MaxValue;
        int lines = 0, widest = 0;
        foreach (var paragraph in Text.Split('\n'))
        {
            int length = 0;
            foreach (var word in paragraph.Split(' '))
            {
                if (length > 0 && length + 1 + word.Length > perLine)
                {
                    widest = Math.Max(widest, length);
                    lines++;
                    length = word.Length;
                }
                else length += (length > 0 ? 1 : 0) + word.Length;
            }
            widest = Math.Max(widest, length);
            lines++;
        }
        widest = Math.Min(widest, perLine);
        var size = new Vector3(widest * advance * PixelSize, lines * lineHeight * PixelSize, 0);
        return new Aabb(new Vector3(-size.X / 2, -size.Y / 2, 0), size);
    }
}

public class SpriteBase3D : GeometryInstance3D
{
    public enum AlphaCutMode { Discard = 1 }

    public float PixelSize { get; set; } = 0.01f;
    public BaseMaterial3D.BillboardModeEnum Billboard { get; set; } = BaseMaterial3D.BillboardModeEnum.Disabled;
    public bool Shaded { get; set; }
    public bool NoDepthTest { get; set; }
    public int RenderPriority { get; set; }
    public AlphaCutMode AlphaCut { get; set; } = (AlphaCutMode)0; // disabled
    public BaseMaterial3D.TextureFilterEnum TextureFilter { get; set; } = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps;
}

public class Sprite3D : SpriteBase3D
{
    public Texture2D Texture { get; set; }

    // The texture's size in pixels times PixelSize, centred on the node in its XY plane.
    internal override Aabb StandInAabb()
    {
        if (Texture == null) return default;
        var image = Texture.GetImage();
        var size = new Vector3(Texture.GetWidth() * PixelSize, (image?.GetHeight() ?? 0) * PixelSize, 0);
        return new Aabb(new Vector3(-size.X / 2, -size.Y / 2, 0), size);
    }
}
