// Stand-in for the Godot engine: MeshInstance3D, a mesh in the scene with its skin and per-surface material overrides.
namespace Godot;

public class MeshInstance3D : GeometryInstance3D
{
    private readonly Dictionary<int, Material> surfaceOverrides = new();

    public Mesh Mesh { get; set; }
    public Skin Skin { get; set; }

    public Material GetSurfaceOverrideMaterial(int surface) =>
        surfaceOverrides.TryGetValue(surface, out var m) ? m : null;

    public void SetSurfaceOverrideMaterial(int surface, Material material)
    {
        if (material == null) surfaceOverrides.Remove(surface);
        else surfaceOverrides[surface] = material;
    }
}
