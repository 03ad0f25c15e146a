/*
 * Renders reference screenshots of actors into dir so their poses and faces can be checked by eye.
 * Run first adds a DayNight node set to hour 11 and a sandy floor plane. It then hands off to
 * Lying or Cast, or it lines up one "frank" per pose and freezes each one. After each camera move
 * the code waits several process frames so the scene can settle, then reads the viewport image and
 * saves it as a PNG. Every path ends by quitting the scene tree, so each launch produces one set
 * of images.
 */
namespace Castaway.Game;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using Godot;

public static class PoseSheet
{
    /// <summary>
    /// Lays two sleepy franks side by side on their backs: the left one as the lie-down normally
    /// leaves it, the right one rolled face down. Floor labels mark which is which. It saves a top
    /// view first, then a low side view, and quits.
    /// </summary>
    private static async Task Lying(Node root, string dir, DayNight dn)
    {
        var ground = new MeshInstance3D { Mesh = new PlaneMesh { Size = new Vector2(30, 30) } };
        ground.MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(0.9f, 0.8f, 0.6f, 1) };
        root.AddChild(ground);
        var a = Actor.Make("frank");
        var b = Actor.Make("frank");
        root.AddChild(a); root.AddChild(b);
        // Gives the two new actors one processed frame in the tree before their face and lying
        // pose are set.
        await root.ToSignal(root.GetTree(), SceneTree.SignalName.ProcessFrame);
        a.SetFace("sleepy"); b.SetFace("sleepy");
        a.LieDown(new Vector3(-1.5f, 0, 0), 0);
        b.LieDown(new Vector3(1.5f, 0, 0), 0, faceDown: true);
        // Turning off per-frame processing keeps the pose just set from being changed before the
        // capture.
        a.SetProcess(false); b.SetProcess(false);
        // The labels lie flat: -90 degrees about X turns their text to face up. A Y of 0.02 keeps
        // them just above the floor plane.
        root.AddChild(new Label3D { Text = "as clip", FontSize = 60, Position = new Vector3(-1.5f, 0.02f, 1.6f),
            RotationDegrees = new Vector3(-90, 0, 0), Modulate = Colors.Black });
        root.AddChild(new Label3D { Text = "rolled", FontSize = 60, Position = new Vector3(1.5f, 0.02f, 1.6f),
            RotationDegrees = new Vector3(-90, 0, 0), Modulate = Colors.Black });
        var cam = new Camera3D { Fov = 45, Current = true };
        root.AddChild(cam);
        cam.Position = new Vector3(0, 5.5f, 1.5f); cam.LookAt(Vector3.Zero);
        // The first capture waits 15 frames. Later camera moves wait only 5, because the actors
        // are already settled.
        for (int i = 0; i < 15; i++) await root.ToSignal(root.GetTree(), SceneTree.SignalName.ProcessFrame);
        root.GetViewport().GetTexture().GetImage().SavePng($"{dir}/lying-top.png");
        cam.Position = new Vector3(0, 0.8f, 5.5f); cam.LookAt(new Vector3(0, 0.3f, 0));
        for (int i = 0; i < 5; i++) await root.ToSignal(root.GetTree(), SceneTree.SignalName.ProcessFrame);
        root.GetViewport().GetTexture().GetImage().SavePng($"{dir}/lying-side.png");
        root.GetTree().Quit();
    }

    /// <summary>
    /// Lines up the whole cast left to right, starting at x = -9, with one labelled slot per id. It
    /// saves a wide shot, then a close side view of the first bird.
    /// </summary>
    private static async Task Cast(Node root, string dir)
    {
        // parade: everyone in a row, sideways, shadows on a real floor
        var ground = new MeshInstance3D { Mesh = new PlaneMesh { Size = new Vector2(60, 30) } };
        ground.MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(0.9f, 0.8f, 0.6f, 1) };
        root.AddChild(ground);
        string[] ids = { "frank", "marina", "clive", "crab_a", "crab_b", "crab_c", "squawk", "gull_a", "turtle", "bruce", "whale" };
        var list = new List<Actor>();
        float x = -9;
        foreach (string id in ids)
        {
            var a = Actor.Make(id);
            root.AddChild(a);
            await root.ToSignal(root.GetTree(), SceneTree.SignalName.ProcessFrame);
            // w is the slot width for each id, and 0.3 is added as a gap. For example, frank gets
            // w 1.3 and is centred at -9 + 0.65 = -8.35. x then moves to -7.4, so marina is
            // centred at -6.75.
            float w = id == "whale" ? 3.2f : id == "bruce" ? 1.6f : id is "frank" or "marina" ? 1.3f : 0.9f;
            // squawk and gull_a are raised 0.6 above the floor, so the close shot can show whether
            // they lift off.
            a.Position = new Vector3(x + w / 2, id is "squawk" or "gull_a" ? 0.6f : 0, 0);
            x += w + 0.3f;
            a.SetProcess(false);
            // bruce and whale are turned a quarter turn about Y, so they stand sideways to the
            // camera. The others keep their default facing.
            a.Rotation = new Vector3(0, id is "bruce" or "whale" ? -Mathf.Pi / 2 : 0, 0);
            if (id is "frank" or "marina") a.SetFace("happy");
            list.Add(a);
            // Each name label sits on the floor 0.9 in front of its actor, at the actor's X.
            root.AddChild(new Label3D { Text = id, FontSize = 36,
                Position = (a.Position with { Y = 0.02f }) + new Vector3(0, 0, 0.9f),
                RotationDegrees = new Vector3(-90, 0, 0), Modulate = Colors.Black });
        }
        var cam = new Camera3D { Fov = 40, Current = true };
        root.AddChild(cam);
        cam.Position = new Vector3(0, 3.4f, 14); cam.LookAt(new Vector3(0, 0.6f, 0));
        for (int i = 0; i < 20; i++) await root.ToSignal(root.GetTree(), SceneTree.SignalName.ProcessFrame);
        root.GetViewport().GetTexture().GetImage().SavePng($"{dir}/cast.png");
        // close side-on: birds checked for lift-off
        cam.Position = new Vector3(list[6].Position.X + 0.5f, 1.4f, 3.2f);
        // list[6] is squawk, following the order in ids. The camera sits 0.5 to its right and
        // looks slightly above it.
        cam.LookAt(list[6].Position + new Vector3(0.5f, 0.3f, 0));
        for (int i = 0; i < 20; i++) await root.ToSignal(root.GetTree(), SceneTree.SignalName.ProcessFrame);
        root.GetViewport().GetTexture().GetImage().SavePng($"{dir}/cast-birds.png");
        root.GetTree().Quit();
    }
    /// <summary>
    /// set picks the sheet. "lying" and "cast" go to their own routines. "clip:&lt;name&gt;" shows
    /// eight frames of one clip. "gestures" shows the gesture list. Any other value uses the
    /// default body-pose list.
    /// </summary>
    public static async Task Run(Node root, string dir, string set)
    {
        Directory.CreateDirectory(dir);
        var dn = new DayNight { Hour = 11 };
        root.AddChild(dn);
        var ground = new MeshInstance3D { Mesh = new PlaneMesh { Size = new Vector2(60, 30) } };
        ground.MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(0.9f, 0.8f, 0.6f, 1) };
        root.AddChild(ground);
        if (set == "lying") { await Lying(root, dir, dn); return; }
        if (set == "cast") { await Cast(root, dir); return; }
        // set[5..] drops the "clip:" prefix. For example, "clip:walk" gives walk at times 0.0, 0.3
        // and so on up to 2.1.
        var poses = set.StartsWith("clip:")
            ? Enumerable.Range(0, 8).Select(i => (set[5..], i * 0.3f)).ToList()
            : set == "gestures" ? new List<(string, float)>
            {
                ("idle", 0), ("stretch", 1.4f), ("yawn", 1.2f), ("scratch_head", 1.5f), ("shake_fist", 0.1f),
                ("look_around", 0.6f), ("shiver", 0.1f), ("tug", 0.2f), ("shake_tree", 0.1f),
                ("wave", 0.1f), ("wobble", 0.35f), ("sleep", 0), ("kneel", 0),
            }
            : new List<(string, float)>
        {
            ("idle", 0), ("walk", 0.3f), ("run", 0.25f), ("swim", 0.4f),
            ("throw", 0.6f), ("consume", 1.2f), ("hit_head", 0.3f), ("sit", 2.0f), ("sit_idle", 0.5f),
            ("lie", 0), ("lie", 1.5f), ("dance", 0.8f), ("push", 0.5f), ("pickup", 0.5f), ("victory", 1.0f),
        };
        // Faces are assigned by i % 9, so the tenth pose starts again at neutral.
        string[] faces = { "neutral", "happy", "angry", "embarrassed", "scared", "sleepy", "surprised", "dizzy", "smug" };
        var frankList = new List<Actor>();
        for (int i = 0; i < poses.Count; i++)
        {
            var f = Actor.Make("frank");
            root.AddChild(f);
            // The row is centred on x = 0 with 1.9 spacing. With 15 poses, positions run from
            // (0-7)*1.9 = -13.3 to 13.3.
            f.Position = new Vector3((i - (poses.Count - 1) / 2f) * 1.9f, 0, 0);
            frankList.Add(f);
            // A label shows the pose time with one decimal only when it is above zero, so it reads
            // "walk 0.3" but plain "idle".
            var lbl = new Label3D {
                Text = poses[i].Item1 + (poses[i].Item2 > 0 ? $" {poses[i].Item2:0.0}" : ""),
                FontSize = 40, Position = f.Position + new Vector3(0, 0.02f, 1.0f),
                RotationDegrees = new Vector3(-90, 0, 0), Modulate = Colors.Black };
            root.AddChild(lbl);
        }
        var cam = new Camera3D { Fov = 40, Current = true };
        root.AddChild(cam);
        // The camera pulls back 1.25 per pose so the whole row fits in frame. For 15 poses it sits
        // at z = 18.75.
        cam.Position = new Vector3(0, 3.2f, poses.Count * 1.25f); cam.LookAt(new Vector3(0, 0.9f, 0));
        await root.ToSignal(root.GetTree(), SceneTree.SignalName.ProcessFrame);
        for (int i = 0; i < poses.Count; i++)
        {
            var f = frankList[i];
            f.SetFace(faces[i % faces.Length]);
            // sleep and kneel use their own calls instead of HoldPose. sleep lies down in place
            // with the same arguments Lying uses for the face-up actor.
            if (poses[i].Item1 == "sleep") f.LieDown(f.Position, 0);
            else if (poses[i].Item1 == "kneel") f.Kneel();
            else f.HoldPose(poses[i].Item1, poses[i].Item2);
            f.SetProcess(false); // hold the chosen pose, not let AI cycle away
        }
        for (int i = 0; i < 20; i++) await root.ToSignal(root.GetTree(), SceneTree.SignalName.ProcessFrame);
        // Each file name carries set, so different sheets written to one dir don't overwrite each
        // other.
        root.GetViewport().GetTexture().GetImage().SavePng($"{dir}/poses-{set}.png");
        // close-up of one pose (face check, second actor)
        cam.Position = new Vector3(frankList[1].Position.X, 1.55f, 2.6f);
        // The close-ups all frame frankList[1], so every pose list needs at least two entries.
        cam.LookAt(new Vector3(frankList[1].Position.X, 1.4f, 0));
        for (int i = 0; i < 5; i++) await root.ToSignal(root.GetTree(), SceneTree.SignalName.ProcessFrame);
        root.GetViewport().GetTexture().GetImage().SavePng($"{dir}/faces-{set}.png");
        // 3/4 view for the mouth check
        var fx = frankList[1].Position.X;
        // This gives a three-quarter view: the camera is offset 1.6 in both X and Z from the
        // second actor.
        cam.Position = new Vector3(fx + 1.6f, 1.7f, 1.6f);
        cam.LookAt(new Vector3(fx, 1.55f, 0));
        for (int i = 0; i < 5; i++) await root.ToSignal(root.GetTree(), SceneTree.SignalName.ProcessFrame);
        root.GetViewport().GetTexture().GetImage().SavePng($"{dir}/faces34-{set}.png");
        // Here the camera is almost square to the side, 2.2 along X with only 0.05 of Z.
        cam.Position = new Vector3(fx + 2.2f, 1.65f, 0.05f);
        cam.LookAt(new Vector3(fx, 1.6f, 0));
        for (int i = 0; i < 5; i++) await root.ToSignal(root.GetTree(), SceneTree.SignalName.ProcessFrame);
        root.GetViewport().GetTexture().GetImage().SavePng($"{dir}/faceside-{set}.png");
        GD.Print($"posesheet written to {dir}");
        root.GetTree().Quit();
    }
}
