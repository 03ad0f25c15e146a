using Godot;
using System.Linq;
using System;
using System.Collections.Generic;

namespace Castaway.Game;

/// <summary>
/// What the camera is doing, cued from the script. The shot says WHAT APPLIES, not an
/// absolute orientation, so "close on Frank" turns WITH him instead of holding its
/// first shape.
///   wide    : out over the lagoon, Frank riding his own ground. The default, and what
///             a shot falls back to when there's nothing on camera.
///   follow  : the walk: from across the scene's middle, or close over a small subject.
///   close   : reaction / intimacy: in front of the subject, a touch to one side.
///   two     : two on the beach, both in one frame, seen from one side of the pair.
///   fixed   : exactly where FixedAt / FixedLook say.
/// </summary>
public partial class CameraRig : Node3D
{
    public Camera3D Cam;
    public string Shot = "wide";
    /// <summary>Whether the slow drift is on.</summary>
    public bool Cinematic = true;

    /// <summary>The figure in frame: Frank, unless a shot names another.</summary>
    public Node3D Subject;
    /// <summary>The second figure of a two-shot. Separate from Subject because the
    /// frame is built around the pair, not one of them.</summary>
    public Node3D With;
    public Island Island;
    public Node3D Frank;
    public Vector3 FixedAt, FixedLook;
    /// <summary>Where the current shot wants the camera, before easing.</summary>
    public Vector3 WantPos;
    /// <summary>How close a subject shot may come to its subject.</summary>
    public const float MinDistance = 4.6f;
    /// <summary>
    /// Frames and CrownFrames count placed frames and how many of them ended inside a crown.
    /// CrownCuts counts forced cuts out of one.
    /// </summary>
    public int Frames, CrownFrames, CrownCuts;
    Vector3 wideFocus;
    Vector3 pos, look;
    float t;
    bool cutNext;
    /// <summary>
    /// Used by the wide easing before the first frame has run, such as during Snap from _Ready.
    /// </summary>
    float frameDt = 1f / 60f;

    public override void _Ready()
    {
        Cam = new Camera3D { Fov = 36, Far = 600, Current = true };
        AddChild(Cam);
        (pos, look) = Want();
        Cam.GlobalPosition = pos;
        Cam.LookAt(look);
    }

    /// <summary>A cue cuts: if the new shot is far away the camera goes straight
    /// there instead of gliding from wherever it was. A real cut.</summary>
    public void Cue(string shot, Node3D subject, Node3D with = null)
    {
        Shot = shot ?? "wide";
        Subject = subject;
        With = with;
        // A new shot forgets the remembered clear direction, so it scans from its own preferred
        // yaw.
        haveClear = false;
        closeOk = false;     // next close shot picks its OWN view of the new subject
        cutNext = true;
        subjectSize = -1f;   // a new subject: measure it afresh
    }

    /// <summary>The subject's reach on the ground, for the rare big one.</summary>
    float SubjectSize()
    {
        // A negative subjectSize means "not measured yet", so the walk runs once per subject after
        // Cue. With no Subject this returns 0 and caches nothing.
        if (subjectSize >= 0f || Subject == null) return Mathf.Max(subjectSize, 0f);
        Aabb box = default;
        bool any = false;
        void Walk(Node n)
        {
            if (n is VisualInstance3D v && v is not GpuParticles3D && v.IsVisibleInTree())
            {
                Aabb g = v.GlobalTransform * v.GetAabb();
                box = any ? box.Merge(g) : g;
                any = true;
            }
            foreach (Node c in n.GetChildren()) Walk(c);
        }
        Walk(Subject);
        // The ground footprint, not the height: the wider of the two flat sides.
        subjectSize = any ? Mathf.Max(box.Size.X, box.Size.Z) : 0f;
        return subjectSize;
    }
    float subjectSize = -1f;

    float wideOff = 0f, wideOffNow = 0f;  // horizontal drift, and what it's easing to
    float wideUp = 8.8f, wideUpNow = 8.8f; // how high the wide is hung, and what it's easing to

