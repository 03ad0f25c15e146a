/*
 * Animates a short-lived 3D effect each frame as a pure function of Age, then frees the node once
 * Age reaches Life. The animated parts are optional and come from the public fields: orbiting
 * nodes, rising labels, a growing mesh, a widening ring, a jumping node, delayed particle emitters
 * and a speech label. The node's position tracks Follow plus Offset. A speech label is also scaled
 * and pushed back onto the screen by FitOnScreen.
 */
using Godot;
using System.Collections.Generic;

namespace Castaway.Game;

public partial class EffectNode : Node3D
{
    public float Life;
    public float Age;
    public Node3D Follow;
    public Vector3 Offset;
    public bool Pulse;
    public bool Slide;
    public MeshInstance3D Ring;
    public MeshInstance3D Grower;
    public List<Node3D> Orbiters = new();
    public List<Node3D> Risers = new();
    public Node3D Jumper;
    public List<(CpuParticles3D, float)> Delays = new();
    public Label3D Speech;
    public Vector3 Base;

    const float LineShare = 0.06f, Margin = 0.03f;

    public override void _Process(double delta)
    {
        using var _ = Prof.Time("Effects");
        float dt = (float)delta;
        Age += dt;

        // If Follow has been freed, Base keeps its last value, so the effect stays where the
        // target was. A speech effect without Follow keeps whatever Base already holds. Rewriting
        // GlobalPosition from Base each frame stops FitOnScreen's nudges from piling up.
        if (Follow != null && IsInstanceValid(Follow)) Base = Follow.GlobalPosition + Offset;
        else if (Follow == null && Speech == null) Base = GlobalPosition;
        if (Follow != null || Speech != null) GlobalPosition = Base;

        for (int i = 0; i < Orbiters.Count; i++)
        {
            float ang = Age * 4f + i * Mathf.Tau / Orbiters.Count;
            Orbiters[i].Position = new Vector3(Mathf.Cos(ang) * 0.38f, 0.08f * Mathf.Sin(ang * 2f), Mathf.Sin(ang) * 0.38f);
        }
        for (int i = 0; i < Risers.Count; i++)
        {
            // Each riser loops every 1/0.6 ≈ 1.67 s and is staggered by a third of a loop from the
            // next. It climbs 1 unit per loop, and a label fades out as u nears 1.
            float u = (Age * 0.6f + i * 0.33f) % 1f;
            Risers[i].Position = new Vector3(0.25f + u * 0.35f + i * 0.05f, 0.4f + u * 1.0f, 0);
            if (Risers[i] is Label3D lb) { var c = lb.Modulate; c.A = 1f - u; lb.Modulate = c; }
        }
        var fit = Speech != null ? FitOnScreen() : 1f;
        if (Pulse) Scale = Vector3.One * fit * (1f + 0.08f * Mathf.Sin(Age * 9f));
        else if (Speech != null) Scale = Vector3.One * fit;

        if (Slide)
            foreach (Node c in GetChildren())
                if (c is Node3D n3) n3.Position = new Vector3(0.28f, -Mathf.Min(Age * 0.25f, 0.4f), 0);

        foreach (var (ps, at) in Delays)
        {
            // Before its start time, an emitter is held stopped and reset so it begins fresh.
            // After that, it is switched on only during the first 0.1 s, so a one-shot emitter
            // that has finished is not restarted.
            if (Age < at) { ps.Emitting = false; ps.Restart(); ps.Emitting = false; }
            else if (!ps.Emitting && Age - at < 0.1f) ps.Emitting = true;
        }
        if (Grower != null)
        {
            float gs = Mathf.Min(Age * 25f, 40f);
            Grower.Scale = Vector3.One * gs;
            if (Grower.MaterialOverride is StandardMaterial3D gm) { var gc = gm.AlbedoColor; gc.A = Mathf.Max(0f, 0.9f - Age * 0.5f); gm.AlbedoColor = gc; }
        }
        if (Ring != null)
        {
            float s = 1f + Age * 3f;
            Ring.Scale = new Vector3(s, 0.3f, s);
            if (Ring.MaterialOverride is StandardMaterial3D m) { var c = m.AlbedoColor; c.A = Mathf.Max(0f, 0.9f - Age); m.AlbedoColor = c; }
        }
        if (Jumper != null)
        {
            // Progress over Life, with Life floored at 0.1 so it never divides by zero. The node
            // travels from x −0.8 to 0.8 along an arc that peaks 1.4 high at u = 0.5, tilting from
            // 0.9 to −0.9 rad.
            float u = Mathf.Clamp(Age / Mathf.Max(Life, 0.1f), 0f, 1f);
            Jumper.Position = new Vector3(u * 1.6f - 0.8f, Mathf.Sin(u * Mathf.Pi) * 1.4f, 0);
            Jumper.Rotation = new Vector3(0, 0, Mathf.Lerp(0.9f, -0.9f, u));
        }
        if (Age >= Life) QueueFree();
    }

    // Returns the scale that makes a speech bubble's line height about LineShare of the
    // screen height (never larger than its natural size). When the bubble would poke
    // off an edge of the screen at that scale, it is moved back inside, keeping a small
    // margin.
    float FitOnScreen()
    {
        var cam = GetViewport()?.GetCamera3D();
        if (cam == null) return 1f;
        float depth = -(cam.GlobalTransform.AffineInverse() * Base).Z;
        if (depth < 0.3f) return 1f;
        float hAt = 2f * depth * Mathf.Tan(Mathf.DegToRad(cam.Fov) / 2f);
        float lineSize = Speech.FontSize * Speech.PixelSize;
        float desiredLineScale = Mathf.Min(1f, LineShare * hAt / lineSize);
        var box = Speech.GetAabb();
        var screen = GetViewport().GetVisibleRect().Size;
        float px = screen.Y / hAt;
        float halfXpx = box.Size.X * desiredLineScale * 0.5f * px * 1.1f;
        float halfYpx = box.Size.Y * desiredLineScale * 0.5f * px * 1.1f;
        float mX = screen.Y * Margin;
        float mY = screen.Y * Margin;
        float offPx = Speech.Position.Y * desiredLineScale * px;
        var sp = cam.UnprojectPosition(Base);
        // Each bound is limited by the screen center. A bubble too big for the screen is therefore
        // pinned to the center instead of getting an inverted clamp range.
        var clamped = new Vector2(
            Mathf.Clamp(sp.X, Mathf.Min(halfXpx + mX, screen.X / 2f), Mathf.Max(screen.X - halfXpx - mX, screen.X / 2f)),
            Mathf.Clamp(sp.Y, Mathf.Min(halfYpx + mY + offPx, screen.Y / 2f), Mathf.Max(screen.Y - halfYpx - mY, screen.Y / 2f)));
        if (clamped.DistanceSquaredTo(sp) > 0.25f) GlobalPosition = cam.ProjectPosition(clamped, depth);
        return desiredLineScale;
    }
}
