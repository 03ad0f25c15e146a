/*
 * Builds the game's props as Godot node trees from a string id, mostly from primitive meshes with
 * one plain material each and a few from imported OBJ or glTF models. Make creates the Prop, adds
 * child meshes for the id's case and, for props with states, installs an OnState handler that
 * shows, hides, moves or retexts its parts, sometimes with a starting SetState call. BuildHammock
 * is the one builder outside Make: it fills the hammock's empty Body node and rebuilds it whenever
 * the anchors or the state change. The other helpers are shared: M makes a material, Add attaches
 * a positioned mesh, Ship and Scene fit models to a size, and Letter lays stones along a curve.
 */
using Godot;

namespace Castaway.Game;

/// <summary>
/// Builds props by id, mostly from primitive meshes with a plain material, some from imported models.
/// </summary>
public static class PropFactory
{
    /// <summary>
    /// Returns a new StandardMaterial3D on every call, so changing one mesh's material, such as
    /// turning on emission, never affects another mesh made through this helper.
    /// </summary>
    static StandardMaterial3D M(Color c, float rough = 0.8f)
        => new StandardMaterial3D { AlbedoColor = c, Roughness = rough };

    /// <summary>
    /// Creates a mesh instance with its own material, places it at the given local position under
    /// the parent and returns it so callers can still name or rotate it.
    /// </summary>
    static MeshInstance3D Add(Node3D parent, Mesh mesh, Color c, Vector3 pos, float rough = 0.8f)
    {
        // Calls M here, so each returned instance has a fresh StandardMaterial3D and the "as
        // StandardMaterial3D" casts used later in Make always succeed.
        var m = new MeshInstance3D { Mesh = mesh, MaterialOverride = M(c, rough) };
        m.Position = pos; parent.AddChild(m);
        return m;
    }

    // === SOS letters laid out in stones ===
    static Vector2 S(float t) => new Vector2(Mathf.Cos(Mathf.Lerp(-0.5f, 3.3f, t) * Mathf.Pi * 0.5f) * 0.3f * (t < 0.5f ? 1 : -1), Mathf.Lerp(-0.55f, 0.55f, t));
    /// <summary>
    /// Traces an ellipse 0.32 wide and 0.55 tall starting on the +X side, e.g. t = 0.25 gives angle
    /// π/2 and the point (0, 0.55); t = 1 returns to the start point.
    /// </summary>
    static Vector2 O(float t) { float a = t * Mathf.Tau; return new Vector2(Mathf.Cos(a) * 0.32f, Mathf.Sin(a) * 0.55f); }
    /// <summary>
    /// Drops n small grey spheres along a 2D path, offset by ox on X, with the path's Y used as the
    /// world Z so the letters lie flat on the ground.
    /// </summary>
    static void Letter(Prop p, float ox, System.Func<float, Vector2> path, int n, Color stone)
    {
        // n should be at least 2: the step is i/(n-1), so t runs exactly from 0 to 1, and with n =
        // 1 the ratio is 0/0.
        for (int i = 0; i < n; i++)
        {
            // For n = 9, the stones get t = 0, 0.125, … 1, evenly spaced in parameter, not in
            // distance along the curve.
            var pt = path((float)i / (n - 1));
            // The height 0.14 is below the diameter 0.22, which flattens each stone, and y = 0.05
            // sinks it partly into the ground.
            Add(p, new SphereMesh { Radius = 0.11f, Height = 0.14f }, stone, new Vector3(ox + pt.X, 0.05f, pt.Y), 0.9f);
        }
    }

    // === ships: scale preserves the model's own aspect (never crush a ship into a blob) ===
    static void Ship(Node3D parent, string name, float length)
    {
        // Loads an OBJ mesh by name from the ships folder; the name must match a file there.
        var m = GD.Load<Mesh>("res://assets/ships/" + name + ".obj");
        var mi = new MeshInstance3D { Mesh = m };
        parent.AddChild(mi);
        // The mesh's own bounding box, in model units, drives every sizing step below.
        var b = m.GetAabb();
        // Records which horizontal axis is longer, so the hull can be turned to lie along Z.
        bool alongX = b.Size.X > b.Size.Z;
        // One uniform factor keeps the proportions: the longer of X and Z is mapped to length,
        // e.g. a box 4 on X and 1 on Z with length 3.2 gives s = 0.8.
        float s = length / Mathf.Max(b.Size.X, b.Size.Z);
        mi.Scale = Vector3.One * s;
        // A model longer on X is turned 90 degrees about Y; a turn about Y leaves the vertical
        // sizes used below unchanged.
        if (alongX) mi.RotationDegrees = new Vector3(0, 90, 0);
        // float partially in the water
        mi.Position = new Vector3(0, -b.Position.Y * s - b.Size.Y * s * 0.18f, 0);
    }

    // === imported glTF props, fitted to the given height (or length) ===
    static void Scene(Node3D parent, string res, float height, float length = 0f)
    {
        // Instantiates the glTF scene and attaches it before it is measured; the model's origin
        // stays at the prop's origin, with no offset.
        var s = GD.Load<PackedScene>(res).Instantiate<Node3D>();
        parent.AddChild(s);
        // Measures the unscaled model with Island.Bounds; the box's Size fields drive the fit
        // below.
        var b = Island.Bounds(s);
        // A positive length fits the larger horizontal side, otherwise height fits the vertical
        // size; the 0.001 floor stops a division by zero on a flat model.
        float f = length > 0 ? length / Mathf.Max(b.Size.X, b.Size.Z) : height / Mathf.Max(b.Size.Y, 0.001f);
        // Scaling is uniform, so the model keeps its proportions.
        s.Scale = Vector3.One * f;
    }

