// Stand-in for the Godot engine: GD.Load and the importers (.gltf/.glb/.fbx placeholders to PackedScene, .obj to ArrayMesh, .gdshader to Shader).
using System.Text;
using System.Text.Json;

namespace Godot;

public static partial class GD
{
    // Loaded resources are cached by path, so every load of a path gives the same resource.
    private static readonly Dictionary<string, Resource> loaded = new();

    public static T Load<T>(string path) where T : class
    {
        if (string.IsNullOrEmpty(path)) { PushError("GD.Load: empty path."); return null; }
        if (!path.Contains("://") && !Path.IsPathRooted(path)) path = "res://" + path;
        if (!loaded.TryGetValue(path, out var res))
        {
            res = Importers.Import(path, typeof(T).Name);
            if (res == null) return null;
            loaded[path] = res;
        }
        return (T)(object)res;
    }
}

internal static class Importers
{
    internal static Resource Import(string path, string expected)
    {
        // The source file itself is parsed at load time; Godot instead loads the resource its
        // import step converted and saved.
        string file = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(file))
        {
            GD.PushError($"Resource file not found: {path} (expected type: {expected})");
            return null;
        }
        try
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                // An .fbx file goes through the glTF reader here, so only glTF content in it
                // loads; Godot imports FBX with its own FBX importer.
                case ".gltf": case ".glb": case ".fbx": return new GltfImport(file).Scene();
                case ".obj": return ObjImport.Mesh(file);
                case ".gdshader": return new Shader { Code = File.ReadAllText(file) };
            }
            GD.PushError($"No loader found for resource: {path} (expected type: {expected})");
        }
        catch (Exception e)
        {
            GD.PushError($"Failed loading resource: {path}: {e.Message}");
        }
        return null;
    }

    // Godot's node names cannot hold these characters; they become underscores.
    internal static string NodeName(string name) =>
        string.Concat((name ?? "").Select(c => ".:@/\"%".Contains(c) ? '_' : c));

    // Godot winds front faces clockwise; glTF and OBJ wind them counter-clockwise.
    internal static int[] Flip(int[] indices)
    {
        var flipped = (int[])indices.Clone();
        for (int i = 0; i + 2 < flipped.Length; i += 3) (flipped[i + 1], flipped[i + 2]) = (flipped[i + 2], flipped[i + 1]);
        return flipped;
    }
}

// A glTF 2.0 file (JSON or binary container) laid out as Godot's scene importer lays it out.
internal sealed class GltfImport
{
    // One node of the scene to build: how to make it, and its children.
    private sealed class Spec
    {
        internal Func<Node> Make;
        internal readonly List<Spec> Children = new();

        internal Node Build() => Build(null);

        // Every node below the instance's root is owned by it, as in an instanced scene.
        private Node Build(Node owner)
        {
            var node = Make();
            node.Owner = owner;
            foreach (var c in Children) node.AddChild(c.Build(owner ?? node));
            return node;
        }
    }

    private readonly string file;
    private readonly JsonElement json;
    private readonly List<byte[]> buffers = new();
    private readonly JsonElement[] nodes;
    private readonly int[] parent;
    private readonly bool[] joint;
    private readonly int[] boneOf;
    private readonly List<(string Name, int Parent, Transform3D Pose)> bones = new();
    private readonly Dictionary<int, ArrayMesh> meshes = new();
    private readonly Dictionary<int, Material> materials = new();
    private readonly string[] nodePath;
    private readonly HashSet<string> usedNames = new() { "Skeleton3D", "AnimationPlayer" };
    private string skeletonPath;

