/*
 * Builds the island scene from one analytic terrain function and gives gameplay code named
 * positions to use. `Shore` gives a wavy coastline radius for each angle, and `Height` turns any
 * XZ point into ground or seabed height. The ground mesh, prop placement and anchors all read
 * these two functions, so they agree on where the ground is. `_Ready` builds the ground, then the
 * ocean, then the scenery, then the anchors. `BuildScenery` fills `Obstacles`, `Canopies`,
 * `Shelter` and `PalmTall`, and `BuildAnchors` needs `Shelter`, so the scenery must be built
 * first. `BuildAnchors` ends by reporting any name from `GameContent.Anchors` that was never
 * placed.
 */
using Godot;
using System.Collections.Generic;
using System.IO;
using Castaway.Sim;

namespace Castaway.Game;

/// The deserted island: heightfield terrain built in code, a shader ocean, asset
/// scenery and the named anchors activities stand on. Coordinates are polar around the shore.
public partial class Island : Node3D
{
    /// <summary>
    /// Positions keyed by anchor name, filled by `A` in `BuildAnchors`; a repeated name overwrites
    /// the earlier entry.
    /// </summary>
    public readonly Dictionary<string, Vector3> Anchors = new();
    /// <summary>
    /// Yaw per anchor in radians, converted from the degrees passed to `A`, and 0 when none is
    /// given.
    /// </summary>
    public readonly Dictionary<string, float> AnchorYaw = new();
    /// <summary>
    /// Blocking circles as (centre at ground height, radius): 1.0 for the tent and 1.1 for each
    /// palm trunk.
    /// </summary>
    public readonly List<(Vector3 at, float r)> Obstacles = new();
    /// <summary>
    /// Frond circles as (centre flattened to Y = 0, radius clamped to 1.5–3.2 m), one per palm.
    /// </summary>
    public readonly List<(Vector3 c, float r)> Canopies = new();
    public Vector3 Centre => new(0f, 0.6f, 0f);
    public ShaderMaterial OceanMat, GroundMat;
    public Node3D Shelter;
    /// <summary>
    /// Set at the end of `BuildAnchors`, each 1.35 m above the ground at the poles' bases at 58°
    /// and 72°.
    /// </summary>
    public Vector3 LineA, LineB;       // washing line endpoints
    public Aabb ShelterBox;
    /// <summary>
    /// Multiplied by `Scale.X` alone, which works because `Place` scales uniformly.
    /// </summary>
    public float ShelterLong;          // longest shelter axis in world metres
    public readonly List<Node3D> CanopyPalms = new();
    public Node3D PalmTall;

    /// <summary>
    /// Also passed to the ocean shader as `island_base`.
    /// </summary>
    public const float ShoreBase = 8f;

    /// <summary>
    /// Angles in degrees for `Polar`, used by both `BuildScenery` and `BuildAnchors` so props and
    /// their anchors line up.
    /// </summary>
    public const float FishingDeg = 15f;
    public const float DipRockDeg = -22f;
    public const float HammockADeg = 52f;
    public const float HammockBDeg = 80f;
    public const float CrabDeg = 102f;
    public const float CoconutPalmDeg = 128f;
    public const float ShelterDeg = 165f;

    // ---------- shape ----------
    public static float Shore(float a)
    {
        // The three sine terms add at most 0.8 + 0.5 + 0.25 = 1.55, so the radius stays within
        // 6.45–9.55 m. At a = 0 it is 8 + 0.8·sin 1 + 0.5·sin 2.3 ≈ 8 + 0.67 + 0.37 ≈ 9.05.
        return ShoreBase + 0.8f * Mathf.Sin(3f * a + 1f) + 0.5f * Mathf.Sin(5f * a + 2.3f) +
               0.25f * Mathf.Sin(9f * a);
    }

    public static float Height(float x, float z)
    {
        float r = Mathf.Sqrt(x * x + z * z);
        // `rel` is the distance inside the coastline along this point's ray: positive inland,
        // negative out at sea.
        float rel = Shore(Mathf.Atan2(z, x)) - r;
        // Inland, the ground rises smoothly from 0 at the coastline to 0.95 by 6.5 m in. A ±0.06
        // ripple fades in between 1 and 3 m in, so the shoreline itself stays at exactly 0. At the
        // origin `Atan2` gives 0, so rel ≈ 9.05 and the height is 0.95.
        if (rel >= 0f)
            return 0.95f * Smooth(0f, 6.5f, rel) +
                   0.06f * Mathf.Sin(x * 1.3f) * Mathf.Sin(z * 1.1f) * Smooth(1f, 3f, rel);
        // With d = -rel metres out, the depth is 0.45d + 0.05d², capped at 2.4. For example, d = 2
        // gives -1.1, and the cap is reached at about d ≈ 3.76.
        return -Mathf.Min(2.4f, -rel * 0.45f + -rel * -rel * 0.05f);
    }

