// Stand-in for the Godot engine: SurfaceTool, building one surface vertex by vertex and committing it to an ArrayMesh.
namespace Godot;

public class SurfaceTool : GodotObject
{
    private Mesh.PrimitiveType primitive = Mesh.PrimitiveType.Triangles;
    private bool begun;
    private readonly List<Vector3> vertices = new();
    private readonly List<Vector2> uvs = new();
    private List<Vector3> normals;
    private bool hasUV;
    private Vector2 uv;

    public void Begin(Mesh.PrimitiveType primitive)
    {
        this.primitive = primitive;
        begun = true;
        vertices.Clear(); uvs.Clear(); normals = null;
        hasUV = false; uv = default;
    }

    public void SetUV(Vector2 uV)
    {
        uv = uV;
        hasUV = true;
    }

    public void AddVertex(Vector3 vertex)
    {
        if (!begun) { GD.PushError("SurfaceTool.AddVertex: Begin() was not called."); return; }
        vertices.Add(vertex);
        uvs.Add(uv);
    }

    // Smooth normals (Godot's default smooth group): each triangle's face normal, front faces
    // wound clockwise, summed by area onto every vertex sharing its position, then normalised.
    public void GenerateNormals()
    {
        // Takes no flip argument, unlike Godot's GenerateNormals(bool flip = false), so the
        // winding is never reversed here.
        if (primitive != Mesh.PrimitiveType.Triangles)
        {
            GD.PushError("SurfaceTool.GenerateNormals: only triangle surfaces are supported.");
            return;
        }
        var sums = new Dictionary<Vector3, Vector3>();
        for (int i = 0; i + 2 < vertices.Count; i += 3)
        {
            Vector3 a = vertices[i], b = vertices[i + 1], c = vertices[i + 2];
            var n = (c - a).Cross(b - a);
            foreach (var p in new[] { a, b, c })
                sums[p] = sums.TryGetValue(p, out var s) ? s + n : n;
        }
        normals = new List<Vector3>(vertices.Count);
        foreach (var v in vertices)
        {
            var n = sums.TryGetValue(v, out var s) ? s : default;
            normals.Add(n.LengthSquared() > 0 ? n.Normalized() : default);
        }
    }

    public ArrayMesh Commit()
    {
        var mesh = new ArrayMesh();
        if (vertices.Count == 0) return mesh;
        mesh.AddSurface(primitive, vertices.ToArray(),
            normals: normals?.ToArray(), uvs: hasUV ? uvs.ToArray() : null);
        return mesh;
    }
}
