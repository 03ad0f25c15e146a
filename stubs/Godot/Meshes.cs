// Stand-in for the Godot engine: Mesh and its surfaces, ArrayMesh, the primitive meshes and ImmediateMesh.
namespace Godot;

public class Mesh : Resource
{
    public enum ArrayType { Vertex = 0, Normal = 1, TexUV = 4, Bones = 10, Weights = 11, Index = 12 }
    public enum PrimitiveType { Triangles = 3, TriangleStrip = 4 }

    internal const int ArrayMax = 13;

    internal sealed class Surface
    {
        internal PrimitiveType Primitive = PrimitiveType.Triangles;
        internal Vector3[] Vertices = System.Array.Empty<Vector3>();
        internal Vector3[] Normals;
        internal Vector2[] UVs;
        internal int[] Bones;
        internal float[] Weights;
        internal int[] Indices;
        internal Material Material;
    }

    internal List<Surface> Surfaces = new();

    public Aabb GetAabb() => StandInAabb();

    internal virtual Aabb StandInAabb()
    {
        bool any = false;
        float x0 = 0, y0 = 0, z0 = 0, x1 = 0, y1 = 0, z1 = 0;
        foreach (var s in Surfaces)
            foreach (var v in s.Vertices)
            {
                if (!any) { x0 = x1 = v.X; y0 = y1 = v.Y; z0 = z1 = v.Z; any = true; continue; }
                x0 = Math.Min(x0, v.X); y0 = Math.Min(y0, v.Y); z0 = Math.Min(z0, v.Z);
                x1 = Math.Max(x1, v.X); y1 = Math.Max(y1, v.Y); z1 = Math.Max(z1, v.Z);
            }
        return new Aabb(new Vector3(x0, y0, z0), new Vector3(x1 - x0, y1 - y0, z1 - z0));
    }

    public int GetSurfaceCount() => Surfaces.Count;

    public Godot.Collections.Array SurfaceGetArrays(int surfIdx)
    {
        var arrays = new Godot.Collections.Array();
        if (surfIdx < 0 || surfIdx >= Surfaces.Count)
        {
            GD.PushError($"Mesh.SurfaceGetArrays: surface index {surfIdx} out of range.");
            return arrays;
        }
        var s = Surfaces[surfIdx];
        for (int i = 0; i < ArrayMax; i++)
        {
            Variant v = (ArrayType)i switch
            {
                ArrayType.Vertex => s.Vertices,
                ArrayType.Normal when s.Normals != null => s.Normals,
                ArrayType.TexUV when s.UVs != null => s.UVs,
                ArrayType.Bones when s.Bones != null => s.Bones,
                ArrayType.Weights when s.Weights != null => s.Weights,
                ArrayType.Index when s.Indices != null => s.Indices,
                _ => default,
            };
            arrays.Add(v);
        }
        return arrays;
    }

    /// <summary>
    /// An index out of range gives null silently here, whereas Godot's ArrayMesh also returns null
    /// but pushes an error first.
    /// </summary>
    public Material SurfaceGetMaterial(int surfIdx) =>
        surfIdx >= 0 && surfIdx < Surfaces.Count ? Surfaces[surfIdx].Material : null;

    public void SurfaceSetMaterial(int surfIdx, Material material)
    {
        if (surfIdx < 0 || surfIdx >= Surfaces.Count)
        {
            GD.PushError($"Mesh.SurfaceSetMaterial: surface index {surfIdx} out of range.");
            return;
        }
        Surfaces[surfIdx].Material = material;
    }

    internal static Aabb Box(float x, float y, float z, float sx, float sy, float sz) =>
        new Aabb(new Vector3(x, y, z), new Vector3(sx, sy, sz));
}

public class ArrayMesh : Mesh
{
    // The importers' way in: one surface from plain arrays (vertices required, the rest optional).
    internal int AddSurface(PrimitiveType primitive, Vector3[] vertices, int[] indices = null,
        Vector3[] normals = null, Vector2[] uvs = null,
        int[] bones = null, float[] weights = null, Material material = null)
    {
        Surfaces.Add(new Surface
        {
            Primitive = primitive, Vertices = vertices ?? System.Array.Empty<Vector3>(), Indices = indices,
            Normals = normals, UVs = uvs, Bones = bones, Weights = weights, Material = material,
        });
        return Surfaces.Count - 1;
    }
}

// The primitive meshes hold one surface (for its material); their bounds follow their size.
public class BoxMesh : Mesh
{
    /// <summary>
    /// Unlike Godot, whose primitive meshes generate their geometry, this one surface has no
    /// vertices, so SurfaceGetArrays gives an empty vertex array with every other slot null, and
    /// only the bounds follow the size.
    /// </summary>
    public BoxMesh() { Surfaces.Add(new Surface()); }
    public Vector3 Size { get; set; } = new Vector3(1, 1, 1);
    internal override Aabb StandInAabb() => Box(-Size.X / 2, -Size.Y / 2, -Size.Z / 2, Size.X, Size.Y, Size.Z);
}