    private static float Smooth(float a, float b, float x)
    {
        // Standard smoothstep 3t² − 2t³ on t clamped to 0..1; it requires a ≠ b.
        float t = Mathf.Clamp((x - a) / (b - a), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    /// World point at `deg` around, `fromShore` metres past the coastline (negative =
    /// inland), with Y snapped to the ground or, when `y` is given, to that height.
    public static Vector3 Polar(float deg, float fromShore, float? y = null)
    {
        // `fromShore` is added to this angle's coastline radius, so the same offset follows the
        // wavy shore.
        float a = Mathf.DegToRad(deg);
        float r = Shore(a) + fromShore;
        float x = r * Mathf.Cos(a), z = r * Mathf.Sin(a);
        // A given `y` is an absolute height, not an offset. Without it the ground height is
        // clamped at 0, so points out at sea sit on the water surface.
        return new Vector3(x, y ?? Mathf.Max(Height(x, z), 0f), z);
    }

    /// Ground-snapped point at inland coords.
    public static Vector3 OnGround(float x, float z) => new(x, Height(x, z), z);

    // ---------- build ----------
    public override void _Ready()
    {
        // Order matters: `BuildAnchors` reads `Shelter` and its bounds, which `BuildScenery`
        // creates.
        BuildGround();
        BuildOcean();
        BuildScenery();
        BuildAnchors();
    }

    private void BuildGround()
    {
        Vector3 P(int i, int j)
        {
            // 120×120 cells over -15..15 m give a 0.25 m step; `i + 1` reaches 120, so corners run
            // from -15 to 15 inclusive.
            float x = -15f + 30f * i / 120;
            float z = -15f + 30f * j / 120;
            return new Vector3(x, Height(x, z), z);
        }

        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        for (int j = 0; j < 120; j++)
            for (int i = 0; i < 120; i++)
            {
                var a = P(i, j);
                var b = P(i + 1, j);
                var c = P(i, j + 1);
                var d = P(i + 1, j + 1);
                // Drops cells whose four corners are all below -2.3, which happens only about 3.6
                // m or more past the coastline; the ocean plane covers that area.
                if (a.Y < -2.3f && b.Y < -2.3f && c.Y < -2.3f && d.Y < -2.3f) continue;
                // Each cell becomes two triangles, (a, b, c) and (b, d, c), with unindexed
                // vertices.
                st.AddVertex(a);
                st.AddVertex(b);
                st.AddVertex(c);
                st.AddVertex(b);
                st.AddVertex(d);
                st.AddVertex(c);
            }
        st.GenerateNormals();
        var mesh = st.Commit();
        var mi = new MeshInstance3D { Mesh = mesh, Name = "Ground" };
        GroundMat = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/ground.gdshader") };
        mi.MaterialOverride = GroundMat;
        AddChild(mi);
    }

    private void BuildOcean()
    {
        // A 400 m square with 220 subdivisions per side, about 1.8 m per quad.
        var plane = new PlaneMesh { Size = new Vector2(400f, 400f), SubdivideWidth = 220, SubdivideDepth = 220 };
        OceanMat = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/ocean.gdshader") };
        OceanMat.SetShaderParameter("island_base", ShoreBase);
        var mi = new MeshInstance3D { Mesh = plane, MaterialOverride = OceanMat, Name = "Ocean" };
        mi.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        AddChild(mi);
    }

    // ---------- assets ----------
    /// Instance a prop from a res:// path, scaled so it stands `height` metres tall.
    private Node3D Place(string res, Vector3 at, float height, float yawDeg = 0f, string name = null)
    {
        // Returns null after a warning when the resource doesn't load.
        var ps = GD.Load<PackedScene>(res);
        if (ps == null) { GD.PushWarning("missing " + res); return null; }
        var n = ps.Instantiate<Node3D>();
        n.Name = name ?? Path.GetFileNameWithoutExtension(res);
        AddChild(n);
        // Force the target height onto whatever the model's own AABB says it spans.
        float h = Bounds(n).Size.Y;
        // `Bounds` leaves out the root's own transform, so `h` is the model's unscaled height; a
        // 10 m model asked to be 2 m tall gets scale 0.2. A zero-height model or `height` ≤ 0
        // keeps its own scale.
        if (h > 0.001f && height > 0f) n.Scale = Vector3.One * (height / h);
        n.Position = at;
        n.RotationDegrees = new Vector3(0f, yawDeg, 0f);
        return n;
    }

    /// AABB of a node subtree relative to its root (merges every MeshInstance3D).
    public static Aabb Bounds(Node3D root)
    {
        // Walks the subtree and composes each child's transform onto its parent's. Each mesh box
        // is transformed, which yields the axis-aligned box around it, and merged in. With no
        // meshes it returns the default zero-size `Aabb` at the origin.
        Aabb? box = null;
        void Walk(Node n, Transform3D xf)
        {
            foreach (Node k in n.GetChildren())
            {
                if (k is not Node3D c) continue;
                var T = xf * c.Transform;
                if (c is MeshInstance3D mi && mi.Mesh != null)
                {
                    var ab = T * mi.Mesh.GetAabb();
                    box = box.HasValue ? box.Value.Merge(ab) : ab;
                }
                Walk(c, T);
            }
        }
        Walk(root, Transform3D.Identity);
        return box.GetValueOrDefault();
    }

    private void BuildScenery()
    {
        // `PalmGrove` is the local function declared at the end of this method.
        PalmGrove(kind: 1, deg: -62f, inset: 1.9f, h: 5.4f, yaw: 250f);
        PalmGrove(kind: 3, deg: -98f, inset: 2.2f, h: 5.8f, yaw: 200f);
        PalmGrove(kind: 2, deg: -132f, inset: 1.8f, h: 4.8f, yaw: 30f);
        PalmGrove(kind: 2, deg: -160f, inset: 2f, h: 4.6f, yaw: 100f);
        PalmGrove(kind: 1, deg: CoconutPalmDeg, inset: 2.6f, h: 6.2f, yaw: 30f, name: "PalmTall");
        // Found by the node name `PalmGrove` passed on to `Place`.
        PalmTall = GetNode<Node3D>("PalmTall");

        // Hammock palms, one species each so the pair looks the same.
        PalmGrove(kind: 3, deg: HammockADeg, inset: 3f, h: 5.2f, yaw: 10f, name: "HammockPalmA");
        PalmGrove(kind: 3, deg: HammockBDeg, inset: 3f, h: 5f, yaw: 140f, name: "HammockPalmB");

        // Rocks: a tall one at the water's edge, one above the water to fish from,
        // and a few more around the shore.
        Place("res://assets/scenery/Environment_Rock_2.gltf",
            Polar(DipRockDeg, 0.25f, -0.5f), 2.3f, yawDeg: 20f, name: "BeachRock");
        // The base is set to an absolute -0.6 below the water; the `fishing_rock` anchor uses the
        // same angle and offset at height 0.55.
        Place("res://assets/scenery/Environment_Rock_4.gltf",
            Polar(FishingDeg, 0.4f, -0.6f), 1.15f, yawDeg: 60f, name: "FishingRock");
        Place("res://assets/scenery/Environment_Rock_3.gltf",
            Polar(-160f, 0.3f, -0.3f), 0.9f, yawDeg: 90f);
        Place("res://assets/scenery/Environment_Rock_5.gltf", Polar(145f, -0.4f), 0.45f);
        Place("res://assets/scenery/Environment_Rock_1.gltf", Polar(-70f, 0.5f, -0.3f), 0.7f);

        // Camp.
        var tentAt = Polar(ShelterDeg, -3.6f);
        // Turn the tent towards the viewpoint, plus a quarter-turn.
        float toViewpoint = Mathf.RadToDeg(Mathf.Atan2(-tentAt.X, 20f - tentAt.Z));
        // `Atan2(-X, 20 - Z)` is the yaw whose +Z points from the tent towards the point (0, 20)
        // in XZ.
        Shelter = Place("res://assets/props/Tent.fbx", tentAt,
            height: 2f, yawDeg: toViewpoint + 90f, name: "Shelter");
        Obstacles.Add((tentAt, 1.0f));

        Place("res://assets/props/Bonfire.fbx", OnGround(0.8f, 0.6f), 0.45f, name: "Fire");
        Place("res://assets/props/WoodLog.fbx", OnGround(1.9f, 0.3f), 0.32f, 80f);
        Place("res://assets/props/WoodLog.fbx", OnGround(0.2f, 1.7f), 0.32f, 10f);
        Place("res://assets/scenery/Prop_Chest_Closed.gltf", OnGround(-1.6f, -0.4f), 0.6f, 20f, name: "Crate");
        Place("res://assets/scenery/Prop_Barrel.gltf", OnGround(-2.3f, 0.2f), 0.8f);
        Place("res://assets/scenery/Prop_Bucket.gltf", OnGround(-1.1f, -1.1f), 0.35f);
        Place("res://assets/scenery/Prop_Bottle_1.gltf", OnGround(2.6f, 2.8f), 0.3f, 40f);

        // Washing line: each post at its own heightfield point, the line drawn
        // between the true ends.
        foreach (float d in new[] { 58f, 72f })
            Place("res://assets/scenery/Environment_Dock_Pole.gltf",
                  Polar(d, -1.5f), 1.5f);
        // Computed the same way as the pole positions above, 1.35 m up the 1.5 m poles.
        var pa = Polar(58f, -1.5f) + Vector3.Up * 1.35f;
        var pb = Polar(72f, -1.5f) + Vector3.Up * 1.35f;
        // The cylinder's length equals the distance between the two ends, so centring it between
        // them reaches both.
        var line = new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = 0.010f, BottomRadius = 0.010f, Height = pa.DistanceTo(pb) },
            MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(0.85f, 0.8f, 0.65f) },
        };
        AddChild(line);
        // Set after `AddChild` because global transforms need the node in the tree.
        line.GlobalPosition = (pa + pb) / 2f;
        // `LookAt` turns local -Z towards `pb`. The cylinder's axis is local Y, so the
        // quarter-turn about local X lays it along the line.
        line.LookAt(pb, Vector3.Up);
        line.RotateObjectLocal(Vector3.Right, Mathf.Pi / 2f);