    (Vector3 at, Vector3 look) Want()
    {
        // Drift: a slow sway, only in cinematic mode.
        float sway = Cinematic ? Mathf.Sin(t * 0.021f) * 0.55f : 0f;

        // Where the wide camera would hang for a given sideways offset and height.
        Vector3 CamAt(float off, float up)
        {
            var d = new Vector3(Mathf.Sin(sway + off), 0, Mathf.Cos(sway + off));
            return wideFocus + d * 19f + Vector3.Up * up;
        }

        // The middle of the scene: what the wide rests on and what the follow frames against.
        Vector3 centre = new Vector3(0, 0.6f, 0.5f);

        switch (Shot)
        {
            case "fixed":
                return (FixedAt, FixedLook);

            case "follow":
                if (Subject == null) goto case "wide";
                {
                    Vector3 at = Subject.GlobalPosition;
                    float size = SubjectSize();
                    // Written negated so a size of 0 (nothing visible on the subject) takes the
                    // small-subject path.
                    if (!(size > 4.5f))
                    {
                        // A small subject: a quarter of the way toward the middle, looked at
                        // from whichever side is clear of trees and obstacles.
                        Vector3 mid = at.Lerp(centre, 0.25f) + Vector3.Up * 0.8f;
                        Vector3 dir = ClearDirection(mid, sway * 0.6f, 12.5f, true);
                        return (mid + dir * 12.5f + Vector3.Up * 5.5f, mid);
                    }
                    // A big one: from across the middle of the scene, looking back at it.
                    Vector3 ahead = new Vector3(at.X - centre.X, 0, at.Z - centre.Z);
                    // A subject standing on the middle gives no direction to look across, so a
                    // fixed one is used.
                    Vector3 toward = ahead.LengthSquared() > 0.01f ? ahead.Normalized()
                        : Vector3.Forward;
                    var side = new Vector3(-toward.Z, 0, toward.X) * (sway * 6f);
                    Vector3 f = centre - toward * 9f + side + Vector3.Up * 9f;
                    // Pull back until the whole of it fits.
                    float need = size * 1.7f;
                    if (f.DistanceTo(at) < need)
                    {
                        // Slides out along the same line until the distance is 1.7 times the
                        // footprint. A footprint of 6 gives a minimum of 10.2.
                        f = at + (f - at).Normalized() * need;
                    }
                    return (f, at.Lerp(centre, 0.15f) + Vector3.Up * 1.5f);
                }

            case "two":
                // BOTH of them in one frame, seen from the side of the line between them.
                if (Subject == null || With == null || !GodotObject.IsInstanceValid(With))
                    goto case "wide";
                {
                    Vector3 a = Subject.GlobalPosition, b = With.GlobalPosition;
                    Vector3 pairAt = (a + b) / 2f + Vector3.Up * 1f;
                    // Keeps the aim point at least 0.9 up even when both figures stand low.
                    pairAt.Y = Mathf.Max(pairAt.Y, 0.9f);
                    var dxz = new Vector3(b.X - a.X, 0, b.Z - a.Z);
                    float half = dxz.Length();
                    var pairSide = half > 0.01f ? new Vector3(-dxz.Z, 0, dxz.X) / half
                        : Vector3.Back;
                    // Always the same side of the pair, whichever way round they stand.
                    if (pairSide.Z < 0f) pairSide = -pairSide;
                    float yaw = Mathf.Atan2(pairSide.X, pairSide.Z) + sway * 0.25f;
                    // Grows with their separation but never under 6.5. Two figures 4 apart give 4
                    // * 1.7 + 3 = 9.8, and anything under about 2 apart gives 6.5.
                    float pairDist = Mathf.Max(6.5f, half * 1.7f + 3f);
                    Vector3 pairDir = ClearDirection(pairAt, yaw, pairDist, canopies: true);
                    return (pairAt + pairDir * pairDist
                        + Vector3.Up * (pairDist * 0.3f), pairAt);
                }

            case "close":
                if (Subject != null)
                {
                    Vector3 at = Subject.GlobalPosition;
                    at.Y += 1f;
                    float yaw = sway * 0.4f;
                    // FACING him: in front of his body, a touch off to one side.
                    var actor = Subject as Actor;
                    if (actor != null)
                    {
                        Vector3 fw = actor.FacingWorld;
                        // Clive's model faces along its local -X.
                        if (actor.Id == "clive") fw = actor.GlobalTransform.Basis * Vector3.Left;
                        yaw = Mathf.LerpAngle(
                            Mathf.Atan2(fw.X, fw.Z), yaw, 0.3f);
                    }
                    // Hold the chosen position for the whole setup and only pick again when
                    // the subject moves or the view gets blocked, so the close settles.
                    if (!closeOk || closeFor.DistanceTo(at) > 1.5f
                        || !YawClear(at, closeYaw, closeDist, closeCanopies))
                    {
                        // Farther and clear of canopies first, then nearer, then nearer
                        // still with only the obstacles counted.
                        closeOk = true;
                        closeFor = at;
                        if (FindYaw(at, yaw, 6.2f, true, out closeYaw))
                        { closeDist = 6.2f; closeCanopies = true; }
                        else if (FindYaw(at, yaw, 5.2f, true, out closeYaw))
                        { closeDist = 5.2f; closeCanopies = true; }
                        else if (FindYaw(at, yaw, 4.8f, false, out closeYaw))
                        { closeDist = 4.8f; closeCanopies = false; }
                        else { closeYaw = yaw; closeDist = 4.8f; closeCanopies = false; }
                    }
                    var dir = new Vector3(Mathf.Sin(closeYaw), 0, Mathf.Cos(closeYaw));
                    return (at + dir * closeDist
                        + Vector3.Up * Mathf.Max(closeDist * 0.37f, 1.8f), at);
                }
                goto case "wide";

            case "wide":
            default:
            {
                // Out over the lagoon, resting partway between the middle of the scene
                // and Frank.
                Vector3 desired = centre;
                if (Frank != null && Frank.Visible)
                {
                    Vector3 fr = Frank.GlobalPosition;
                    fr.Y = desired.Y;
                    desired = desired.Lerp(fr, 0.4f);
                }
                // The point it's aimed AT slides slowly after him, so the whole shot
                // doesn't crawl as he walks.
                wideFocus = wideFocus == Vector3.Zero ? desired
                    : wideFocus.Lerp(desired, 0.01f);

                if (Frank != null && Frank.Visible)
                {
                    // Keep a clear line to HIM: if the current offset and height don't see
                    // him, try heights first, then offsets, and take the first that does.
                    Vector3 aim = Frank.GlobalPosition + Vector3.Up * 1f;
                    if (!Sees(CamAt(wideOff, wideUp), aim))
                    {
                        bool found = false;
                        // Heights are tried in order (the default first, then higher, then lower),
                        // and offsets swing out on both sides for each height. If no pair sees
                        // him, the previous offset and height stay.
                        foreach (float up in new[] { 8.8f, 11.5f, 14.5f, 6f, 4.5f })
                        {
                            foreach (float off in new[] { 0f, 0.3f, -0.3f, 0.6f, -0.6f,
                                    0.9f, -0.9f, 1.2f, -1.2f, 1.6f, -1.6f,
                                    2f, -2f, 2.5f, -2.5f })
                                if (Sees(CamAt(off, up), aim)) { wideOff = off; wideUp = up; found = true; break; }
                            if (found) break;
                        }
                    }
                }
                else { wideOff = 0f; wideUp = 8.8f; }
                // Ease the offset and the height, so a new choice glides instead of snapping.
                float k = 1f - Mathf.Exp(-frameDt * 1.2f);
                wideOffNow = Mathf.Lerp(wideOffNow, wideOff, k);
                wideUpNow = Mathf.Lerp(wideUpNow, wideUp, k);
                var d = new Vector3(Mathf.Sin(sway + wideOffNow), 0,
                                    Mathf.Cos(sway + wideOffNow));
                return (wideFocus + d * 19f + Vector3.Up * wideUpNow,
                        wideFocus + new Vector3(0, -0.5f, -1f));
            }
        }
    }