public class CapsuleMesh : Mesh
{
    public CapsuleMesh() { Surfaces.Add(new Surface()); }
    public float Radius { get; set; } = 0.5f;
    public float Height { get; set; } = 2f;
    internal override Aabb StandInAabb()
    {
        float h = Math.Max(Height, 2 * Radius);
        return Box(-Radius, -h / 2, -Radius, 2 * Radius, h, 2 * Radius);
    }
}

public class CylinderMesh : Mesh
{
    public CylinderMesh() { Surfaces.Add(new Surface()); }
    public float TopRadius { get; set; } = 0.5f;
    public float BottomRadius { get; set; } = 0.5f;
    public float Height { get; set; } = 2f;
    public int RadialSegments { get; set; } = 64;
    internal override Aabb StandInAabb()
    {
        float r = Math.Max(TopRadius, BottomRadius);
        return Box(-r, -Height / 2, -r, 2 * r, Height, 2 * r);
    }
}

public class PlaneMesh : Mesh
{
    public PlaneMesh() { Surfaces.Add(new Surface()); }
    public Vector2 Size { get; set; } = new Vector2(2, 2);
    public int SubdivideWidth { get; set; }
    public int SubdivideDepth { get; set; }
    internal bool FacesZ;   // a QuadMesh stands in the XY plane facing +Z; a PlaneMesh lies flat facing +Y
    internal override Aabb StandInAabb() => FacesZ
        ? Box(-Size.X / 2, -Size.Y / 2, 0, Size.X, Size.Y, 0)
        : Box(-Size.X / 2, 0, -Size.Y / 2, Size.X, 0, Size.Y);
}

public class QuadMesh : PlaneMesh
{
    public QuadMesh() { Size = new Vector2(1, 1); FacesZ = true; }
}

public class PrismMesh : Mesh
{
    public PrismMesh() { Surfaces.Add(new Surface()); }
    public Vector3 Size { get; set; } = new Vector3(1, 1, 1);
    internal override Aabb StandInAabb() => Box(-Size.X / 2, -Size.Y / 2, -Size.Z / 2, Size.X, Size.Y, Size.Z);
}

public class SphereMesh : Mesh
{
    public SphereMesh() { Surfaces.Add(new Surface()); }
    public float Radius { get; set; } = 0.5f;
    public float Height { get; set; } = 1f;
    public int RadialSegments { get; set; } = 64;
    public int Rings { get; set; } = 32;
    public bool IsHemisphere { get; set; }
    // A hemisphere is the upper half standing on y = 0, Height tall.
    internal override Aabb StandInAabb() => IsHemisphere
        ? Box(-Radius, 0, -Radius, 2 * Radius, Height, 2 * Radius)
        : Box(-Radius, -Height / 2, -Radius, 2 * Radius, Height, 2 * Radius);
}

public class TorusMesh : Mesh
{
    public TorusMesh() { Surfaces.Add(new Surface()); }
    public float InnerRadius { get; set; } = 0.5f;
    public float OuterRadius { get; set; } = 1f;
    // The ring lies in the XZ plane; its tube is half the gap between the radii thick.
    internal override Aabb StandInAabb()
    {
        float outer = Math.Max(InnerRadius, OuterRadius), tube = Math.Abs(OuterRadius - InnerRadius) / 2;
        return Box(-outer, -tube, -outer, 2 * outer, 2 * tube, 2 * outer);
    }
}

public class ImmediateMesh : Mesh
{
    private Surface building;
    private readonly List<Vector3> pending = new();

    public void SurfaceBegin(PrimitiveType primitive)
    {
        // A second SurfaceBegin before SurfaceEnd silently drops the vertices gathered so far,
        // whereas Godot refuses it with an error.
        building = new Surface { Primitive = primitive };
        pending.Clear();
    }

    public void SurfaceAddVertex(Vector3 vertex)
    {
        if (building == null) { GD.PushError("ImmediateMesh.SurfaceAddVertex: no surface begun."); return; }
        pending.Add(vertex);
    }

    public void SurfaceEnd()
    {
        if (building == null) { GD.PushError("ImmediateMesh.SurfaceEnd: no surface begun."); return; }
        building.Vertices = pending.ToArray();
        Surfaces.Add(building);
        building = null;
        pending.Clear();
    }

    public void ClearSurfaces()
    {
        Surfaces.Clear();
        building = null;
        pending.Clear();
    }
}