    /// <summary>
    /// Returns a new Prop for the id; an id that matches no case still returns a Prop with its Id
    /// and name set but no children.
    /// </summary>
    public static Prop Make(string id)
    {
        // The node name is "Prop_" followed by the id, e.g. "Prop_raft".
        var p = new Prop { Id = id, Name = "Prop_" + id };
        switch (id)
        {
            // The rod is tapered, thicker at the bottom, and raised by half its height, so its
            // base sits at the prop's origin.
            case "fishing_rod":
                var rod = new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = 0.012f, BottomRadius = 0.025f, Height = 1.7f }, MaterialOverride = M(new Color(0.55f, 0.38f, 0.2f), 0.8f) };
                var reel = new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = 0.05f, BottomRadius = 0.05f, Height = 0.04f }, MaterialOverride = M(new Color(0.3f, 0.3f, 0.32f), 0.4f) };
                // The reel is turned 90 degrees about Z so its flat faces point sideways off the
                // rod.
                reel.Position = new Vector3(0.04f, 0.3f, 0); reel.RotationDegrees = new Vector3(0, 0, 90);
                // The line and the bobber are named so they can be found by path, "Line" and
                // "Bob", under the prop.
                var line = new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = 0.003f, BottomRadius = 0.003f, Height = 0.6f }, MaterialOverride = M(new Color(0.95f, 0.95f, 0.95f), 0.8f), Name = "Line" };
                line.Position = new Vector3(0, 1.4f, 0);
                // The rod's position is set after AddChild; the order makes no difference here, as
                // only its local position is set.
                p.AddChild(rod); rod.Position = new Vector3(0, 0.85f, 0); p.AddChild(reel); p.AddChild(line);
                // a red bobber on the line
                var bob = new MeshInstance3D { Name = "Bob", Mesh = new SphereMesh { Radius = 0.03f, Height = 0.06f }, MaterialOverride = M(new Color(0.9f, 0.15f, 0.1f), 0.8f) };
                bob.Position = new Vector3(0, 1.1f, 0); p.AddChild(bob);
                break;

            // The model is scaled so its longest side is 0.45, whatever its native size.
            case "fish": // a real fish model, scaled to a fixed length
                var fish = GD.Load<PackedScene>("res://assets/scenery/Prop_Fish_Mackerel.gltf").Instantiate<Node3D>();
                p.AddChild(fish);
                var fb = Island.Bounds(fish);
                // A model with zero size on every axis is left unscaled rather than divided by
                // zero.
                if (fb.GetLongestAxisSize() > 0) fish.Scale = Vector3.One * (0.45f / fb.GetLongestAxisSize());
                break;

            case "coconut":
                // Radial segments and rings are kept low for a faceted look, and the height 0.24
                // against a 0.26 diameter squashes the sphere slightly.
                var coco = new MeshInstance3D { Mesh = new SphereMesh { Radius = 0.13f, Height = 0.24f, RadialSegments = 10, Rings = 6 }, MaterialOverride = M(new Color(0.42f, 0.26f, 0.12f), 0.95f) };
                p.AddChild(coco);
                // Three eyes sit at -0.4, 0 and 0.4 radians about Y on a 0.06 circle, shifted back
                // 0.03 on Z; for a = 0 the eye lands at (0, 0.1, 0.03).
                foreach (float a in new[] { -0.4f, 0f, 0.4f })
                {
                    var eye = new MeshInstance3D { Mesh = new SphereMesh { Radius = 0.022f, Height = 0.044f }, MaterialOverride = M(new Color(0.15f, 0.08f, 0.04f), 0.8f) };
                    eye.Position = new Vector3(Mathf.Sin(a) * 0.06f, 0.1f, Mathf.Cos(a) * 0.06f - 0.03f);
                    p.AddChild(eye);
                }
                break;

            // BuildHammock looks up this child by the name "Body", so a prop must come from this
            // case before BuildHammock is called on it.
            case "hammock": // filled in by BuildHammock — empty node until then
                p.AddChild(new Node3D { Name = "Body" });
                break;

            case "shorts":
                // The box is raised by half its 0.09 height so it rests on y = 0.
                var shorts = new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(0.42f, 0.09f, 0.3f) }, MaterialOverride = M(new Color(0.62f, 0.52f, 0.34f), 0.8f) };
                shorts.Position = new Vector3(0, 0.045f, 0); p.AddChild(shorts);
                var belt = new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(0.43f, 0.1f, 0.05f) }, MaterialOverride = M(new Color(0.36f, 0.22f, 0.12f), 0.8f) };
                // The belt strip sits at the back edge of the shorts (z = -0.13) and is slightly
                // wider and taller, so it shows around them.
                belt.Position = new Vector3(0, 0.05f, -0.13f); p.AddChild(belt);
                break;

            case "palm_leaf":
                // The stalk is 1 long; turned 90 degrees about X it lies along Z, and centred at z
                // = 0.5 it runs from 0 to 1.
                var stick = new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = 0.012f, BottomRadius = 0.02f, Height = 1.0f }, MaterialOverride = M(new Color(0.45f, 0.5f, 0.2f), 0.8f) };
                stick.RotationDegrees = new Vector3(90, 0, 0); stick.Position = new Vector3(0, 0.02f, 0.5f);
                p.AddChild(stick);
                // One material is shared by all nine blades, so a change to it recolours them all
                // at once.
                var leaf = M(new Color(0.3f, 0.62f, 0.22f), 0.7f);
                for (int i = 0; i < 9; i++)
                {
                    // Blades step along Z from 0.25 to 0.89, and each length follows a sine bump:
                    // i = 0 gives 0.55*sin(0.1π) ≈ 0.17, i = 4 gives the full 0.55, and i = 8
                    // falls back to ≈ 0.17.
                    float t = 0.25f + i * 0.08f; float len = 0.55f * Mathf.Sin((i + 1) / 10f * Mathf.Pi);
                    var b = new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(len, 0.01f, 0.07f) }, MaterialOverride = leaf };
                    // A small sine offset in height and the alternating ±8 degree yaw keep the
                    // blades from looking stamped out.
                    b.Position = new Vector3(0, 0.02f + 0.03f * Mathf.Sin(i * 0.7f), t);
                    b.RotationDegrees = new Vector3(0, i % 2 == 0 ? 8 : -8, 0);
                    p.AddChild(b);
                }
                break;

            case "pot":
                // Rough 0.35 makes the dark metal pot shinier than the 0.8 default; the thin lid
                // sits at its top.
                Add(p, new CylinderMesh { TopRadius = 0.2f, BottomRadius = 0.16f, Height = 0.22f }, new Color(0.25f, 0.25f, 0.28f), new Vector3(0, 0.11f, 0), 0.35f);
                Add(p, new CylinderMesh { TopRadius = 0.18f, BottomRadius = 0.18f, Height = 0.02f }, new Color(0.55f, 0.35f, 0.15f), new Vector3(0, 0.2f, 0), 0.8f);
                break;

            case "pan":
                // The pan is centred at z = 0.25 and its 0.28-long handle is centred on the
                // origin, so the prop's origin is at the handle.
                Add(p, new CylinderMesh { TopRadius = 0.16f, BottomRadius = 0.14f, Height = 0.04f }, new Color(0.2f, 0.2f, 0.22f), new Vector3(0, 0.02f, 0.25f), 0.35f);
                Add(p, new BoxMesh { Size = new Vector3(0.035f, 0.025f, 0.28f) }, new Color(0.35f, 0.22f, 0.12f), new Vector3(0, 0.02f, 0), 0.8f);
                break;

            case "pancake":
                Add(p, new CylinderMesh { TopRadius = 0.12f, BottomRadius = 0.13f, Height = 0.025f }, new Color(0.92f, 0.72f, 0.38f), Vector3.Zero, 0.8f);
                Add(p, new CylinderMesh { TopRadius = 0.05f, BottomRadius = 0.05f, Height = 0.03f }, new Color(1f, 0.95f, 0.6f), new Vector3(0, 0.012f, 0), 0.8f);
                break;

            case "bucket":
                // Scene fits the bucket model to a height of 0.4.
                Scene(p, "res://assets/scenery/Prop_Bucket.gltf", 0.4f);
                break;

            case "bottle":
                Scene(p, "res://assets/scenery/Prop_Bottle_2.gltf", 0.32f);
                // A thin cream cylinder inside the bottle is named "Letter" so it has a fixed path
                // under the prop.
                var letter = Add(p, new CylinderMesh { TopRadius = 0.02f, BottomRadius = 0.02f, Height = 0.12f }, new Color(0.98f, 0.95f, 0.85f), new Vector3(0, 0.12f, 0), 0.8f);
                letter.Name = "Letter";
                break;

            case "soap":
                Add(p, new BoxMesh { Size = new Vector3(0.12f, 0.05f, 0.08f) }, new Color(0.95f, 0.75f, 0.85f), new Vector3(0, 0.025f, 0), 0.3f);
                break;

            case "magazine":
                Add(p, new BoxMesh { Size = new Vector3(0.3f, 0.02f, 0.22f) }, new Color(0.85f, 0.3f, 0.35f), new Vector3(0, 0.01f, 0), 0.8f);
                // A slightly smaller, slightly taller white box inside the cover shows as pages at
                // the open edge.
                Add(p, new BoxMesh { Size = new Vector3(0.28f, 0.022f, 0.2f) }, new Color(0.96f, 0.95f, 0.9f), new Vector3(0.005f, 0.012f, 0), 0.8f);
                break;

            case "alarm_clock":
                // Both discs are turned 90 degrees about X so their faces point along Z; the white
                // face is 0.004 further forward and slightly thicker, so it shows in front of the
                // red body.
                Add(p, new CylinderMesh { TopRadius = 0.1f, BottomRadius = 0.1f, Height = 0.06f }, new Color(0.85f, 0.15f, 0.15f), new Vector3(0, 0.1f, 0), 0.8f).RotationDegrees = new Vector3(90, 0, 0);
                Add(p, new CylinderMesh { TopRadius = 0.085f, BottomRadius = 0.085f, Height = 0.065f }, new Color(1f, 1f, 0.95f), new Vector3(0, 0.1f, 0.004f), 0.8f).RotationDegrees = new Vector3(90, 0, 0);
                // The two bells sit on top, at ±0.06 on X, and are shinier than the body.
                foreach (float hx in new[] { -0.06f, 0.06f})
                    Add(p, new SphereMesh { Radius = 0.035f, Height = 0.07f }, new Color(0.8f, 0.75f, 0.2f), new Vector3(hx, 0.19f, 0), 0.3f);
                break;

            case "laundry":
                // four coloured cloths hanging in a row
                var cols = new Color[] { new Color(0.9f, 0.3f, 0.3f), new Color(0.3f, 0.5f, 0.9f), new Color(0.95f, 0.9f, 0.4f), new Color(0.95f, 0.95f, 0.95f) };
                // Cloths are spaced 0.5 apart at x = -0.75, -0.25, 0.25 and 0.75; at y = -0.26
                // with height 0.48 their tops reach -0.02, so the prop's origin is the line they
                // hang from.
                for (int i = 0; i < 4; i++)
                    Add(p, new BoxMesh { Size = new Vector3(0.38f, 0.48f, 0.02f) }, cols[i], new Vector3(-0.75f + i * 0.5f, -0.26f, 0), 0.8f).Name = "Cloth" + i;
                break;

            case "sandcastle":
                // One sand colour is shared; multiplying by 0.95 darkens the turret caps a little.
                var sand = new Color(0.9f, 0.78f, 0.52f);
                // The "Small" mound is a single mesh; the "Castle" and "Palace" nodes group many
                // meshes so each form can be shown or hidden as a unit.
                var small = Add(p, new CylinderMesh { TopRadius = 0.18f, BottomRadius = 0.26f, Height = 0.2f }, sand, new Vector3(0, 0.1f, 0), 0.8f);
                small.Name = "Small";
                var castle = new Node3D { Name = "Castle" }; p.AddChild(castle);
                Add(castle, new BoxMesh { Size = new Vector3(0.7f, 0.3f, 0.6f) }, sand, new Vector3(0, 0.15f, 0), 0.8f);
                // Four turrets go at the corners of the 0.7 by 0.6 block, each with a cone cap
                // (top radius 0) sitting on top.
                foreach (var (bx, bz) in new[] { (-0.32f, -0.27f), (0.32f, -0.27f), (-0.32f, 0.27f), (0.32f, 0.27f) })
                {
                    Add(castle, new CylinderMesh { TopRadius = 0.1f, BottomRadius = 0.12f, Height = 0.55f }, sand, new Vector3(bx, 0.27f, bz), 0.8f);
                    Add(castle, new CylinderMesh { TopRadius = 0f, BottomRadius = 0.13f, Height = 0.16f }, sand * 0.95f, new Vector3(bx, 0.62f, bz), 0.8f);
                }
                // the upgrade: a marble palace with a gold dome and a red carpet
                var palace = new Node3D { Name = "Palace" }; p.AddChild(palace);
                // The palace's materials are glossier (rough 0.3 and 0.2) than the sand versions.
                var marble = new Color(0.97f, 0.93f, 0.85f); var gold = new Color(1f, 0.8f, 0.25f);
                Add(palace, new BoxMesh { Size = new Vector3(0.9f, 0.35f, 0.7f) }, marble, new Vector3(0, 0.17f, 0), 0.3f);
                Add(palace, new CylinderMesh { TopRadius = 0.18f, BottomRadius = 0.2f, Height = 0.4f }, marble, new Vector3(0, 0.55f, 0), 0.3f);
                Add(palace, new SphereMesh { Radius = 0.2f, Height = 0.4f }, gold, new Vector3(0, 0.78f, 0), 0.2f);
                foreach (float cxx in new[] { -0.36f, -0.12f, 0.12f, 0.36f })
                    Add(palace, new CylinderMesh { TopRadius = 0.035f, BottomRadius = 0.035f, Height = 0.3f }, marble, new Vector3(cxx, 0.15f, 0.38f), 0.3f);
                // The carpet runs out in front along +Z, just above the ground at y = 0.005.
                Add(palace, new BoxMesh { Size = new Vector3(0.3f, 0.02f, 0.5f) }, new Color(0.8f, 0.1f, 0.15f), new Vector3(0, 0.005f, 0.6f), 0.8f);
                // Exactly one form is visible for the states "small", "castle" or "palace"; any
                // other state hides all three.
                p.OnState = (pr, st) => { small.Visible = st == "small"; castle.Visible = st == "castle"; palace.Visible = st == "palace"; };
                // "hidden" matches none of the three checks, so in this state no form is visible.
                p.SetState("hidden");
                break;

            // Planks are the raft's deck when whole and stay visible in every state; only the
            // rails, mast and sail in "Whole" are hidden when it breaks up.
            case "raft": // a raft with mast and sail that can fall apart into loose logs
                var whole = new Node3D { Name = "Whole" }; p.AddChild(whole);
                var timber = new Color(0.55f, 0.38f, 0.2f);
                foreach (float fz in new[] { -0.55f, 0.55f })
                    Add(whole, new BoxMesh { Size = new Vector3(1.5f, 0.05f, 0.08f) }, new Color(0.85f, 0.78f, 0.55f), new Vector3(0, 0.17f, fz), 0.8f);
                // The mast is 1.5 tall, centred at y = 0.85, and set 0.3 back on Z, with the sail
                // at the same Z.
                Add(whole, new CylinderMesh { TopRadius = 0.03f, BottomRadius = 0.04f, Height = 1.5f }, timber, new Vector3(0, 0.85f, -0.3f), 0.8f);
                Add(whole, new BoxMesh { Size = new Vector3(0.7f, 0.6f, 0.02f) }, new Color(0.95f, 0.93f, 0.85f), new Vector3(0, 1.15f, -0.3f), 0.8f);
                var pieces = new Node3D { Name = "Planks" };
                p.AddChild(pieces);
                // Six logs lie side by side along X, 0.25 apart from x = -0.62 to 0.63, turned to
                // run along Z.
                for (int i = 0; i < 6; i++)
                {
                    var pp = Add(pieces, new CylinderMesh { TopRadius = 0.11f, BottomRadius = 0.12f, Height = 1.7f }, timber,
                        new Vector3(-0.62f + i * 0.25f, 0.1f, 0), 0.8f);
                    // The handler below finds each log by the name "Plank" plus its index, so
                    // these names must stay in step with it.
                    pp.Name = "Plank" + i; pp.RotationDegrees = new Vector3(90, 0, 0);
                }
                // No starting state is set for the raft, so it begins whole, with every plank in
                // its rest position.
                p.OnState = (pr, st) =>
                {
                    whole.Visible = st != "pieces";
                    // On "pieces" each log drifts over 2.5 seconds to a scattered spot,
                    // alternating sides of Z and farther out with i: log 0 goes to (-1.6, 0.02,
                    // 0.4), log 5 to (1.65, 0.02, -1.15).
                    if (st == "pieces")
                        for (int i = 0; i < 6; i++)
                        {
                            var pp = pieces.GetNode<Node3D>("Plank" + i);
                            var t = pp.CreateTween();
                            t.TweenProperty(pp, "position", new Vector3(-1.6f + i * 0.65f, 0.02f, (i % 2 == 0 ? 1 : -1) * (0.4f + i * 0.15f)), 2.5);
                            // Parallel runs the turn alongside the move, and the yaw spreads from
                            // -1 to 1.5 radians across the six logs.
                            t.Parallel().TweenProperty(pp, "rotation", new Vector3(Mathf.Pi / 2f, i * 0.5f - 1f, 0), 2.5);
                        }
                    else
                        for (int i = 0; i < 6; i++)
                        {
                            var pp = pieces.GetNode<Node3D>("Plank" + i);
                            // Any other state snaps the logs straight back to the layout they were
                            // built in, with no tween.
                            pp.Position = new Vector3(-0.62f + i * 0.25f, 0.1f, 0);
                            pp.Rotation = new Vector3(Mathf.Pi / 2f, 0, 0);
                        }
                };
                break;

            case "rocket":
                var white = new Color(0.95f, 0.95f, 0.95f); var fins = new Color(0.9f, 0.2f, 0.15f);
                // The body is 1.4 tall, centred at 0.9, so it spans 0.2 to 1.6 and the red nose
                // cone starts where it ends.
                Add(p, new CylinderMesh { TopRadius = 0.2f, BottomRadius = 0.22f, Height = 1.4f }, white, new Vector3(0, 0.9f, 0), 0.8f);
                Add(p, new CylinderMesh { TopRadius = 0f, BottomRadius = 0.22f, Height = 0.45f }, fins, new Vector3(0, 1.82f, 0), 0.8f);
                // 2.09 radians is just under a third of a turn, so the three fins sit about 120
                // degrees apart on a 0.22 ring, and each is yawed by -i*120 degrees to stand out
                // from the body.
                for (int i = 0; i < 3; i++)
                    Add(p, new BoxMesh { Size = new Vector3(0.04f, 0.4f, 0.32f) }, fins,
                        new Vector3(Mathf.Cos(i * 2.09f) * 0.22f, 0.3f, Mathf.Sin(i * 2.09f) * 0.22f), 0.8f)
                        .RotationDegrees = new Vector3(0, -i * 120, 0);
                // A thin dark stick near the base, tilted 40 degrees about Z.
                Add(p, new CylinderMesh { TopRadius = 0.005f, BottomRadius = 0.005f, Height = 0.3f }, new Color(0.3f, 0.25f, 0.15f), new Vector3(0.24f, 0.12f, 0), 0.8f).RotationDegrees = new Vector3(0, 0, 40);
                break;

            case "catapult":
                var wood = new Color(0.55f, 0.38f, 0.2f);
                Add(p, new BoxMesh { Size = new Vector3(0.9f, 0.15f, 1.4f) }, wood, new Vector3(0, 0.1f, 0), 0.8f);
                foreach (float fx in new[] { -0.38f, 0.38f })
                    Add(p, new BoxMesh { Size = new Vector3(0.1f, 0.7f, 0.1f) }, wood, new Vector3(fx, 0.5f, 0.2f), 0.8f);
                // The arm is an empty pivot node at the top of the uprights; its meshes are offset
                // toward -Z, so rotating the pivot swings the arm about that point.
                var arm = new Node3D { Name = "Arm", Position = new Vector3(0, 0.75f, 0.2f) }; p.AddChild(arm);
                Add(arm, new BoxMesh { Size = new Vector3(0.12f, 0.1f, 1.5f) }, wood * 1.1f, new Vector3(0, 0, -0.55f), 0.8f);
                Add(arm, new CylinderMesh { TopRadius = 0.3f, BottomRadius = 0.22f, Height = 0.15f }, wood * 0.8f, new Vector3(0, 0.08f, -1.25f), 0.8f);
                // "fired" swings the arm to 70 degrees in 0.2 seconds; any other state eases it
                // back to -20 degrees over 0.8 seconds.
                p.OnState = (pr, st) => arm.CreateTween().TweenProperty(arm, "rotation_degrees", new Vector3(st == "fired" ? 70 : -20, 0, 0), st == "fired" ? 0.2f : 0.8f);
                // The starting angle is set directly to match the resting angle the handler uses.
                arm.RotationDegrees = new Vector3(-20, 0, 0);
                break;

            case "sos_rocks":
                // S draws its curve from t: at t = 0 the angle is -0.5·π/2, giving the point
                // (0.21, -0.55), and at t = 1 the sign flip for t ≥ 0.5 gives about (-0.14, 0.55),
                // so the curve crosses over at mid-height.
                var stone = new Color(0.55f, 0.55f, 0.58f);
                // The letters sit at x = -1, 0 and 1 with 9, 12 and 9 stones; the middle path is
                // squeezed to t·11/12, so its last stone falls at 330 degrees instead of landing
                // on its first.
                Letter(p, -1f, S, 9, stone); Letter(p, 0f, t => O(t * 11 / 12f), 12, stone); Letter(p, 1f, S, 9, stone);
                // This handler sets the whole prop's visibility, not a child's, so only "laid"
                // shows the stones.
                p.OnState = (pr, st) => pr.Visible = st == "laid";
                p.SetState("hidden");
                break;

            case "plane":
                var white2 = new Color(0.95f, 0.95f, 0.92f); var blue = new Color(0.2f, 0.4f, 0.85f);
                // The fuselage cylinder is turned 90 degrees about X to lie along Z, with the
                // wider end facing +Z.
                var fuse = Add(p, new CylinderMesh { TopRadius = 0.25f, BottomRadius = 0.18f, Height = 2.6f }, white2, Vector3.Zero, 0.8f);
                fuse.RotationDegrees = new Vector3(90, 0, 0);
                Add(p, new BoxMesh { Size = new Vector3(4.2f, 0.08f, 0.6f) }, blue, new Vector3(0, 0.1f, 0.3f), 0.8f);
                Add(p, new BoxMesh { Size = new Vector3(1.4f, 0.06f, 0.35f) }, blue, new Vector3(0, 0.1f, -1.2f), 0.8f);
                Add(p, new BoxMesh { Size = new Vector3(0.06f, 0.6f, 0.4f) }, blue, new Vector3(0, 0.35f, -1.2f), 0.8f);
                // The propeller, named "Propeller", sits at z = 1.33, just past the front of the
                // 2.6-long fuselage.
                Add(p, new BoxMesh { Size = new Vector3(0.9f, 0.08f, 0.04f) }, new Color(0.2f, 0.2f, 0.2f), new Vector3(0, 0, 1.33f), 0.8f).Name = "Propeller";
                // The tow line spans z = -4.3 to -1.3 and the 5-long banner spans -9.3 to -4.3, so
                // the line meets the banner's front edge.
                Add(p, new BoxMesh { Size = new Vector3(0.02f, 0.02f, 3f) }, new Color(0.3f, 0.3f, 0.3f), new Vector3(0, 0, -2.8f), 0.8f);
                var banner = Add(p, new BoxMesh { Size = new Vector3(0.03f, 0.9f, 5f) }, new Color(1f, 1f, 0.92f), new Vector3(0, -0.1f, -6.8f), 0.8f);
                banner.Name = "Banner";
                // The text starts empty and is double-sided, so it reads from both sides of the
                // banner.
                var txt = new Label3D { Name = "BannerText", Text = "", FontSize = 120, Modulate = new Color(0.85f, 0.15f, 0.15f), OutlineSize = 0, PixelSize = 0.006f, DoubleSided = true };
                // Turning the label 90 degrees about Y makes it face along X, the banner's broad
                // side, since the banner is only 0.03 thick on X.
                txt.Position = new Vector3(0.03f, -0.1f, -6.8f); txt.RotationDegrees = new Vector3(0, 90, 0);
                p.AddChild(txt);
                // Only states starting with "banner:" change the text; Substring(7) skips those
                // seven characters, so "banner:HELP" shows "HELP" and all other states leave it as
                // it is.
                p.OnState = (pr, st) => { if (st.StartsWith("banner:")) txt.Text = st.Substring(7); };
                break;

            case "kite":
                Add(p, new PrismMesh { Size = new Vector3(0.9f, 1.1f, 0.03f) }, new Color(0.95f, 0.35f, 0.2f), new Vector3(0, 0.6f, 0), 0.8f);
                Add(p, new BoxMesh { Size = new Vector3(0.02f, 1.6f, 0.02f) }, new Color(0.95f, 0.9f, 0.3f), new Vector3(0, -0.4f, 0), 0.8f);
                break;

            case "towel":
                // a flat blue towel with white stripes
                Add(p, new BoxMesh { Size = new Vector3(0.9f, 0.02f, 1.9f) }, new Color(0.25f, 0.55f, 0.9f), new Vector3(0, 0.01f, 0), 0.8f);
                // Four white stripes 0.47 apart from z = -0.7, a touch thicker and higher than the
                // blue base, so they don't z-fight with it.
                for (int i = 0; i < 4; i++)
                    Add(p, new BoxMesh { Size = new Vector3(0.9f, 0.022f, 0.15f) }, Colors.White, new Vector3(0, 0.011f, -0.7f + i * 0.47f), 0.8f);
                break;

            case "tourist_boat":
                // Each ship case names an OBJ model and a target length; Ship turns the longer
                // side to lie along Z.
                Ship(p, "Boat", 3.2f);
                break;

            case "cruise_ship":
                Ship(p, "CruiseShip", 26f);
                break;

            case "yacht":
                Ship(p, "BoatWSail", 7f);
                break;

            case "rowboat":
                Ship(p, "Lifeboat", 3f);
                break;

            case "rescue_ship":
                Ship(p, "Sail_ship", 11f);
                break;

            case "pirate_ship":
                // Passing height 0 with length 14 makes Scene fit this model by its horizontal
                // extent.
                Scene(p, "res://assets/scenery/Ship_Large.gltf", 0f, 14f);
                break;

            case "crate_raft":
                Add(p, new BoxMesh { Size = new Vector3(0.9f, 0.6f, 0.9f) }, new Color(0.6f, 0.45f, 0.25f), new Vector3(0, 0.3f, 0), 0.8f);
                Add(p, new BoxMesh { Size = new Vector3(0.92f, 0.08f, 0.92f) }, new Color(0.45f, 0.32f, 0.18f), new Vector3(0, 0.6f, 0), 0.8f);
                break;

            case "fancy_hut":   // a stilt hut with a thatched prism roof and a dish
                var wood2 = new Color(0.62f, 0.45f, 0.28f); var thatch = new Color(0.85f, 0.72f, 0.4f);
                // Four stilts lift the floor to about 0.62; the walls, roof, door and dish are
                // stacked on it.
                foreach (var (lx, lz) in new[] { (-1f, -0.8f), (1f, -0.8f), (-1f, 0.8f), (1f, 0.8f) })
                    Add(p, new CylinderMesh { TopRadius = 0.07f, BottomRadius = 0.07f, Height = 0.6f }, wood2, new Vector3(lx, 0.3f, lz), 0.8f);
                Add(p, new BoxMesh { Size = new Vector3(2.3f, 0.1f, 1.9f) }, wood2, new Vector3(0, 0.62f, 0), 0.8f);
                Add(p, new BoxMesh { Size = new Vector3(2f, 1.3f, 1.5f) }, wood2 * 1.15f, new Vector3(0, 1.3f, -0.1f), 0.8f);
                Add(p, new PrismMesh { Size = new Vector3(2.6f, 0.9f, 2f) }, thatch, new Vector3(0, 2.4f, -0.1f), 1f);
                Add(p, new BoxMesh { Size = new Vector3(0.5f, 0.8f, 0.05f) }, new Color(0.35f, 0.22f, 0.12f), new Vector3(0, 1.05f, 0.66f), 0.8f);
                // The dish is a shallow cone, wide side up, tilted -35 degrees about X.
                Add(p, new CylinderMesh { TopRadius = 0.3f, BottomRadius = 0.05f, Height = 0.12f }, new Color(0.85f, 0.85f, 0.85f), new Vector3(0.75f, 2.65f, 0.3f), 0.3f).RotationDegrees = new Vector3(-35, 0, 0);
                // Visible only in "built"; the "hidden" start state below keeps it out of sight
                // until then.
                p.OnState = (pr, st) => pr.Visible = st == "built";
                p.SetState("hidden");
                break;

            case "parcel":
                Add(p, new BoxMesh { Size = new Vector3(0.5f, 0.35f, 0.4f) }, new Color(0.7f, 0.52f, 0.32f), new Vector3(0, 0.175f, 0), 0.8f);
                // A yellow band slightly larger than the box wraps around it across Z.
                Add(p, new BoxMesh { Size = new Vector3(0.52f, 0.36f, 0.06f) }, new Color(0.9f, 0.85f, 0.3f), new Vector3(0, 0.175f, 0), 0.8f);
                break;

            case "card_table":
                var felt = new Color(0.15f, 0.5f, 0.25f);
                Add(p, new CylinderMesh { TopRadius = 0.5f, BottomRadius = 0.5f, Height = 0.06f }, felt, new Vector3(0, 0.35f, 0), 0.8f);
                Add(p, new CylinderMesh { TopRadius = 0.08f, BottomRadius = 0.12f, Height = 0.34f }, new Color(0.45f, 0.3f, 0.18f), new Vector3(0, 0.17f, 0), 0.8f);
                // Cards are placed at angles of i radians (0 to 5) on a 0.3 ring and yawed by i·40
                // degrees, so their spacing and their turn differ.
                for (int i = 0; i < 6; i++)
                    Add(p, new BoxMesh { Size = new Vector3(0.07f, 0.01f, 0.1f) }, Colors.White,
                        new Vector3(Mathf.Cos(i) * 0.3f, 0.385f, Mathf.Sin(i) * 0.3f), 0.8f).RotationDegrees = new Vector3(0, i * 40f, 0);
                // Chip heights grow by 0.015 per chip and alternate red and blue, all centred at y
                // = 0.39.
                for (int i = 0; i < 5; i++)  // chip stack
                    Add(p, new CylinderMesh { TopRadius = 0.035f, BottomRadius = 0.035f, Height = 0.02f + i * 0.015f }, i % 2 == 0 ? new Color(0.9f, 0.2f, 0.2f) : new Color(0.2f, 0.3f, 0.9f), new Vector3(-0.1f + i * 0.05f, 0.39f, 0), 0.8f);
                break;

            case "bottles":
                // Heights grow by 0.04 and y by 0.02, which is half that growth, so every bottle's
                // bottom stays at y = 0; the colour blends from green at i = 0 to blue at i = 5.
                for (int i = 0; i < 6; i++)
                    Add(p, new CylinderMesh { TopRadius = 0.03f, BottomRadius = 0.06f, Height = 0.22f + i * 0.04f }, new Color(0.3f, 0.7f, 0.4f).Lerp(new Color(0.4f, 0.5f, 0.9f), i / 5f), new Vector3(-0.6f + i * 0.24f, 0.11f + i * 0.02f, 0), 0.15f);
                break;

            case "volley_net":
                foreach (float nx in new[] { -1.6f, 1.6f })
                    Add(p, new CylinderMesh { TopRadius = 0.04f, BottomRadius = 0.05f, Height = 1.8f }, new Color(0.55f, 0.38f, 0.2f), new Vector3(nx, 0.9f, 0), 0.8f);
                Add(p, new BoxMesh { Size = new Vector3(3.2f, 0.6f, 0.02f) }, new Color(0.95f, 0.95f, 0.95f), new Vector3(0, 1.45f, 0), 0.8f);
                break;

            case "ball":
                Add(p, new SphereMesh { Radius = 0.16f, Height = 0.32f }, new Color(1f, 0.95f, 0.85f), new Vector3(0, 0.16f, 0), 0.8f);
                // A thin ring turned 90 degrees about X girdles the sphere as a stripe; its radii
                // just bracket the 0.16 ball.
                Add(p, new TorusMesh { InnerRadius = 0.155f, OuterRadius = 0.168f }, new Color(0.2f, 0.4f, 0.9f), new Vector3(0, 0.16f, 0), 0.8f).RotationDegrees = new Vector3(90, 0, 0);
                break;

            case "ufo":
                var sil = new Color(0.72f, 0.75f, 0.8f);
                // The upper and lower disc halves meet at their 2.2-radius rims to form the saucer
                // edge.
                Add(p, new CylinderMesh { TopRadius = 1.2f, BottomRadius = 2.2f, Height = 0.35f }, sil, Vector3.Zero, 0.25f);
                Add(p, new CylinderMesh { TopRadius = 2.2f, BottomRadius = 1.0f, Height = 0.3f }, sil * 0.85f, new Vector3(0, -0.32f, 0), 0.25f);
                var canopy = new MeshInstance3D { Mesh = new SphereMesh { Radius = 0.9f, Height = 1.2f } };
                // The canopy sets its own material with 0.55 alpha and alpha transparency instead
                // of using M, which has neither.
                canopy.Position = new Vector3(0, 0.35f, 0); canopy.MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(0.5f, 0.9f, 1f, 0.55f), Transparency = BaseMaterial3D.TransparencyEnum.Alpha, Roughness = 0.1f };
                p.AddChild(canopy);
                // Eight lamps sit evenly on a 1.9 ring at the rim, each with its own material made
                // emissive.
                for (int i = 0; i < 8; i++)
                {
                    var lamp = Add(p, new SphereMesh { Radius = 0.09f, Height = 0.18f }, new Color(1f, 0.9f, 0.3f), new Vector3(Mathf.Cos(i * Mathf.Tau / 8) * 1.9f, -0.05f, Mathf.Sin(i * Mathf.Tau / 8) * 1.9f), 0.8f);
                    (lamp.MaterialOverride as StandardMaterial3D).EmissionEnabled = true;
                    (lamp.MaterialOverride as StandardMaterial3D).Emission = new Color(1f, 0.9f, 0.3f);
                }
                break;

            case "manual":
                Add(p, new BoxMesh { Size = new Vector3(0.3f, 0.06f, 0.4f) }, new Color(0.3f, 0.85f, 0.4f), new Vector3(0, 0.03f, 0), 0.8f);
                Add(p, new BoxMesh { Size = new Vector3(0.28f, 0.062f, 0.38f) }, new Color(0.97f, 0.97f, 0.9f), new Vector3(0.012f, 0.03f, 0), 0.8f);
                break;

            case "treasure":
                Scene(p, "res://assets/scenery/Prop_Chest_Gold.gltf", 0.6f);
                break;

            case "computer":
                var wood3 = new Color(0.58f, 0.44f, 0.3f);
                Add(p, new BoxMesh { Size = new Vector3(1.1f, 0.08f, 0.6f) }, wood3, new Vector3(0, 0.6f, 0), 0.8f);
                foreach (float dx in new[] { -0.45f, 0.45f })
                    Add(p, new BoxMesh { Size = new Vector3(0.08f, 0.6f, 0.5f) }, wood3 * 0.85f, new Vector3(dx, 0.3f, 0), 0.8f);
                Add(p, new SphereMesh { Radius = 0.3f, Height = 0.45f }, new Color(0.45f, 0.28f, 0.13f), new Vector3(0, 0.95f, -0.08f), 0.8f);
                // The screen keeps its returned reference because the handler below changes its
                // emission colour.
                var screen = Add(p, new BoxMesh { Size = new Vector3(0.38f, 0.26f, 0.02f) }, new Color(0.3f, 0.9f, 0.5f), new Vector3(0, 0.97f, 0.2f), 0.8f);
                (screen.MaterialOverride as StandardMaterial3D).EmissionEnabled = true;
                (screen.MaterialOverride as StandardMaterial3D).Emission = new Color(0.2f, 0.9f, 0.4f);
                Add(p, new BoxMesh { Size = new Vector3(0.5f, 0.03f, 0.18f) }, new Color(0.95f, 0.88f, 0.8f), new Vector3(0, 0.655f, 0.18f), 0.8f);
                // The label's z of 0.215 puts it just in front of the screen's face at 0.21, so
                // the text shows on the glow.
                var terminal = new Label3D { Text = "", FontSize = 48, Modulate = new Color(0.1f, 0.3f, 0.1f), Position = new Vector3(0, 0.97f, 0.215f), PixelSize = 0.002f, OutlineSize = 0 };
                p.AddChild(terminal);
                p.OnState = (pr, st) =>
                {
                    // "screen:" is seven characters, so "screen:READY" shows "READY"; any other
                    // state clears the text.
                    terminal.Text = st.StartsWith("screen:") ? st.Substring(7) : "";
                    (screen.MaterialOverride as StandardMaterial3D).Emission = st.Contains("ERROR") ? new Color(0.2f, 0.3f, 1f) : new Color(0.2f, 0.9f, 0.4f);
                };
                break;

            case "solar_panel":
                Add(p, new CylinderMesh { TopRadius = 0.04f, BottomRadius = 0.05f, Height = 1.2f }, new Color(0.6f, 0.6f, 0.62f), new Vector3(0, 0.6f, 0), 0.8f);
                Add(p, new BoxMesh { Size = new Vector3(1.3f, 0.05f, 0.8f) }, new Color(0.1f, 0.15f, 0.45f), new Vector3(0, 1.25f, 0), 0.15f).RotationDegrees = new Vector3(-25, 0, 0);
                break;

            case "podium": // a stand-on platform, two poles and a white board with a slogan
                Add(p, new BoxMesh { Size = new Vector3(0.7f, 0.5f, 0.5f) }, new Color(0.6f, 0.45f, 0.25f), new Vector3(0, 0.25f, 0), 0.8f);
                Add(p, new BoxMesh { Size = new Vector3(1.6f, 0.45f, 0.03f) }, Colors.White, new Vector3(0, 1.55f, -0.2f), 0.8f);
                foreach (float ox in new[] { -0.75f, 0.75f })
                    Add(p, new CylinderMesh { TopRadius = 0.03f, BottomRadius = 0.03f, Height = 1.8f }, new Color(0.5f, 0.35f, 0.2f), new Vector3(ox, 0.9f, -0.2f), 0.8f);
                // A fixed slogan label sits 0.02 in front of the white board.
                var placard = new Label3D { Text = "VOTE CLIVE", FontSize = 90, Modulate = new Color(0.85f, 0.1f, 0.1f), Position = new Vector3(0, 1.55f, -0.18f), PixelSize = 0.004f, OutlineSize = 0 };
                p.AddChild(placard);
                break;

            case "crown":
                Add(p, new CylinderMesh { TopRadius = 0.12f, BottomRadius = 0.1f, Height = 0.1f }, new Color(1f, 0.8f, 0.2f), new Vector3(0, 0.05f, 0), 0.25f);
                // 1.256 radians is about a fifth of a turn, so the five points ring the band at
                // roughly 72 degree steps.
                for (int i = 0; i < 5; i++)
                    Add(p, new PrismMesh { Size = new Vector3(0.06f, 0.08f, 0.02f) }, new Color(1f, 0.8f, 0.2f), new Vector3(Mathf.Cos(i * 1.256f) * 0.11f, 0.14f, Mathf.Sin(i * 1.256f) * 0.11f), 0.25f);
                break;

            case "cloth":
                Add(p, new BoxMesh { Size = new Vector3(0.3f, 0.01f, 0.25f) }, new Color(0.95f, 0.85f, 0.3f), Vector3.Zero, 0.8f);
                break;

            case "shower":
                var wood4 = new Color(0.55f, 0.4f, 0.22f);
                foreach (float sx in new[] { -0.6f, 0.6f })
                    Add(p, new CylinderMesh { TopRadius = 0.04f, BottomRadius = 0.05f, Height = 2.3f }, wood4, new Vector3(sx, 1.15f, -0.5f), 0.8f);
                Add(p, new BoxMesh { Size = new Vector3(1.3f, 0.06f, 0.06f) }, wood4, new Vector3(0, 2.3f, -0.5f), 0.8f);
                Add(p, new CylinderMesh { TopRadius = 0.2f, BottomRadius = 0.15f, Height = 0.25f }, new Color(0.5f, 0.5f, 0.52f), new Vector3(0, 2.15f, -0.2f), 0.8f);
                // The screen's pivot is at ground level, and its panel is raised 0.8 inside it, so
                // rotating the pivot about X tips the panel from its bottom edge.
                var curtain = new Node3D { Name = "Screen", Position = new Vector3(0, 0, 0.45f) };
                p.AddChild(curtain);
                Add(curtain, new BoxMesh { Size = new Vector3(1.5f, 1.55f, 0.06f) }, new Color(0.4f, 0.62f, 0.25f), new Vector3(0, 0.8f, 0), 1.0f);
                // "down" tips the panel 88 degrees, nearly flat, in 0.35 seconds; any other state
                // returns it upright in 0.6 seconds, both with a bounce at the end.
                p.OnState = (pr, st) => curtain.CreateTween().TweenProperty(curtain, "rotation_degrees", new Vector3(st == "down" ? 88 : 0, 0, 0), st == "down" ? 0.35f : 0.6f).SetTrans(Tween.TransitionType.Bounce).SetEase(Tween.EaseType.Out);
                break;

            case "wood_pile":
                var logs = new Node3D { Name = "Logs" }; p.AddChild(logs);
                for (int i = 0; i < 6; i++)
                {
                    // Logs are stacked three per row: i%3 picks the column and integer i/3 the
                    // row, e.g. i = 4 goes to x = -0.08, y = 0.29.
                    var lg = Add(logs, new CylinderMesh { TopRadius = 0.1f, BottomRadius = 0.11f, Height = 1.6f }, new Color(0.55f, 0.38f, 0.2f), new Vector3(-0.3f + i % 3 * 0.22f, 0.1f + i / 3 * 0.19f, 0), 0.8f);
                    lg.RotationDegrees = new Vector3(90, 0, 0);
                }
                p.OnState = (pr, st) =>
                {
                    // "pile" shows all six logs, "some" the bottom three, and any other state
                    // none.
                    int n = st == "pile" ? 6 : (st == "some" ? 3 : 0);
                    // Logs are reached by child index, so Logs must hold exactly these six
                    // children in this order.
                    for (int i = 0; i < 6; i++) logs.GetChild<Node3D>(i).Visible = i < n;
                };
                // The pile starts empty.
                p.SetState("none");
                break;

            case "sand_plans": // plans drawn as lines in the sand
                var groove = new Color(0.62f, 0.5f, 0.32f);
                // Five parallel grooves along Z, plus an arrow to their right: a shaft along X and
                // two 40-degree heads.
                for (int i = 0; i < 5; i++) Add(p, new BoxMesh { Size = new Vector3(0.05f, 0.01f, 0.9f) }, groove, new Vector3(-0.3f + i * 0.15f, 0.005f, 0), 0.8f);
                Add(p, new BoxMesh { Size = new Vector3(1.1f, 0.01f, 0.05f) }, groove, new Vector3(0.9f, 0.005f, 0), 0.8f);
                Add(p, new BoxMesh { Size = new Vector3(0.3f, 0.01f, 0.05f) }, groove, new Vector3(1.35f, 0.005f, 0.1f), 0.8f).RotationDegrees = new Vector3(0, 40, 0);
                Add(p, new BoxMesh { Size = new Vector3(0.3f, 0.01f, 0.05f) }, groove, new Vector3(1.35f, 0.005f, -0.1f), 0.8f).RotationDegrees = new Vector3(0, -40, 0);
                // Visible only in "drawn"; the "hidden" start below keeps the plans out of sight
                // until then.
                p.OnState = (pr, st) => pr.Visible = st == "drawn";
                p.SetState("hidden");
                break;

            case "dinner_table":
                Add(p, new BoxMesh { Size = new Vector3(1f, 0.06f, 0.6f) }, new Color(0.95f, 0.95f, 0.95f), new Vector3(0, 0.5f, 0), 0.8f);
                Add(p, new BoxMesh { Size = new Vector3(0.9f, 0.5f, 0.5f) }, new Color(0.55f, 0.4f, 0.22f), new Vector3(0, 0.24f, 0), 0.8f);
                Add(p, new CylinderMesh { TopRadius = 0.025f, BottomRadius = 0.025f, Height = 0.18f }, new Color(1f, 0.95f, 0.8f), new Vector3(0, 0.62f, 0), 0.8f); // candle
                // Because Add gives every mesh its own material, the flame and the pumpkin's face
                // below can be made emissive without lighting anything else.
                var flame = Add(p, new SphereMesh { Radius = 0.03f, Height = 0.06f }, new Color(1f, 0.7f, 0.2f), new Vector3(0, 0.74f, 0), 0.8f);
                (flame.MaterialOverride as StandardMaterial3D).EmissionEnabled = true;
                (flame.MaterialOverride as StandardMaterial3D).Emission = new Color(1f, 0.6f, 0.2f);
                foreach (float dx in new[] { -0.3f, 0.3f })  // place settings: a plate each side
                    Add(p, new CylinderMesh { TopRadius = 0.12f, BottomRadius = 0.1f, Height = 0.02f }, Colors.White, new Vector3(dx, 0.54f, 0), 0.8f);
                break;

            case "flower":
                Add(p, new CylinderMesh { TopRadius = 0.01f, BottomRadius = 0.01f, Height = 0.35f }, new Color(0.3f, 0.6f, 0.2f), new Vector3(0, 0.17f, 0), 0.8f);
                // Petals sit at angles of j radians, 0 to 5, which covers just under a full circle
                // of 6.28.
                for (int j = 0; j < 6; j++)
                    Add(p, new SphereMesh { Radius = 0.05f, Height = 0.06f }, new Color(1f, 0.4f, 0.6f), new Vector3(Mathf.Cos(j) * 0.06f, 0.36f, Mathf.Sin(j) * 0.06f), 0.8f);
                Add(p, new SphereMesh { Radius = 0.035f, Height = 0.07f }, new Color(1f, 0.9f, 0.3f), new Vector3(0, 0.37f, 0), 0.8f);
                break;

            case "flag":
                Add(p, new CylinderMesh { TopRadius = 0.025f, BottomRadius = 0.03f, Height = 2.2f }, new Color(0.85f, 0.85f, 0.85f), new Vector3(0, 1.1f, 0), 0.8f);
                Add(p, new BoxMesh { Size = new Vector3(0.9f, 0.55f, 0.02f) }, new Color(0.1f, 0.15f, 0.5f), new Vector3(0.47f, 1.9f, 0), 0.8f);
                // Five white dots are set at fixed spots on the flag's face, slightly in front of
                // it on Z.
                foreach (var (sx, sy) in new[] { (0.75f, 1.98f), (0.62f, 1.78f), (0.82f, 1.75f), (0.7f, 1.88f), (0.25f, 1.75f) })
                    Add(p, new SphereMesh { Radius = 0.03f, Height = 0.06f }, Colors.White, new Vector3(sx, sy, 0.015f), 0.8f);
                break;

            case "pumpkin":
                Add(p, new SphereMesh { Radius = 0.22f, Height = 0.38f }, new Color(0.45f, 0.28f, 0.13f), new Vector3(0, 0.19f, 0), 0.8f);
                // Two glowing prism eyes and a glowing bar mouth sit on the front of the sphere at
                // z ≈ 0.21.
                foreach (float ex in new[] { -0.08f, 0.08f })
                {
                    var a = Add(p, new PrismMesh { Size = new Vector3(0.07f, 0.06f, 0.02f) }, new Color(1f, 0.75f, 0.2f), new Vector3(ex, 0.25f, 0.21f), 0.8f);
                    (a.MaterialOverride as StandardMaterial3D).EmissionEnabled = true;
                    (a.MaterialOverride as StandardMaterial3D).Emission = new Color(1f, 0.6f, 0.1f);
                }
                var mouth = Add(p, new BoxMesh { Size = new Vector3(0.16f, 0.03f, 0.02f) }, new Color(1f, 0.75f, 0.2f), new Vector3(0, 0.14f, 0.215f), 0.8f);
                (mouth.MaterialOverride as StandardMaterial3D).EmissionEnabled = true;
                (mouth.MaterialOverride as StandardMaterial3D).Emission = new Color(1f, 0.6f, 0.1f);
                break;

            case "present":
                var ribbon = new Color(0.9f, 0.15f, 0.15f);
                Add(p, new BoxMesh { Size = new Vector3(0.4f, 0.35f, 0.4f) }, new Color(0.2f, 0.6f, 0.3f), new Vector3(0, 0.175f, 0), 0.8f);
                // Two ribbon bands, one across X and one across Z, are each a little larger than
                // the box so they show on every side; a torus bow sits on top.
                Add(p, new BoxMesh { Size = new Vector3(0.42f, 0.36f, 0.07f) }, ribbon, new Vector3(0, 0.175f, 0), 0.8f);
                Add(p, new BoxMesh { Size = new Vector3(0.07f, 0.36f, 0.42f) }, ribbon, new Vector3(0, 0.175f, 0), 0.8f);
                Add(p, new TorusMesh { InnerRadius = 0.04f, OuterRadius = 0.08f }, ribbon, new Vector3(0, 0.38f, 0), 0.8f).RotationDegrees = new Vector3(90, 0, 0);
                break;

            case "bbq":
                Add(p, new BoxMesh { Size = new Vector3(0.9f, 0.08f, 0.5f) }, new Color(0.2f, 0.2f, 0.22f), new Vector3(0, 0.7f, 0), 0.4f);
                foreach (var (lx, lz) in new[] { (-0.4f, -0.2f), (0.4f, -0.2f), (-0.4f, 0.2f), (0.4f, 0.2f) })
                    Add(p, new CylinderMesh { TopRadius = 0.02f, BottomRadius = 0.02f, Height = 0.7f }, new Color(0.25f, 0.25f, 0.27f), new Vector3(lx, 0.35f, lz), 0.8f);
                // Four capsules lying along Z sit on the grill surface.
                for (int i = 0; i < 4; i++)
                    Add(p, new CapsuleMesh { Radius = 0.03f, Height = 0.22f }, new Color(0.65f, 0.3f, 0.2f), new Vector3(-0.25f + i * 0.16f, 0.77f, 0), 0.8f).RotationDegrees = new Vector3(90, 0, 0);
                break;

            case "coconut_cup":
                // IsHemisphere makes the sphere a half shell, drawn as the cup.
                Add(p, new SphereMesh { Radius = 0.11f, Height = 0.15f, IsHemisphere = true }, new Color(0.45f, 0.28f, 0.13f), Vector3.Zero, 0.8f);
                Add(p, new CylinderMesh { TopRadius = 0.005f, BottomRadius = 0.005f, Height = 0.25f }, new Color(1f, 0.4f, 0.6f), new Vector3(0.04f, 0.12f, 0), 0.8f).RotationDegrees = new Vector3(0, 0, 20);
                Add(p, new CylinderMesh { TopRadius = 0.06f, BottomRadius = 0f, Height = 0.03f }, new Color(1f, 0.5f, 0.7f), new Vector3(-0.03f, 0.2f, 0), 0.8f);
                break;
        }
        return p;
    }

    /// <summary>Build/refresh the hammock mesh: a striped canvas catenary between two anchors with rope
    /// cords above them, draping toward the ground when cut.</summary>
    public static void BuildHammock(Prop p, Vector3 a, Vector3 b, string state)
    {
        // Every call rebuilds Body from scratch, so the hammock's only geometry is what this call
        // makes.
        var body = p.GetNode<Node3D>("Body");
        // QueueFree defers deletion, so the old meshes stay until the end of the frame while the
        // new ones are already added.
        foreach (Node n in body.GetChildren()) n.QueueFree();
        // The state is stored directly on State, not through SetState.
        p.State = state;
        // Returns a point on the hammock's centre line for t in [0, 1], from anchor a to anchor b.
        Vector3 Curve(float t)
        {
            // When cut, the cloth hangs from a and reaches the ground by t = 1/1.6 = 0.625, then
            // lies on it for the rest; e.g. t = 0.3125 is halfway between a.Y and the ground.
            if (state == "cut")
            {
                var q = new Vector3(Mathf.Lerp(a.X, b.X, t), 0, Mathf.Lerp(a.Z, b.Z, t));
                // The ground height comes from Island.Height at that x, z, plus 0.04, so the cloth
                // sits just above the ground.
                q.Y = Mathf.Lerp(a.Y, Island.Height(q.X, q.Z) + 0.04f, Mathf.Clamp(t * 1.6f, 0, 1));
                return q;
            }
            // When hung, the canvas sags along a sine curve, dropping 0.55 at the middle and zero
            // at both anchors.
            var r = a.Lerp(b, t);
            r.Y -= Mathf.Sin(t * Mathf.Pi) * 0.55f;
            return r;
        }
        // canvas: a strip along the curve, widest in the middle
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        // The cross product with Up gives a horizontal direction perpendicular to the span; 0.38
        // is the half-width at the widest point.
        var along = b - a; var across = along.Cross(Vector3.Up).Normalized() * 0.38f;
        const int N = 16;
        for (int i = 0; i < N; i++)
        {
            float t0 = i / (float)N, t1 = (i + 1) / (float)N;
            // The width factor runs from 0.15 at the ends to 1.0 at the middle, so the half-width
            // goes from 0.057 to 0.38.
            float w0 = Mathf.Sin(t0 * Mathf.Pi) * 0.85f + 0.15f, w1 = Mathf.Sin(t1 * Mathf.Pi) * 0.85f + 0.15f;
            Vector3 c0 = Curve(t0), c1 = Curve(t1);
            Vector3 l0 = c0 - across * w0, r0 = c0 + across * w0;
            Vector3 l1 = c1 - across * w1, r1 = c1 + across * w1;
            // Lifting the edges by 0.06 times the width makes the middle of the canvas cup like a
            // hammock bed, and the narrow ends stay nearly flat.
            l0.Y += 0.06f * w0; r0.Y += 0.06f * w0; l1.Y += 0.06f * w1; r1.Y += 0.06f * w1; // lift the edges with the width
            // two triangles per segment; culling is off so both sides show
            st.SetUV(new Vector2(0, t0)); st.AddVertex(l0);
            st.SetUV(new Vector2(1, t0)); st.AddVertex(r0);
            st.SetUV(new Vector2(0, t1)); st.AddVertex(l1);
            st.SetUV(new Vector2(1, t0)); st.AddVertex(r0);
            st.SetUV(new Vector2(1, t1)); st.AddVertex(r1);
            st.SetUV(new Vector2(0, t1)); st.AddVertex(l1);
        }
        // Normals are generated from the triangles before Commit, so the canvas is lit.
        st.GenerateNormals();
        // red and cream stripes across the canvas
        var stripes = Image.CreateEmpty(8, 64, false, Image.Format.Rgb8);
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 8; x++)
                stripes.SetPixel(x, y, y / 8 % 2 == 0 ? new Color(0.88f, 0.3f, 0.22f) : new Color(0.95f, 0.88f, 0.7f));
        // Culling is disabled so the single-layer strip shows from below as well, and nearest
        // filtering keeps the stripe edges sharp.
        var cloth = new MeshInstance3D { Mesh = st.Commit(), MaterialOverride = new StandardMaterial3D { AlbedoTexture = ImageTexture.CreateFromImage(stripes), CullMode = BaseMaterial3D.CullModeEnum.Disabled, Roughness = 0.9f, TextureFilter = BaseMaterial3D.TextureFilterEnum.Nearest } };
        body.AddChild(cloth);
        // cords from above each anchor down to it; when cut, the far cord just dangles
        void Rope(Vector3 from, Vector3 to)
        {
            // A cord is a cylinder as long as the distance from one point to the other, placed at
            // their midpoint.
            var mid = (from + to) / 2f; float len = from.DistanceTo(to);
            var cord = new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = 0.012f, BottomRadius = 0.012f, Height = len }, MaterialOverride = M(new Color(0.75f, 0.65f, 0.45f)) };
            // The cord is attached before GlobalPosition and LookAt are used, since both work in
            // the world transform of a node in the tree.
            body.AddChild(cord);
            cord.GlobalPosition = mid;
            var d = (to - from).Normalized();
            // LookAt aims -Z at the target; for a nearly vertical cord the up vector becomes
            // Right, because Up would be almost parallel to the view direction.
            cord.LookAt(to, Mathf.Abs(d.Y) > 0.95f ? Vector3.Right : Vector3.Up);
            // A quarter turn about local X lays the cylinder's Y axis, which is its length, along
            // the line between the two points.
            cord.RotateObjectLocal(Vector3.Right, Mathf.Pi / 2f);
        }
        // Both cords start 0.35 above their anchors.
        Vector3 ra = a + Vector3.Up * 0.35f, rb = b + Vector3.Up * 0.35f;
        // The near cord always runs from above a down to a.
        Rope(ra, a);
        // When cut, the far cord hangs 0.3 straight down from its top point with nothing attached,
        // a vertical case that uses the Right up vector above.
        if (state != "cut") Rope(rb, b);
        else Rope(rb, rb + Vector3.Down * 0.3f);
    }
}