    internal GltfImport(string file)
    {
        this.file = file;
        byte[] bytes = File.ReadAllBytes(file);
        byte[] bin = null;
        if (bytes.Length >= 12 && bytes[0] == 'g' && bytes[1] == 'l' && bytes[2] == 'T' && bytes[3] == 'F')
        {
            string text = null;
            for (int at = 12; at + 8 <= bytes.Length;)
            {
                int length = BitConverter.ToInt32(bytes, at), type = BitConverter.ToInt32(bytes, at + 4);
                if (type == 0x4E4F534A) text = Encoding.UTF8.GetString(bytes, at + 8, length);
                else if (type == 0x004E4942) bin = bytes[(at + 8)..(at + 8 + length)];
                at += 8 + length;
            }
            json = JsonDocument.Parse(text ?? throw new InvalidDataException("no JSON chunk")).RootElement;
        }
        else json = JsonDocument.Parse(bytes).RootElement;

        foreach (var b in Array("buffers"))
        {
            if (!b.TryGetProperty("uri", out var uri)) { buffers.Add(bin ?? System.Array.Empty<byte>()); continue; }
            string u = uri.GetString();
            buffers.Add(u.StartsWith("data:")
                ? Convert.FromBase64String(u[(u.IndexOf(',') + 1)..])
                : File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(file) ?? "", Uri.UnescapeDataString(u))));
        }

        nodes = Array("nodes").ToArray();
        parent = Enumerable.Repeat(-1, nodes.Length).ToArray();
        for (int i = 0; i < nodes.Length; i++)
            foreach (var c in Array(nodes[i], "children")) parent[c.GetInt32()] = i;
        joint = new bool[nodes.Length];
        foreach (var skin in Array("skins"))
            foreach (var j in Array(skin, "joints")) joint[j.GetInt32()] = true;
        // Nodes between two joints are bones as well.
        for (int i = 0; i < nodes.Length; i++)
        {
            if (!joint[i]) continue;
            var between = new List<int>();
            for (int p = parent[i]; p >= 0; p = parent[p])
            {
                if (joint[p]) { foreach (var k in between) joint[k] = true; break; }
                between.Add(p);
            }
        }
        boneOf = Enumerable.Repeat(-1, nodes.Length).ToArray();
        nodePath = new string[nodes.Length];
    }

    internal PackedScene Scene()
    {
        var roots = SceneRoots();
        // Bones parent first: depth first from each joint that has no joint above it.
        var parentless = Enumerable.Range(0, nodes.Length).Where(i => parent[i] < 0);
        foreach (int r in DepthFirst(roots).Concat(DepthFirst(parentless)))
            if (joint[r] && boneOf[r] < 0 && (parent[r] < 0 || !joint[parent[r]])) AddBones(r, -1);

        string rootName = Path.GetFileNameWithoutExtension(file);
        var root = new Spec { Make = () => new Node3D { Name = rootName } };
        // All joints of every skin go into a single Skeleton3D here; Godot makes separate
        // skeletons for skins that share no joints.
        var skeleton = bones.Count == 0 ? null : SkeletonSpec();
        AddChildren(root, roots, "", skeleton);
        if (skeleton != null && skeletonPath == null)
        {
            skeletonPath = "Skeleton3D";
            root.Children.Add(skeleton);
        }
        // The skinned meshes go under the skeleton, ahead of any bone attachments.
        if (skeleton != null)
            skeleton.Children.InsertRange(0, Enumerable.Range(0, nodes.Length).Where(i => !joint[i] && Skinned(i)).Select(i =>
                MeshSpec(i, nodes[i].GetProperty("mesh").GetInt32(), nodes[i].GetProperty("skin").GetInt32(), skeletonPath)).ToList());
        var library = Animations();
        if (library != null)
            root.Children.Add(new Spec
            {
                Make = () =>
                {
                    var player = new AnimationPlayer { Name = "AnimationPlayer", RootNode = new NodePath("..") };
                    player.AddAnimationLibrary("", library);
                    return player;
                }
            });
        return new PackedScene(root.Build);
    }

    private List<int> SceneRoots()
    {
        var scenes = Array("scenes").ToArray();
        int which = json.TryGetProperty("scene", out var s) ? s.GetInt32() : 0;
        if (which < scenes.Length) return Array(scenes[which], "nodes").Select(n => n.GetInt32()).ToList();
        return Enumerable.Range(0, nodes.Length).Where(i => parent[i] < 0).ToList();
    }

    private IEnumerable<int> DepthFirst(IEnumerable<int> from)
    {
        foreach (int n in from)
        {
            yield return n;
            foreach (int c in DepthFirst(Children(n))) yield return c;
        }
    }

    private IEnumerable<int> Children(int n) => Array(nodes[n], "children").Select(c => c.GetInt32());

    private void AddBones(int n, int parentBone)
    {
        string name = Name(n, "bone");
        string unique = name;
        for (int k = 2; bones.Any(b => b.Name == unique); k++) unique = name + k;
        boneOf[n] = bones.Count;
        bones.Add((unique, parentBone, LocalTransform(nodes[n])));
        int me = boneOf[n];
        foreach (int c in Children(n))
            if (joint[c]) AddBones(c, me);
    }

    private Spec SkeletonSpec()
    {
        var list = bones.ToArray();
        return new Spec
        {
            Make = () =>
            {
                var sk = new Skeleton3D { Name = "Skeleton3D" };
                foreach (var b in list) sk.StandInAddBone(b.Name, b.Parent, b.Pose);
                return sk;
            }
        };
    }

    // The non-joint nodes where they stand; the skeleton takes the place of its first root joint.
    private void AddChildren(Spec into, IEnumerable<int> children, string path, Spec skeleton)
    {
        foreach (int n in children)
        {
            if (joint[n])
            {
                if (skeletonPath == null && skeleton != null)
                {
                    skeletonPath = Join(path, "Skeleton3D");
                    into.Children.Add(skeleton);
                }
                AddChildren(into, Children(n).Where(c => joint[c]), path, skeleton);
                continue;
            }
            if (Skinned(n)) continue;   // it goes under the skeleton
            string name = Unique(Importers.NodeName(Name(n, nodes[n].TryGetProperty("mesh", out var m) ? MeshName(m.GetInt32()) : "Node")));
            nodePath[n] = Join(path, name);
            var xf = LocalTransform(nodes[n]);
            Spec spec;
            if (nodes[n].TryGetProperty("mesh", out var mesh)) spec = MeshSpec(n, mesh.GetInt32(), -1, path, name, xf);
            else spec = new Spec { Make = () => new Node3D { Name = name, Transform = xf } };
            into.Children.Add(spec);
            AddChildren(spec, Children(n), nodePath[n], skeleton);
        }
    }

    private bool Skinned(int n) => nodes[n].TryGetProperty("skin", out _) && nodes[n].TryGetProperty("mesh", out _);

    private Spec MeshSpec(int n, int meshIdx, int skinIdx, string path, string name = null, Transform3D? xf = null)
    {
        name ??= Unique(Importers.NodeName(Name(n, MeshName(meshIdx))));
        nodePath[n] = Join(path, name);
        var mesh = Mesh(meshIdx);
        var skin = skinIdx >= 0 ? Skin(skinIdx) : null;
        var transform = xf ?? Transform3D.Identity;
        return new Spec { Make = () => new MeshInstance3D { Name = name, Mesh = mesh, Skin = skin, Transform = transform } };
    }

    private ArrayMesh Mesh(int meshIdx)
    {
        if (meshes.TryGetValue(meshIdx, out var done)) return done;
        var gm = Array("meshes").ElementAt(meshIdx);
        var mesh = new ArrayMesh { ResourceName = MeshName(meshIdx) };
        foreach (var prim in Array(gm, "primitives"))
        {
            int mode = prim.TryGetProperty("mode", out var md) ? md.GetInt32() : 4;
            // Primitives other than triangle lists are dropped with a warning; Godot's importer
            // brings in other modes too.
            if (mode != 4) { GD.PushWarning($"{Path.GetFileName(file)}: only triangle primitives are imported (mode {mode})."); continue; }
            var attrs = prim.GetProperty("attributes");
            // Only positions, normals, the first joint and weight sets and the indices are read;
            // UVs, tangents, vertex colours and morph targets are dropped, though Godot's glTF
            // importer keeps them.
            var vertices = attrs.TryGetProperty("POSITION", out var pos) ? Vectors(pos.GetInt32()) : System.Array.Empty<Vector3>();
            var normals = attrs.TryGetProperty("NORMAL", out var nor) ? Vectors(nor.GetInt32()) : null;
            int[] boneIdx = null;
            float[] weights = null;
            if (attrs.TryGetProperty("JOINTS_0", out var jo) && attrs.TryGetProperty("WEIGHTS_0", out var we))
            {
                boneIdx = Ints(jo.GetInt32());
                weights = Floats(we.GetInt32(), out _);
                for (int v = 0; v + 3 < weights.Length; v += 4)
                {
                    float sum = weights[v] + weights[v + 1] + weights[v + 2] + weights[v + 3];
                    if (sum > 0) for (int k = 0; k < 4; k++) weights[v + k] /= sum;
                }
            }
            int[] indices = prim.TryGetProperty("indices", out var ind)
                ? Ints(ind.GetInt32())
                : Enumerable.Range(0, vertices.Length).ToArray();
            var material = prim.TryGetProperty("material", out var mat) ? Material(mat.GetInt32()) : null;
            mesh.AddSurface(Godot.Mesh.PrimitiveType.Triangles, vertices, Importers.Flip(indices),
                normals: normals, bones: boneIdx, weights: weights, material: material);
        }
        return meshes[meshIdx] = mesh;
    }

    private Material Material(int idx)
    {
        if (materials.TryGetValue(idx, out var done)) return done;
        var gm = Array("materials").ElementAt(idx);
        var mat = new StandardMaterial3D { ResourceName = gm.TryGetProperty("name", out var nm) ? nm.GetString() : "" };
        // Only the base colour factor is copied; textures, metallic, roughness, emission and alpha
        // mode are not, though Godot's importer maps them onto the material.
        if (gm.TryGetProperty("pbrMetallicRoughness", out var pbr) && pbr.TryGetProperty("baseColorFactor", out var c))
        {
            var f = c.EnumerateArray().Select(x => x.GetSingle()).ToArray();
            mat.AlbedoColor = new Color(f[0], f[1], f[2], f.Length > 3 ? f[3] : 1f);
        }
        return materials[idx] = mat;
    }

    private Skin Skin(int idx)
    {
        var gs = Array("skins").ElementAt(idx);
        var skin = new Skin();
        float[] inverse = gs.TryGetProperty("inverseBindMatrices", out var ibm) ? Floats(ibm.GetInt32(), out _) : null;
        int k = 0;
        foreach (var j in Array(gs, "joints"))
        {
            var pose = inverse != null && inverse.Length >= (k + 1) * 16 ? Matrix(inverse, k * 16) : Transform3D.Identity;
            skin.StandInAddNamedBind(bones[boneOf[j.GetInt32()]].Name, pose);
            k++;
        }
        return skin;
    }

    // One library "" holding a clip per animation; bone tracks are `Skeleton3D:<bone>`.
    private AnimationLibrary Animations()
    {
        var anims = Array("animations").ToArray();
        if (anims.Length == 0) return null;
        var library = new AnimationLibrary();
        for (int i = 0; i < anims.Length; i++)
        {
            var ga = anims[i];
            string name = ga.TryGetProperty("name", out var nm) && nm.GetString() is { Length: > 0 } s ? s : "animation_" + i;
            name = string.Concat(name.Select(c => "/:,[".Contains(c) ? '_' : c));
            string unique = name;
            for (int k = 2; library.HasAnimation(unique); k++) unique = name + k;
            var clip = new Animation();
            var samplers = Array(ga, "samplers").ToArray();
            var tracks = new Dictionary<(string, Animation.TrackType), int>();
            double length = 0;
            foreach (var ch in Array(ga, "channels"))
            {
                var target = ch.GetProperty("target");
                if (!target.TryGetProperty("node", out var tn)) continue;
                int node = tn.GetInt32();
                string prop = target.GetProperty("path").GetString();
                Animation.TrackType type;
                // Scale and morph weight channels are skipped, so clips carry no scale or blend
                // shape tracks; Godot imports both.
                if (prop == "translation") type = Animation.TrackType.Position3D;
                else if (prop == "rotation") type = Animation.TrackType.Rotation3D;
                else continue;
                string path = boneOf[node] >= 0 ? skeletonPath + ":" + bones[boneOf[node]].Name : nodePath[node];
                if (path == null) continue;
                if (!tracks.TryGetValue((path, type), out int track))
                {
                    track = tracks[(path, type)] = clip.AddTrack(type);
                    clip.TrackSetPath(track, path);
                }
                var sampler = samplers[ch.GetProperty("sampler").GetInt32()];
                var times = Floats(sampler.GetProperty("input").GetInt32(), out _);
                var values = Floats(sampler.GetProperty("output").GetInt32(), out int comps);
                // STEP samplers are keyed like linear ones, and a CUBICSPLINE key keeps only its
                // value (the middle of its three elements), so playback goes straight between
                // keys; Godot holds STEP values and follows the cubic curve.
                bool cubic = sampler.TryGetProperty("interpolation", out var ip) && ip.GetString() == "CUBICSPLINE";
                for (int k = 0; k < times.Length; k++)
                {
                    int at = (cubic ? 3 * k + 1 : k) * comps;
                    if (at + comps > values.Length) break;
                    length = Math.Max(length, times[k]);
                    if (type == Animation.TrackType.Position3D)
                        clip.PositionTrackInsertKey(track, times[k], new Vector3(values[at], values[at + 1], values[at + 2]));
                    else
                        clip.RotationTrackInsertKey(track, times[k], new Quaternion(values[at], values[at + 1], values[at + 2], values[at + 3]).Normalized());
                }
            }
            clip.Length = (float)length;
            library.AddAnimation(unique, clip);
        }
        return library;
    }

    private static Transform3D LocalTransform(JsonElement node)
    {
        if (node.TryGetProperty("matrix", out var m)) return Matrix(m.EnumerateArray().Select(x => x.GetSingle()).ToArray(), 0);
        var t = node.TryGetProperty("translation", out var tr) ? tr.EnumerateArray().Select(x => x.GetSingle()).ToArray() : new float[] { 0, 0, 0 };
        var r = node.TryGetProperty("rotation", out var ro) ? ro.EnumerateArray().Select(x => x.GetSingle()).ToArray() : new float[] { 0, 0, 0, 1 };
        var s = node.TryGetProperty("scale", out var sc) ? sc.EnumerateArray().Select(x => x.GetSingle()).ToArray() : new float[] { 1, 1, 1 };
        return new Transform3D(Skeleton3D.Compose(new Quaternion(r[0], r[1], r[2], r[3]).Normalized(), new Vector3(s[0], s[1], s[2])),
            new Vector3(t[0], t[1], t[2]));
    }

    // A column-major 4x4 matrix.
    private static Transform3D Matrix(float[] m, int at) => new(
        new Basis(new Vector3(m[at], m[at + 1], m[at + 2]), new Vector3(m[at + 4], m[at + 5], m[at + 6]),
            new Vector3(m[at + 8], m[at + 9], m[at + 10])),
        new Vector3(m[at + 12], m[at + 13], m[at + 14]));

    private string Name(int n, string fallback) =>
        nodes[n].TryGetProperty("name", out var nm) && nm.GetString() is { Length: > 0 } s ? s : fallback;

    private string MeshName(int meshIdx) =>
        Array("meshes").ElementAtOrDefault(meshIdx) is { ValueKind: JsonValueKind.Object } m
        && m.TryGetProperty("name", out var nm) && nm.GetString() is { Length: > 0 } s ? s : "Mesh";

    private string Unique(string name)
    {
        string unique = name;
        for (int k = 2; !usedNames.Add(unique); k++) unique = name + k;
        return unique;
    }

    private static string Join(string path, string name) => path.Length == 0 ? name : path + "/" + name;

    private IEnumerable<JsonElement> Array(string name) => Array(json, name);

    private static IEnumerable<JsonElement> Array(JsonElement e, string name) =>
        e.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array ? a.EnumerateArray() : Enumerable.Empty<JsonElement>();

    private Vector3[] Vectors(int accessor)
    {
        var f = Floats(accessor, out int comps);
        var v = new Vector3[f.Length / Math.Max(comps, 1)];
        for (int i = 0; i < v.Length; i++) v[i] = new Vector3(f[i * comps], f[i * comps + 1], f[i * comps + 2]);
        return v;
    }

    private int[] Ints(int accessor) => Floats(accessor, out _, raw: true).Select(x => (int)x).ToArray();

    // An accessor's components as floats (normalized integers scaled to 0..1 unless raw).
    private float[] Floats(int accessor, out int comps, bool raw = false)
    {
        var a = Array("accessors").ElementAt(accessor);
        int count = a.GetProperty("count").GetInt32();
        comps = a.GetProperty("type").GetString() switch
        {
            "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, "MAT2" => 4, "MAT3" => 9, "MAT4" => 16,
            var t => throw new InvalidDataException("accessor type " + t)
        };
        int ctype = a.GetProperty("componentType").GetInt32();
        int size = ctype switch { 5120 or 5121 => 1, 5122 or 5123 => 2, 5125 or 5126 => 4, _ => throw new InvalidDataException("component type " + ctype) };
        bool normalized = !raw && a.TryGetProperty("normalized", out var nz) && nz.GetBoolean();
        var result = new float[count * comps];
        if (!a.TryGetProperty("bufferView", out var bvi)) return result;
        var bv = Array("bufferViews").ElementAt(bvi.GetInt32());
        byte[] buf = buffers[bv.GetProperty("buffer").GetInt32()];
        int start = (bv.TryGetProperty("byteOffset", out var bo) ? bo.GetInt32() : 0)
            + (a.TryGetProperty("byteOffset", out var ao) ? ao.GetInt32() : 0);
        int stride = bv.TryGetProperty("byteStride", out var bs) ? bs.GetInt32() : comps * size;
        for (int i = 0; i < count; i++)
            for (int c = 0; c < comps; c++)
            {
                int at = start + i * stride + c * size;
                result[i * comps + c] = ctype switch
                {
                    5120 => normalized ? Math.Max((sbyte)buf[at] / 127f, -1f) : (sbyte)buf[at],
                    5121 => normalized ? buf[at] / 255f : buf[at],
                    5122 => normalized ? Math.Max(BitConverter.ToInt16(buf, at) / 32767f, -1f) : BitConverter.ToInt16(buf, at),
                    5123 => normalized ? BitConverter.ToUInt16(buf, at) / 65535f : BitConverter.ToUInt16(buf, at),
                    5125 => BitConverter.ToUInt32(buf, at),
                    _ => BitConverter.ToSingle(buf, at),
                };
            }
        return result;
    }
}