    /// <summary>Whether the line between two points is clear, treating faded canopies
    /// as see-through.</summary>
    public bool Sees(Vector3 from, Vector3 to) => Line(from, to, seeFaded: true);

    /// <summary>The line WITHOUT the fade forgiving it: what the camera has to clear
    /// before it puts a fade up. The fade helps the viewer see through canopy; it must
    /// not count the canopy as cleared.</summary>
    public bool SeesPlain(Vector3 from, Vector3 to) => Line(from, to, seeFaded: false);
    bool Line(Vector3 from, Vector3 to, bool seeFaded)
    {
        if (Island == null) return true;
        // Samples skip the start point and stop before 93% of the way. That means whatever stands
        // at the target itself never blocks the line.
        for (int i = 1; i < 24; i++)
        {
            float a = i / 24f;
            if (a > 0.93f) break;
            var p = from.Lerp(to, a); var p2 = new Vector2(p.X, p.Z);
            for (int j = 0; j < Island.Canopies.Count; j++)
            {
                var (c, r) = Island.Canopies[j];
                if (seeFaded && Faded(j)) continue; // faded out: seen through
                // Canopies only count between heights 2.5 and 9; a line passing under or over the
                // leaves is clear.
                if (p.Y > 2.5f && p.Y < 9f
                    && p2.DistanceTo(new Vector2(c.X, c.Z)) < r)
                    return false;
            }
            // Obstacles block anywhere below height 7, with a 0.2 margin on their radius.
            foreach (var (c, r) in Island.Obstacles)
                if (p.Y < 7f && p2.DistanceTo(new Vector2(c.X, c.Z)) < r + 0.2f)
                    return false;
        }
        return true;
    }