        /// Palm on its own spot, a blocker at the trunk, and the fronds recorded
        /// as a canopy.
        void PalmGrove(int kind, float deg, float inset, float h, float yaw, string name = null)
        {
            // `inset` metres inside the coastline, snapped to the ground.
            var at = Polar(deg, -inset);
            var n = Place($"res://assets/scenery/Environment_PalmTree_{kind}.gltf", at, h, yaw, name);
            Obstacles.Add((at, 1.1f));
            var box = Bounds(n);
            // The fronds are taken as the top 40% of the model's local bounding box; its centre
            // goes through the palm's global transform into world space.
            var fronds = box.Position + new Vector3(0f, box.Size.Y * 0.6f, 0f);
            var xf = n.GlobalTransform;
            var world = xf * new Aabb(fronds, new Vector3(box.Size.X, box.Size.Y * 0.4f, box.Size.Z)).GetCenter();
            // Half the wider horizontal extent, times the uniform scale. For example, a 4 m wide
            // box at scale 1.2 gives 2.4, which falls inside the 1.5–3.2 clamp.
            float r = Mathf.Max(box.Size.X, box.Size.Z) * n.Scale.X * 0.5f;
            Canopies.Add((world with { Y = 0f }, Mathf.Clamp(r, 1.5f, 3.2f)));
            CanopyPalms.Add(n);
        }
    }

    // Every place an activity stands or an effect lands, as named anchors.
    private void BuildAnchors()
    {
        // Must match the tent position computed in `BuildScenery`.
        var tentAt = Polar(ShelterDeg, -3.6f);
        // A flat unit vector from the tent towards the island's centre.
        var toCentre = -tentAt;
        toCentre.Y = 0f;
        toCentre = toCentre.Normalized();
        var b = Bounds(Shelter);
        var c = Shelter.GlobalTransform * b.GetCenter();
        // The yaw is turned a quarter-turn when the tent's longer local axis is X, so it runs
        // along the tent's length.
        bool alongX = b.Size.X >= b.Size.Z;
        float yawRad = Shelter.Rotation.Y + (alongX ? Mathf.Pi / 2f : 0f); // along the length
        ShelterBox = b;
        ShelterLong = Mathf.Max(b.Size.X, b.Size.Z) * Shelter.Scale.X;

        void A(string n, Vector3 p, float yawDeg = 0f)
        {
            Anchors[n] = p;
            AnchorYaw[n] = Mathf.DegToRad(yawDeg);
        }
        // 5 cm above the ground under the tent's world-space bounding-box centre.
        A("shelter_bed", new Vector3(c.X, Height(c.X, c.Z) + 0.05f, c.Z), Mathf.RadToDeg(yawRad));
        // 1.9 m from the tent towards the centre.
        A("shelter_front", OnGround(tentAt.X + toCentre.X * 1.9f, tentAt.Z + toCentre.Z * 1.9f));
        A("camp_fire", OnGround(1.4f, 1.3f));
        A("camp_centre", OnGround(0.2f, 2.4f));
        A("crate", OnGround(-1.3f, 0.3f));
        A("fishing_rock", Polar(FishingDeg, 0.4f, 0.55f));
        // Y = 0 puts sea anchors on the water surface.
        A("fishing_cast", Polar(FishingDeg, 5f, 0f));
        A("sea_splash", Polar(17f, 2.6f, 0f));
        A("shallows", Polar(27f, 1f, 0f));
        A("beach_east", Polar(29f, -1.8f));

        var palm = Polar(CoconutPalmDeg, -2.6f);
        A("palm_tall", palm);
        A("palm_tall_base", OnGround(palm.X + 0.45f, palm.Z + 0.7f));
        // 5.4 m above the palm's base, while the palm itself is scaled to 6.2 m.
        A("coconut_top", palm + new Vector3(0f, 5.4f, 0f));

        var hA = Polar(HammockADeg, -3f);
        var hB = Polar(HammockBDeg, -3f);
        var mid = (hA + hB) / 2f;
        toCentre = -mid;
        toCentre.Y = 0f;
        toCentre = toCentre.Normalized();
        // Yaw of the direction from A to B, using the same `Atan2(dx, dz)` form as the tent.
        float hamYaw = Mathf.RadToDeg(Mathf.Atan2(hB.X - hA.X, hB.Z - hA.Z));
        A("hammock_mid", mid with { Y = mid.Y + 0.85f }, hamYaw);
        // 1.1 m from the midpoint towards the island's centre.
        A("hammock_side", OnGround(mid.X + toCentre.X * 1.1f, mid.Z + toCentre.Z * 1.1f), hamYaw);
        // 0.55 m from palm B along the rope towards palm A.
        var roped = hB + (hA - hB).Normalized() * 0.55f;
        A("hammock_rope", OnGround(roped.X, roped.Z));

        A("beach_rock", Polar(-14f, -1.4f));
        A("behind_rock", Polar(-30f, 1.7f, 0f));
        A("rock_top", Polar(DipRockDeg, 0.25f, 1.5f));
        A("rock_water", Polar(-8f, 1.5f, 0f));
        A("water_deep", Polar(-28f, 4.5f, 0f));
        A("crab_hole", Polar(CrabDeg, -1.3f));
        A("beach_west", Polar(145f, -1.5f));

        var cookPoint = OnGround(0.8f, 0.6f);
        // Same ground point as the bonfire, 0.32 m up.
        A("cook_spot", cookPoint + Vector3.Up * 0.32f);     // by the bonfire
        A("exercise_spot", OnGround(-1.2f, 3.6f), 90f);
        A("bath_spot", Polar(86f, 1.1f, 0f));
        A("reading_log", OnGround(0.2f, 1.75f) + Vector3.Up * 0.12f);
        var lA = Polar(58f, -1.5f) + Vector3.Up * 1.35f;
        var lB = Polar(72f, -1.5f) + Vector3.Up * 1.35f;
        A("washing_line", (lA + lB) / 2f, Mathf.RadToDeg(Mathf.Atan2(lB.X - lA.X, lB.Z - lA.Z)));
        A("laundry_sea", Polar(65f, 7f, 0.2f));

        A("sandcastle_spot", Polar(88f, -2.2f));
        A("sea_throw", Polar(95f, 5.5f, 0f));
        A("alarm_perch", Polar(ShelterDeg, -3.6f) + Vector3.Up * 2.15f);
        // Reads `shelter_front`, so this must follow that anchor; `orchestra_spot` depends on it
        // the same way.
        A("bedside", Anchors["shelter_front"] + new Vector3(0.6f, 0, 0.3f));
        A("pancake_spot", Anchors["camp_fire"]);
        A("turtle_sea", Polar(108f, 7f, 0f));
        A("turtle_beach_a", Polar(116f, -0.6f));
        A("turtle_beach_b", Polar(78f, -0.6f));
        A("raft_build", Polar(118f, -1.6f));
        A("raft_sea", Polar(112f, 7.5f, 0f));
        A("bottle_sea", Polar(100f, 10f, 0f));
        A("rocket_pad", Polar(146f, -2.3f));
        A("rocket_sky", Polar(146f, -2.3f) + Vector3.Up * 40f);
        A("catapult_spot", Polar(32f, -2.6f), -90f);
        A("catapult_land", Polar(160f, -1.4f));
        A("sos_spot", Polar(122f, -2f));
        A("plane_start", new(-55f, 13f, -6f));
        A("plane_end", new(55f, 13f, 4f));
        A("kite_spot", Polar(40f, -1.9f));
        A("kite_sky", Polar(40f, -1.9f) + new Vector3(-1.5f, 7f, 2f));

        A("water_far", Polar(95f, 8f, 0f));
        A("bruce_far", Polar(HammockBDeg, 14f, 0f));
        A("sky_a", new(-4f, 7f, 3f));
        A("sky_b", new(3f, 6f, 2f));
        A("sky_c", new(0f, 8f, -3f));
        // The same spot as the crate prop, 0.62 m up, just above its 0.6 m height.
        A("squawk_perch", OnGround(-1.6f, -0.4f) + Vector3.Up * 0.62f); // on the crate
        A("whale_spot", Polar(60f, 11f, 0f));
        A("whale_watch", Polar(60f, -1.2f));
        A("whale_near", Polar(58f, 3.2f, 0f));
        LineA = lA;
        LineB = lB;
        // 32 m out is still well inside the 400 m ocean plane.
        A("sea_far_west", Polar(150f, 32f, 0f));
        A("sea_far_east", Polar(28f, 32f, 0f));
        A("ship_lane", Polar(90f, 22f, 0f));
        A("offshore", Polar(94f, 8f, 0f));
        A("landing", Polar(92f, 0.9f, 0f));
        A("visitor_spot", Polar(92f, -1.9f));
        A("dig_spot", Polar(108f, -2.5f));
        A("table_spot", Polar(99f, -2.7f));
        A("net_spot", Polar(40f, -0.6f), 40f);
        A("serve_spot", Polar(40f, -2.6f));
        A("bruce_net", Polar(40f, 2.4f, 0f));
        A("ufo_sky", new(0f, 28f, 4f));
        A("ufo_low", Polar(92f, -1.9f) + Vector3.Up * 6.5f);
        A("ufo_beam", Polar(92f, -1.9f) + Vector3.Up * 5.6f);
        A("ufo_cam", Polar(98f, 12.5f, 2.6f));
        A("ufo_look", Polar(92f, -1.9f) + Vector3.Up * 3.3f);
        A("ghost_spot", Polar(132f, -2f));
        A("monster_spot", Polar(70f, 3.2f, 0f));
        A("computer_spot", OnGround(-2.7f, 1.6f));
        A("computer_seat", OnGround(-2.7f, 0.75f));
        A("podium_spot", Polar(98f, -3.3f));
        A("crowd_spot", Polar(98f, -1.6f));
        A("fourth_wall_spot", Polar(90f, -0.9f));
        A("fourth_wall_cam", Polar(90f, -0.9f) + new Vector3(0f, 1.45f, 1.25f));
        A("shower_spot", Polar(176f, -2.5f));
        A("hut_spot", Polar(24f, -3.4f));
        A("plans_spot", Polar(112f, -2.7f));
        A("dinner_spot", Polar(0f, -1.7f));
        A("flag_spot", Polar(106f, -3.4f));
        A("orchestra_spot", Anchors["shelter_front"] + new Vector3(1.6f, 0f, 1.3f));
        A("sunbathe_spot", Polar(95f, -2.4f));
        A("firework_sky", new(0f, 14f, -8f));

        // Only reports anchor names that are listed but missing; it doesn't throw, and extra
        // anchors go unreported.
        foreach (string name in GameContent.Anchors)
            if (!Anchors.ContainsKey(name))
                GD.PushError("anchor not placed: " + name);
    }

    /// <summary>
    /// Going by the depth formula, a point counts as water from about 0.11 m past the coastline,
    /// where the depth passes 0.05.
    /// </summary>
    public static bool InWater(Vector3 p) => Height(p.X, p.Z) < -0.05f;
}