// A Wavefront OBJ file as one ArrayMesh, a surface per material (`usemtl`).
internal static class ObjImport
{
    internal static ArrayMesh Mesh(string file)
    {
        var positions = new List<Vector3>();
        var normals = new List<Vector3>();
        var surfaces = new List<(string Material, List<Vector3> V, List<Vector3> N)>();
        var current = (Material: (string)null, V: new List<Vector3>(), N: new List<Vector3>());
        foreach (var raw in File.ReadLines(file))
        {
            var parts = raw.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            // Only v, vn, usemtl and f lines are read; texture coordinates and the mtllib file are
            // ignored, so each material is a blank StandardMaterial3D carrying only its name,
            // whereas Godot's OBJ importer reads UVs and the .mtl colours and textures.
            switch (parts[0])
            {
                case "v": positions.Add(Vec(parts)); break;
                case "vn": normals.Add(Vec(parts)); break;
                case "usemtl":
                    if (current.V.Count > 0) surfaces.Add(current);
                    current = (parts.Length > 1 ? parts[1] : "", new List<Vector3>(), new List<Vector3>());
                    break;
                case "f":
                    var corners = parts.Skip(1).Select(c => c.Split('/')).ToArray();
                    for (int i = 1; i + 1 < corners.Length; i++)
                        foreach (var corner in new[] { corners[0], corners[i], corners[i + 1] })
                        {
                            current.V.Add(positions[Index(corner[0], positions.Count)]);
                            if (corner.Length > 2 && corner[2].Length > 0) current.N.Add(normals[Index(corner[2], normals.Count)]);
                        }
                    break;
            }
        }
        if (current.V.Count > 0) surfaces.Add(current);
        var mesh = new ArrayMesh { ResourceName = Path.GetFileNameWithoutExtension(file) };
        var materials = new Dictionary<string, Material>();
        foreach (var (name, v, n) in surfaces)
        {
            Material material = null;
            if (name != null && !materials.TryGetValue(name, out material))
                materials[name] = material = new StandardMaterial3D { ResourceName = name };
            mesh.AddSurface(Godot.Mesh.PrimitiveType.Triangles, v.ToArray(), Importers.Flip(Enumerable.Range(0, v.Count).ToArray()),
                normals: n.Count == v.Count ? n.ToArray() : null, material: material);
        }
        return mesh;
    }

    private static Vector3 Vec(string[] p) => new(F(p[1]), F(p[2]), F(p[3]));

    private static float F(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

    // 1-based, or negative counting back from the latest.
    private static int Index(string s, int count)
    {
        int i = int.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
        return i < 0 ? count + i : i - 1;
    }
}