    /// <summary>Whether the ground line from the subject out along a yaw, for the given
    /// distance, keeps clear of the obstacles (and, if asked, the canopies).</summary>
    bool YawClear(Vector3 subject, float yaw, float dist, bool canopies)
    {
        if (Island == null) return true;
        var s2 = new Vector2(subject.X, subject.Z);
        var p2 = s2 + new Vector2(Mathf.Sin(yaw), Mathf.Cos(yaw)) * dist;
        IEnumerable<(Vector3 c, float r)> things =
            canopies ? Island.Obstacles.Concat(Island.Canopies) : Island.Obstacles;
        foreach (var (c, r) in things)
        {
            var c2 = new Vector2(c.X, c.Z); var ab = p2 - s2;
            // u is how far along the camera line the obstacle's nearest point lies, from 0 at the
            // subject to 1 at the camera.
            float u = Mathf.Clamp((c2 - s2).Dot(ab) / ab.LengthSquared(), 0f, 1f);
            // Whatever stands right at the subject isn't between it and the camera.
            if (u <= 0.08f) continue;
            // A 0.9 margin keeps the line well off the edge of each obstacle, not just outside it.
            if ((s2 + ab * u).DistanceTo(c2) < r + 0.9f) return false;
        }
        return true;
    }

    /// <summary>The first yaw off-axis from preferred that KEEPS the subject clear,
    /// not just the first from a sweep that returns a hit anyway.</summary>
    bool FindYaw(Vector3 subject, float preferred, float dist, bool canopies, out float yaw)
    {
        // Tries the preferred yaw first, then alternates either side in 0.35-radian steps out to
        // about half a turn.
        foreach (float off in new[] { 0f, 0.35f, -0.35f, 0.7f, -0.7f, 1.05f, -1.05f,
                1.4f, -1.4f, 1.75f, -1.75f, 2.1f, -2.1f, 2.6f, -2.6f, 3.1f })
            if (YawClear(subject, preferred + off, dist, canopies))
            { yaw = preferred + off; return true; }
        yaw = preferred; return false;
    }

    /// <summary>Remembered across frames, so a clear direction is kept while it stays clear.</summary>
    bool haveClear;
    float clearYaw;
    bool closeOk, closeCanopies;
    float closeYaw, closeDist;      // the settled view for the close shot
    Vector3 closeFor;

    /// <summary>Scan outward from preferred for a direction whose ground is clear,
    /// sticking with the previous answer while it still is.</summary>
    Vector3 ClearDirection(Vector3 subject, float preferred, float dist, bool canopies = false)
    {
        Vector3 D(float yaw) => new Vector3(Mathf.Sin(yaw), 0, Mathf.Cos(yaw));
        // Stick with the last clear direction while it still is.
        if (haveClear && YawClear(subject, clearYaw, dist, canopies)) return D(clearYaw);
        // Then the preferred direction, then further and further around it.
        haveClear = FindYaw(subject, preferred, dist, canopies, out var yaw);
        if (haveClear) clearYaw = yaw;
        return D(yaw);
    }

    /// <summary>Place the camera where the show says NOW, once, so the first rendered
    /// frame is the right shot instead of easing into it from Godot's origin.</summary>
    public void Snap() { wideOffNow = wideOff; wideUpNow = wideUp; (pos, look) = Want(); wideOffNow = wideOff; wideUpNow = wideUp; (pos, look) = Want(); Cam.GlobalPosition = pos; Cam.LookAt(look); }

    public override void _Process(double delta)
    {
        using var _prof = Prof.Time("Camera");
        float dt = (float)delta; t += dt;
        frameDt = dt;
        var (at, aim) = Want();
        WantPos = at;
        if (cutNext)
        {
            cutNext = false;
            // Only a jump of more than 7 is a cut; a nearby new shot still eases.
            if (at.DistanceTo(pos) > 7f) { pos = at; look = aim; }
        }
        // At 60 frames a second k is about 0.023. The aim eases 1.3 times faster than the
        // position, so the view turns before it travels.
        float k = 1f - Mathf.Exp(-dt * 1.4f);
        pos = pos.Lerp(at, k); look = look.Lerp(aim, k * 1.3f);
        // Easing through a crown toward a place outside it: cut straight there instead.
        if (InCrown(pos) && !InCrown(at)) { pos = at; look = aim; CrownCuts++; }
        // A subject shot keeps a minimum distance from its subject.
        if (Shot is "close" or "follow" or "two" && Subject != null
            && GodotObject.IsInstanceValid(Subject))
        {
            Vector3 sj = Subject.GlobalPosition + Vector3.Up;
            if (pos.DistanceTo(sj) < MinDistance)
            {
                // Pull back in the same direction with the pitch held between limits;
                // when the camera sits on the subject, use the wanted position instead.
                Vector3 d = pos - sj;
                if (d.LengthSquared() < 0.01f) d = at - sj;
                Vector3 f = d; f.Y = 0;
                if (f.Length() < 0.2f)
                {
                    f = at - sj; f.Y = 0;
                }
                if (f.Length() < 0.2f) f = Vector3.Back;
                // Pitch is held so the height above the subject is 30% to 60% of the distance. At
                // distance 4 that means a height between 1.2 and 2.4.
                float hAbs = Mathf.Clamp(d.Y, 0.3f * d.Length(), 0.6f * d.Length());
                // The result is re-normalised and scaled to exactly MinDistance from the point 1
                // above the subject.
                pos = sj + (f.Normalized() * Mathf.Sqrt(Mathf.Max(0.01f, d.LengthSquared() - hAbs * hAbs))
                    + Vector3.Up * hAbs).Normalized() * MinDistance;
            }
        }
        // Only the placed camera is pushed out of crowns; pos keeps easing from its own value.
        Cam.GlobalPosition = OutOfCrowns(pos);
        Cam.LookAt(look);
        // Measure the PLACED camera, right after it moved.
        Frames++;
        if (InCrown(Cam.GlobalPosition)) CrownFrames++;
        FadeCrowns((float)delta);
    }

    /// <summary>Whether a point is inside a canopy's own footprint and at crown height:
    /// a camera there is INSIDE the leaves.</summary>
    bool InCrown(Vector3 p)
    {
        // 0.8 of the radius here, against 0.85 in OutOfCrowns, so a pushed-out point never still
        // counts as inside.
        if (Island == null || p.Y < 2.5f || p.Y > 9f) return false;
        foreach (var (c, r) in Island.Canopies)
            if (new Vector2(p.X - c.X, p.Z - c.Z).Length() < r * 0.8f) return true;
        return false;
    }

    /// <summary>Push a camera position out of any canopy it lands inside, to the edge
    /// of that crown on its own side.</summary>
    Vector3 OutOfCrowns(Vector3 p)
    {
        if (Island == null || p.Y < 2.5f || p.Y > 9f) return p;
        // One pass isn't always enough: pushing out of one crown can land in another.
        // Do it again until nothing is in anything.
        for (int pass = 0; pass < 3; pass++)
        {
            bool clear = true;
            foreach (var (c, r) in Island.Canopies)
            {
                var dv = new Vector3(p.X - c.X, 0, p.Z - c.Z);
                float min = r * 0.85f;
                if (dv.Length() >= min) continue;
                if (dv.Length() < 0.01f)
                {
                    // Sitting on a crown's centre gives no direction, so push away from the look
                    // point instead.
                    dv = p - look; dv.Y = 0;
                }
                if (dv.Length() < 0.01f) dv = Vector3.Back;
                dv = dv.Normalized() * min;
                p = new Vector3(c.X + dv.X, p.Y, c.Z + dv.Z);
                clear = false;
            }
            if (clear) return p;
        }
        // Still inside after the pushes: go up over the crowns.
        if (!InCrown(p)) return p;
        // Just above the 9 band that canopies occupy.
        p.Y = 9.2f;
        return p;
    }

    // How see-through each canopy is, per frame: eased, so leaves thin out over time.
    float[] crownFade = Array.Empty<float>();

    /// <summary>Fade out the canopies that stand between the camera and whoever is
    /// being shown, and bring the others back.</summary>
    void FadeCrowns(float dt)
    {
        // CanopyPalms is indexed in step with Canopies; the fade array is sized by Canopies and
        // resized whenever that count changes.
        if (Island == null || Island.CanopyPalms.Count == 0) return;
        if (crownFade.Length != Island.Canopies.Count)
            crownFade = new float[Island.Canopies.Count];
        // A close or follow judges against its subject; everything else against Frank.
        Node3D who = (Shot is "close" or "follow") && Subject != null && GodotObject.IsInstanceValid(Subject)
            ? Subject : Frank;
        for (int i = 0; i < crownFade.Length; i++)
        {
            bool blocked = false;
            if (who != null && who.Visible)
            {
                var (c, r) = Island.Canopies[i];
                var aim = who.GlobalPosition + Vector3.Up;
                // Same 24-step sampling as Line, but against this one canopy only.
                for (int k = 1; k < 24 && !blocked; k++)
                {
                    var p = Cam.GlobalPosition.Lerp(aim, k / 24f);
                    if (p.Y > 2.5f && p.Y < 9f
                        && new Vector2(p.X - c.X, p.Z - c.Z).Length() < r) blocked = true;
                }
            }
            // Fading at 1.5 per second, a blocking canopy passes the 0.4 that Faded needs after
            // about 0.27 seconds.
            float want = blocked ? 0.7f : 0f;
            crownFade[i] = Mathf.MoveToward(crownFade[i], want, dt * 1.5f);
            SetFade(Island.CanopyPalms[i], crownFade[i]);
        }
    }
    /// <summary>Whether a canopy is faded far enough to count as seen through.</summary>
    public bool Faded(int i) => i < crownFade.Length && crownFade[i] > 0.4f;

    static void SetFade(Node n, float a)
    {
        // Only write Transparency where it actually changes.
        if (n is GeometryInstance3D gi && !Mathf.IsEqualApprox(gi.Transparency, a))
            gi.Transparency = a;
        foreach (Node c in n.GetChildren()) SetFade(c, a);
    }
}
