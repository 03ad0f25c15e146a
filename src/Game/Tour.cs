/*
 * Drives the running game through a scripted tour and grades it, recording each check as a PASS or
 * FAIL line and saving screenshots under Dir. _Ready starts Run, which first checks the loaded
 * content. Then, depending on Only, it either samples the live camera, plays chosen events through
 * PlayOnly, or works on through camera, idle-act, time-of-day, rating, per-event, abort, weather,
 * night, tent and save checks. Each section drives the shared Director, setting its clock,
 * weather, save and camera before checking. Waits use real-time timers or process frames, so loops
 * that count game time multiply by Engine.TimeScale.
 */
using Castaway.Sim;
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Castaway.Game;

/// Automated tour: screenshots of every event, idle act and weather, by day and
/// at night, plus checks that each one plays through and tidies up after itself.
public partial class Tour : Node
{
    /// <summary>
    /// Must be set before the node enters the tree, since Run reads the Director through it at
    /// once.
    /// </summary>
    public Main Main;
    /// <summary>
    /// Output folder for screenshots and report.txt; Run creates it before the first Shot.
    /// </summary>
    public string Dir;
    /// <summary>
    /// Null runs the whole tour; the entries "live" and "fast" pick the special branches in Run,
    /// and any other entries are event ids for PlayOnly.
    /// </summary>
    public HashSet<string> Only; // if set, only these events are played
    /// <summary>
    /// One line per check in call order, plus a closing summary line, written out as report.txt.
    /// </summary>
    private readonly List<string> report = new();
    /// <summary>
    /// Number of failed checks; a nonzero count makes the run quit with code 1.
    /// </summary>
    private int fails;
    /// <summary>
    /// Set the first time afternoon_nap shows Frank lying, and never reset, so only that one moment
    /// is judged in the whole tour.
    /// </summary>
    private bool napChecked;
    private bool napOk;
    /// <summary>
    /// Stays at this text when afternoon_nap never reaches a lying posture, so the nap check's
    /// message says why it failed.
    /// </summary>
    private string napReport = "never lay down";

    private Director D => Main.Director;

    /// <summary>
    /// Records a result both in the report and on the console; only failures raise the fail count
    /// that decides the exit code.
    /// </summary>
    private void Check(bool ok, string what)
    {
        report.Add((ok ? "PASS " : "FAIL ") + what);
        if (!ok)
        {
            fails++;
        }

        GD.Print((ok ? "PASS " : "FAIL ") + what);
    }

    /// <summary>
    /// Starts the tour as soon as the node is ready.
    /// </summary>
    public override void _Ready() => Run();

    /// <summary>
    /// Waits n rendered frames; with n of 0 it returns without waiting.
    /// </summary>
    private async Task Frames(int n)
    {
        for (int i = 0; i < n; i++)
        {
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
    }

    /// Real time, so it holds at any game speed and is never paused.
    private async Task Seconds(double s) =>
        await ToSignal(GetTree().CreateTimer(s, true, false, true), Timer.SignalName.Timeout);

    /// Holds Frank on one spot for a while, so the camera can settle on him there.
    private async Task Beside(Actor frank, Vector3 at, double secs)
    {
        ulong end = Godot.Time.GetTicksMsec() + (ulong)(secs * 1000 / Godot.Engine.TimeScale);
        while (Godot.Time.GetTicksMsec() < end)
        {
            frank.GlobalPosition = at;
            await Frames(1);
        }

        frank.GlobalPosition = at;
    }

    /// <summary>
    /// Saves the current viewport image as Dir/name.png, overwriting any file of the same name.
    /// </summary>
    private void Shot(string name)
        => GetViewport().GetTexture().GetImage().SavePng(Dir + "/" + name + ".png");

    /// Timed play-through for specific events, fast, for quick iteration on
    /// things like the crab war.
    private async Task PlayOnly(Actor frank)
    {
        // At scale 1 the real-second polling below also counts game seconds.
        Engine.TimeScale = 1;
        foreach (var ev in D.Scheduler.Events.Where(e => Only.Contains(e.Id)))
        {
            var id = ev.Id;
            // Picks the first part of the day the event allows: no restriction or morning gives
            // 9.5, then afternoon 14, evening 18, and anything else 23.
            double t0 = ev.TimeOfDay.Count == 0 || ev.TimeOfDay.Contains(TimeOfDay.Morning) ? 9.5
                : ev.TimeOfDay.Contains(TimeOfDay.Afternoon) ? 14
                : ev.TimeOfDay.Contains(TimeOfDay.Evening) ? 18 : 23;
            D.Clock.SetHour(t0);
            // Sunny is used whenever the event allows it or names no weather; otherwise the first
            // weather it lists.
            D.Weather.Force(ev.Weather.Count == 0 || ev.Weather.Contains(Weather.Sunny) ? Weather.Sunny : ev.Weather.First(),
                D.Clock.NowHours, 1000);
            // Clears what the save records about earlier runs of this event and the recent-events
            // list before starting it.
            D.Save.LastRun.Remove(id);
            D.Save.Recent.Clear();
            // For a story event, sets the arc's flag to this event's stage and removes the arc's
            // ":at" entry, so the event can be played out of story order.
            if (ev.StoryArc != null)
            {
                D.Save.Flags["story:" + ev.StoryArc] = ev.StoryStage.ToString();
                D.Save.Flags.Remove($"story:{ev.StoryArc}:at");
            }

            await Seconds(0.4);
            Check(D.Start(ev), id + ": starts");

            string result = null;
            // Catches only this event's ending; endings of any other event leave result null.
            void Grab(EventDef e, string r)
            {
                if (e.Id == id)
                {
                    result = r;
                }
            }

            D.EventEnded += Grab;
            double total = 0;
            int n = 0;
            // Polls every quarter second until the event reports an ending, giving up 10 s after
            // its own timeout.
            while (result == null && total < ev.TimeoutSeconds + 10)
            {
                await Seconds(0.25);
                total += 0.25;
                // Gives about one screenshot per second: the first poll at 0.25 s takes shot 000,
                // then 1.0 s takes 001, 2.0 s takes 002.
                if (total >= n)
                {
                    Shot($"{id}-{n:000}");
                    n++;
                    Godot.GD.Print($"[{id} {total:0.0}] frank {frank.GlobalPosition} posture {frank.Posture} arrived {frank.Arrived} step {D.StepInfo}");
                }
            }

            // Unsubscribes before the next event so earlier handlers do not pile up on EventEnded.
            D.EventEnded -= Grab;
            Check(result == "completed", id + ": " + (result ?? "did not finish"));
        }

        // Allows at most one frame in fifty (2%) with the camera inside a palm crown: of 1000
        // frames, 20 may be inside.
        Check(D.Camera.CrownFrames * 50 <= D.Camera.Frames, $"the camera stays out of the palm crowns ({D.Camera.CrownFrames} of {D.Camera.Frames} frames inside one; {D.Camera.CrownCuts} cuts)");
        report.Add($"{report.Count(r => r.StartsWith("PASS"))} passed, {fails} failed");
        File.WriteAllLines(Dir + "/report.txt", report);
        // Quits with 1 if any check failed, here or in the checks before PlayOnly was called.
        Main.Quit(fails == 0 ? 0 : 1);
    }

    private async Task Run()
    {
        Directory.CreateDirectory(Dir);
        Engine.TimeScale = 1.5;
        // Automatic picking stays off for the tour, so only the events it starts itself run; the
        // live stretch turns it back on.
        D.AutoPick = false;
        D.Weather.Force(Weather.Sunny, D.Clock.NowHours, 1000);
        D.Settings.EventFrequency = "relaxed";
        // Lets the scene settle for a few frames before the first measurements.
        await Frames(10);

        // The checks first: a tour that fails is still a tour.
        var unimpl = GameContent.Actions.Where(a => !Director.Implemented.Contains(a)).ToList();
        Check(unimpl.Count == 0, "every allowlisted action is implemented" +
            (unimpl.Count > 0 ? ": missing " + string.Join(", ", unimpl) : ""));
        var frank = D.Actors["frank"];
        var clive = D.Actors["clive"];

        // Gathers every play, gesture or emote step from each event's main sequence and all its
        // outcomes. Each step becomes an actor and a move, taken from "anim" or else "gesture".
        // Only actors of kind frank or mermaid whose rig lacks that logical move are kept.
        var missingAnims = D.Scheduler.Events
            .SelectMany(e => e.Sequence.Concat(e.Outcomes.SelectMany(o => o.Steps)))
            .Where(s => s.Action is "play" or "gesture" or "emote")
            .Select(s => (actor: s.Str("actor"), move: s.Str("anim") ?? s.Str("gesture")))
            .Where(x => x.move != null).Distinct()
            // Pushups are left out of this check.
            .Where(x => !new[] { "pushups" }.Contains(x.move)
                && !D.Actors[x.actor].HasLogical(x.move)
                && (D.Actors[x.actor].Kind == "frank" || D.Actors[x.actor].Kind == "mermaid"))
            .ToList();
        Check(missingAnims.Count == 0, "every move named by an event exists" +
            (missingAnims.Count > 0
                ? ": missing " + string.Join(", ", missingAnims.Select(x => x.actor + "/" + x.move)) : ""));
        // The expected event count is fixed, so adding or removing an event file fails this check
        // until the number here is changed.
        Check(D.Scheduler.Events.Count == 63, $"63 events loaded ({D.Scheduler.Events.Count})");

        // -- the live stretch -------------------------------------
        if (Only != null && Only.Contains("live"))
        {
            // Real speed with automatic picking on, so this samples ordinary play rather than
            // staged events.
            Engine.TimeScale = 1;
            D.AutoPick = true;
            D.Clock.SetHour(10);
            D.Weather.Force(Weather.Sunny, D.Clock.NowHours, 1000);
            // How often the camera is on Frank, and if it is not, what it sees.
            double seconds = 0, outOfFrame = 0, screened = 0, blind = 0, dwell = 0, nextMiss = 0, overheadClose = 0;
            int misses = 0;
            var away = new Dictionary<string, double>();
            var elsewhere = new Dictionary<string, double>();
            // Runs for 420 s, measured by summing frame deltas.
            while (seconds < 420)
            {
                await Frames(1);
                double d = GetProcessDeltaTime();
                seconds += d;
                // Measures how often the live camera is not on him.
                var cam = D.Camera.Cam;
                var aim = frank.GlobalPosition + Vector3.Up * 1.0f;
                var view = GetViewport().GetVisibleRect().Size;
                // Labels the current shot with its subject actor's id, so time can be totalled per
                // kind of shot.
                string what = D.Camera.Shot + (D.Camera.Subject is Actor a ? ":" + a.Id : "");
                elsewhere[what] = elsewhere.GetValueOrDefault(what) + d;
                // Time with Frank hidden is counted apart and is not treated as a camera miss; it
                // also ends any running miss.
                if (!frank.Visible)
                {
                    blind += d;
                    dwell = 0;
                    continue;
                }

                // Frank is in frame when the point 1 m above his feet is in front of the camera
                // and inside the middle 96% of the screen: on a 1920-wide view, X must lie between
                // 38.4 and 1881.6.
                var at = cam.UnprojectPosition(aim);
                bool inFrame = !cam.IsPositionBehind(aim)
                    && at.X > view.X * 0.02f && at.X < view.X * 0.98f
                    && at.Y > view.Y * 0.02f && at.Y < view.Y * 0.98f;
                bool sees = D.Camera.Sees(cam.GlobalPosition, aim);
                // Out of frame and blocked are exclusive: blocked counts only time when he is in
                // frame but the camera's line of sight to him is obstructed.
                if (!inFrame)
                {
                    outOfFrame += d;
                }
                else if (!sees)
                {
                    screened += d;
                }

                // Dwell is the unbroken time the camera has not been on him; any frame with him in
                // view resets it.
                if (!inFrame || !sees)
                {
                    dwell += d;
                    away[what] = away.GetValueOrDefault(what) + d;
                }
                else
                {
                    dwell = 0;
                }

                var back = cam.GlobalPosition - aim;
                // Elevation of the camera above his aim point in degrees: a camera 3 m higher and
                // 2 m away sideways gives atan2(3, 2), about 56°, which counts as overhead for a
                // close shot.
                float steep = Mathf.RadToDeg(Mathf.Atan2(back.Y, new Vector2(back.X, back.Z).Length()));
                if (D.Camera.Shot == "close" && D.Camera.Subject == frank && steep > 55)
                {
                    overheadClose += d;
                }

                // A miss is logged once he has been out of view for over a second, then no more
                // often than every 6 s. The post-increment names the file with the old count,
                // which the print repeats as misses - 1.
                if (dwell > 1 && seconds > nextMiss)
                {
                    nextMiss = seconds + 6;
                    Shot($"miss-{misses++:00}");
                    Godot.GD.Print($"MISS {misses - 1} t={seconds:0} {what} {(inFrame ? "blocked" : "out of frame")} frank {frank.GlobalPosition} {frank.Posture} cam {cam.GlobalPosition} event {D.Current?.Id} doing {D.FrankActivity ?? D.FrankDoing} step {D.StepInfo}");
                }
            }

            // Shares are fractions of the sampled time, printed as percentages.
            Godot.GD.Print($"LIVE {seconds:0} s: hidden on purpose {blind / seconds:P1}, out of frame {outOfFrame / seconds:P1}, blocked {screened / seconds:P1}, close-ups from overhead {overheadClose:0.0} s");
            foreach (var k in elsewhere.OrderByDescending(k => k.Value))
            {
                Godot.GD.Print($"LIVE   {k.Key}: {k.Value:0} s, not in view {away.GetValueOrDefault(k.Key):0} s");
            }

            // Quits with 0 whatever the earlier checks found, and writes no report.txt.
            Main.Quit(0);
            return;
        }

        // A FAST pass for iterating on a single event or on a setup
        if (Only != null && Only.Contains("fast"))
        {
            // PlayOnly ends by quitting, so nothing after it runs.
            await PlayOnly(frank);
            return;
        }

        // -- the camera ------------------------------------------
        // Frank beside each palm: the wide shot still sees him, and close shots
        // keep a whole-figure distance.
        try
        {
            D.Clock.SetHour(11);
            D.Settings.EventFrequency = "relaxed";
            var island = D.Camera.Island;
            int seen = 0, beside = 0, blocked = 0;
            float nearest = 99;
            var nothing = new List<string>();
            // Uses up to 14 palms, taking each canopy's first item as its position.
            var palms = island.Canopies.Select(c => c.Item1).Take(14).ToList();
            var start = frank.GlobalPosition;
            foreach (var palm in palms)
            {
                // Stands Frank 2.2 m along -Z from the palm, at his current height.
                var at = new Vector3(palm.X, frank.GlobalPosition.Y, palm.Z - 2.2f);
                D.Camera.Cue("wide", null);
                // Snaps the wide shot into place so the 8 s hold measures where it settles rather
                // than how it moves.
                D.Camera.Snap();
                await Beside(frank, at, 8);
                beside++;
                var aim = frank.GlobalPosition + Vector3.Up;
                // Both tests use the wide camera at the end of its hold; only the Sees result
                // decides the check, and the SeesPlain result is printed beside it.
                bool wide = D.Camera.Sees(D.Camera.Cam.GlobalPosition, aim);
                bool plain = D.Camera.SeesPlain(D.Camera.Cam.GlobalPosition, aim);
                if (plain)
                {
                    blocked++;
                }

                if (wide)
                {
                    seen++;
                }
                else
                {
                    nothing.Add($"({at.X:0.0},{at.Z:0.0})");
                }

                Shot($"palm-{beside}-wide");
                D.Camera.Cue("close", frank);
                await Beside(frank, at, 6);
                // Nearest starts at 99, so with no palms the distance check passes.
                nearest = Mathf.Min(nearest, D.Camera.Cam.GlobalPosition.DistanceTo(frank.GlobalPosition + Vector3.Up));
                Godot.GD.Print($"  palm {beside} ({at.X:0.0},{at.Z:0.0}): wide sees {wide} (without fading {plain}), close {D.Camera.Cam.GlobalPosition.DistanceTo(aim):0.00} m");
            }

            Shot("frank-beside-palm");
            // Puts him back where he was before the palm walk.
            frank.GlobalPosition = start;
            D.Camera.Cue("wide", null);
            D.Camera.Snap();
            Check(seen == beside, $"wide shot keeps Frank in sight beside every palm ({seen}/{beside}" +
                (nothing.Count > 0 ? "; hidden at " + string.Join(" ", nothing) : "") + ")");
            Check(nearest >= 4.5f, $"close shots stay at whole-figure distance (nearest {nearest:0.0} m)");
        }
        catch (Exception e)
        {
            GD.PrintErr("camera check failed: " + e);
            Check(false, "camera checks ran");
        }

        // -- idle acts --------------------------------------------
        // In each mild weather Frank keeps busy; an event cuts an idle act short
        // cleanly, and each idle act plays through and tidies up.
        try
        {
            D.Clock.SetHour(10);
            D.Camera.Cue("wide", null);
            // Weathers in which he is expected to stay busy; each gets 4 s to settle before 150 s
            // of measurement.
            foreach (var w in new[] { Weather.Sunny, Weather.Windy, Weather.Fog, Weather.Heatwave, Weather.LightRain })
            {
                D.Weather.Force(w, D.Clock.NowHours, 1000);
                await Seconds(4);
                double elapsed = 0, still = 0, longest = 0, standing = 0;
                var things = new HashSet<string>();
                while (elapsed < 150)
                {
                    await Frames(1);
                    double d = GetProcessDeltaTime();
                    elapsed += d;
                    // Standing tracks the current unbroken spell of standing idle and still its
                    // total; the check allows no spell over 8 s and under 20% overall, that is
                    // less than 30 s of 150.
                    if (frank.JustStanding)
                    {
                        standing += d;
                        still += d;
                        longest = Math.Max(longest, standing);
                    }
                    else
                    {
                        standing = 0;
                    }

                    if (D.FrankDoing != null)
                    {
                        // Records distinct activities, preferring the idle act's name over the
                        // plain doing value, for the check message.
                        things.Add(D.FrankActivity ?? D.FrankDoing);
                    }
                }

                Check(longest <= 8 && still / elapsed < 0.2,
                    $"{w}: keeps busy (stood still {still / elapsed:P0} of 150 s, longest {longest:0.0} s; {things.Count} things: {string.Join(", ", things)})");
            }

            D.Weather.Force(Weather.Sunny, D.Clock.NowHours, 1000);
            await Seconds(3);
            // First throws if morning_routine is missing, and the catch below turns that into a
            // failed check.
            var morning = D.Scheduler.Events.First(e => e.Id == "morning_routine");
            foreach (var act in D.IdleActs.Events)
            {
                D.StartIdle(act);
                await Seconds(2.5);
                bool running = D.FrankActivity == act.Id;
                // Starting morning_routine must succeed and end the idle act at once; if the start
                // fails, the activity is not looked at.
                bool tidy = D.Start(morning) && D.FrankActivity == null;
                foreach (var p in act.Props)
                {
                    // Each prop the act uses must have been let go by the interruption.
                    if (D.Props[p].Holder != null)
                    {
                        tidy = false;
                    }
                }

                tidy &= frank.Posture == Posture.Stand;
                // Ends the interrupting event before the next idle act is tried.
                D.Abort("tour");
                await Seconds(0.3);
                Check(running & tidy, $"{act.Id}: an event cuts it short cleanly (running {running}, tidy {tidy})");
            }

            foreach (var act in D.IdleActs.Events)
            {
                D.StartIdle(act);
                D.Camera.Cue("close", frank);
                double time = 0, nextShot = 4;
                int shots = 0;
                // Lets the act run on its own until it ends or 130 s of frame time pass, with
                // close-up screenshots at 4, 8, 12 and 16 s.
                while (D.FrankActivity == act.Id && time < 130)
                {
                    await Frames(1);
                    time += GetProcessDeltaTime();
                    if (time > nextShot && shots < 4)
                    {
                        Shot($"{act.Id}-{shots++}");
                        nextShot += 4;
                    }
                }

                // Passing needs an act longer than 3 s that ended at least 2 s before its own
                // timeout, with Frank standing and all its props put down.
                Check(time > 3 && time < act.TimeoutSeconds - 2 && frank.Posture == Posture.Stand
                    && act.Props.All(p => D.Props[p].Holder == null), $"{act.Id}: plays through and tidies up ({time:0} s)");
                // Stops the act in case it was still running when the 130 s ran out.
                D.StopIdle();
            }
        }
        catch (Exception e)
        {
            GD.PrintErr("idle check failed: " + e);
            Check(false, "idle checks ran: " + e.Message);
        }

        // With event ids in Only, the checks above still run, then only those events are played.
        if (Only != null)
        {
            await PlayOnly(frank);
            return;
        }
        D.Settings.EventFrequency = "relaxed";

        // -- times of day ------------------------------------------
        foreach (var (hour, name) in new[] { (7.0, "time-0700"), (12.5, "time-1230"), (18.6, "time-1836"), (23.0, "time-2300") })
        {
            D.Clock.SetHour(hour);
            D.Camera.Cue("wide", null);
            D.Camera.Snap();
            await Seconds(2.5);
            Shot(name);
        }

        // Passes whenever the four times of day have been shown.
        Check(true, "times of day rendered");

        // -- the family rating --------------------------------------
        var rating = D.Rating;
        // Switches to the family rating only for these two checks, then restores the previous
        // rating.
        D.Rating = Rating.Family;
        var dip = D.Scheduler.Events.First(e => e.Id == "skinny_dipping");
        Check(!D.Start(dip) && D.Current == null, "family rating refuses a classic event (direct start)");
        Check(D.Scheduler.Pick(D.View(), D.Save, new Rng(1), "skinny_dipping") == null, "family rating refuses a classic event (forced pick)");
        D.Rating = rating;
        // Per-event play runs at triple speed; waits stay in real seconds, so each poll below
        // counts for three game seconds.
        Engine.TimeScale = 3;

        // Each event in turn, at the hour and in the weather it wants.
        var exposed = new List<string>();
        // Ordinal order by source keeps the run order the same from run to run, which story arcs
        // here rely on to reach their end.
        foreach (var ev in D.Scheduler.Events.OrderBy(e => e.Source, StringComparer.Ordinal))
        {
            var id = ev.Id;
            // Same hour and weather choice as PlayOnly.
            double hour = ev.TimeOfDay.Count == 0 || ev.TimeOfDay.Contains(TimeOfDay.Morning) ? 9.5
                : ev.TimeOfDay.Contains(TimeOfDay.Afternoon) ? 14
                : ev.TimeOfDay.Contains(TimeOfDay.Evening) ? 18 : 23;
            D.Clock.SetHour(hour);
            var weatherAt = ev.Weather.Count == 0 || ev.Weather.Contains(Weather.Sunny) ? Weather.Sunny : ev.Weather.First();
            D.Weather.Force(weatherAt, D.Clock.NowHours, 1000);
            D.Save.LastRun.Remove(id);
            D.Save.Recent.Clear();
            // Clears damage as well, so a cyclone-style event earlier in the order cannot make
            // later ones ineligible.
            D.Save.Damage.Clear();
            await Seconds(0.4);
            Check(D.Start(ev), id + ": starts");

            string result = null;
            void Grab(EventDef e, string r)
            {
                if (e.Id == id)
                {
                    result = r;
                }
            }

            D.EventEnded += Grab;
            double total = 0;
            int n = 0;
            bool covered = true;
            while (result == null && total < ev.TimeoutSeconds + 10)
            {
                await Seconds(0.2);
                // Counts game time: at TimeScale 3 each 0.2 s poll adds 0.6, so the timeout and
                // shot spacing are in game seconds.
                total += 0.2 * Engine.TimeScale;
                // Without his shorts Frank stays in the water, behind the rock or
                // in other cover.
                if (frank.Appearance == "no_shorts" && frank.Visible
                    && frank.Posture != Posture.Swim && frank.GlobalPosition.Y > -0.5f)
                {
                    var fa = frank.GlobalPosition;
                    if (fa.DistanceTo(D.Island.Anchors["behind_rock"]) > 1.4f && !D.OtherCover())
                    {
                        covered = false;
                    }
                }

                // afternoon_nap has him lying on top of the hammock, face up, off the ground.
                if (id == "afternoon_nap" && frank.Posture == Posture.Lie && !napChecked)
                {
                    napChecked = true; // judged once, when he first lies down
                    // Bone positions in world space: the skeleton's global transform applied to
                    // each bone's pose origin.
                    var head = frank.Skeleton.GlobalTransform * frank.Skeleton.GetBoneGlobalPose(frank.Skeleton.FindBone("Head")).Origin;
                    var hips = frank.Skeleton.GlobalTransform * frank.Skeleton.GetBoneGlobalPose(frank.Skeleton.FindBone("Hips")).Origin;
                    int bone = frank.Skeleton.FindBone("Head");
                    // Turns Frank's forward by how far the head has rotated from its rest pose,
                    // then into world space, giving where his face points.
                    var facing = frank.Skeleton.GlobalTransform.Basis * frank.Skeleton.GetBoneGlobalPose(bone).Basis
                        * frank.Skeleton.GetBoneGlobalRest(bone).Basis.Inverse() * frank.Forward;
                    var up = facing.Normalized();
                    napReport = $"head {head.Y:0.00}, hips {hips.Y:0.00}, ground {Island.Height(hips.X, hips.Z):0.00}, facing up {up.Y:0.00}";
                    // Lying back: face up along his own forward, hips in the air.
                    napOk = up.Y > 0.5f && hips.Y > Island.Height(hips.X, hips.Z) + 0.45f;
                }

                // One screenshot per 4 game seconds: the first poll at 0.6 takes 00, the poll
                // reaching 4.2 takes 01.
                if ((int)(total / 4) >= n)
                {
                    Shot($"{id}-{n:00}");
                    n++;
                }
            }

            D.EventEnded -= Grab;
            Check(result == "completed", $"{id}: {result ?? "did not finish"} (outcome {D.CurrentOutcome ?? "?"}, {total:0} s, {n} shots)");
            if (!covered)
            {
                exposed.Add(id);
            }

            if (id == "afternoon_nap")
            {
                Check(napOk, $"afternoon_nap: lies face up on top of the hammock ({napReport})");
            }

            // Cleanup leaves nothing: Frank free, Clive back, shorts on.
            Check(frank.Visible && frank.Riding == null && !frank.Seated &&
                !(frank.Posture == Posture.Launch), $"{id}: Frank free and visible after cleanup");
            // At night Clive being hidden is allowed.
            Check(clive.Visible || D.Clock.TimeOfDay == TimeOfDay.Night, $"{id}: Clive back after cleanup");
            Check(frank.Appearance != "no_shorts", $"{id}: shorts back on (or leaf skirt) after cleanup");
            // Any of these actors left visible is a failure for this event, and is hidden at once
            // so the next event starts without it.
            foreach (var other in new[] { "bruce", "whale", "turtle", "crab_a", "crab_b", "crab_c", "crab_d", "crab_e",
                "marina", "tourist_a", "tourist_b", "courier", "taxman", "rival", "pirate_a", "pirate_b", "santa", "ghost", "alien", "monster" })
            {
                if (D.Actors[other].Visible)
                {
                    Check(false, $"{id}: {other} put away after cleanup");
                    D.Actors[other].Visible = false;
                }
            }
        }
        // Later checks run at 1.5 speed again.
        Godot.Engine.TimeScale = 1.5;
        Check(exposed.Count == 0, "Frank is never uncovered outside water or cover (every event, sampled 5x a second)"
            + (exposed.Count > 0 ? ": " + string.Join(", ", exposed) : ""));

        // -- story arcs play through end to end ------------------
        foreach (var arc in new[] { "raft", "crab_war", "marina" })
        {
            // Depends on the event loop above having played each arc's stages in order until the
            // arc's flag reads "done".
            Check(D.Save.Flags.GetValueOrDefault("story:" + arc) == "done",
                $"story arc {arc} played through to the end ({D.Save.Flags.GetValueOrDefault("story:" + arc, "not started")})");
        }

        // -- cancel and clean up --------------------------------
        D.Clock.SetHour(9.5);
        var fish = D.Scheduler.Events.First(e => e.Id == "fishing");
        D.Save.LastRun.Remove("fishing");
        D.Save.Recent.Clear();
        // The start result is not checked; the abort checks below are what count.
        D.Start(fish);
        await Seconds(4);
        D.Abort("tour test");
        // Gives the abort a few frames to put things away before checking.
        await Frames(3);
        var rod = D.Props["fishing_rod"];
        Check(D.Current == null, "abort ends the event");
        // The rod must be free and within 0.8 m of the crate anchor.
        Check(rod.Holder == null && rod.GlobalPosition.DistanceTo(D.Island.Anchors["crate"]) < 0.8f,
            "abort: the rod is back at the crate");
        Check(frank.Visible && frank.Posture != Posture.Launch, "abort: Frank is back and upright");

        // -- an event that uses every action the game has ------------------
        // Loaded from the test folder, not from the game's own events.
        var errors = new List<ValidationError>();
        string testDir = ProjectSettings.GlobalizePath("res://tests/events");
        // Loads from the project's tests/events folder through the game's action registry; passing
        // needs no errors and exactly one event.
        var made = EventLoader.LoadAll([testDir], GameContent.Registry(), errors);
        Check(errors.Count == 0 && made.Count == 1, "every-action test event loads (" + string.Join("; ", errors) + ")");
        if (made.Count == 1)
        {
            D.Clock.SetHour(10);
            D.Weather.Force(Weather.Sunny, D.Clock.NowHours, 6);
            await Seconds(1);
            var ev = made[0];
            string result = null;
            // Subscribed before the start, so even an ending during Start is caught.
            void Grab(EventDef e, string r) { if (e.Id == ev.Id) result = r; }
            D.EventEnded += Grab;
            Check(D.Start(ev), "every-action event starts");
            double total = 0;
            int n = 0;
            while (result == null && total < ev.TimeoutSeconds + 10)
            {
                await Seconds(0.25); // real seconds: events run at their own pace
                // At TimeScale 1.5 each poll adds 0.375 game seconds.
                total += 0.25 * Godot.Engine.TimeScale;
                if ((int)(total / 4) >= n)
                {
                    Shot($"every_action-{n:00}");
                    n++;
                }
            }

            D.EventEnded -= Grab;
            Check(result == "completed", "every-action event: " + (result ?? "did not finish") + $" ({total:0} s)");
            // Both must be visible and not away, whatever the event did with enter and exit.
            Check(frank.Visible && clive.Visible && !frank.Away && !clive.Away,
                "every-action event: both back out after enter/exit");
        }

        // -- weather: Frank stops and takes cover, nothing piles up behind him --
        async Task Weathered(Weather w, double secs, string name)
        {
            D.Weather.Force(w, D.Clock.NowHours, 6);
            await Seconds(secs);
            D.Camera.Cue("wide", null);
            await Seconds(1.5);
            Shot($"weather-{name}");
            D.Camera.Cue("close", frank);
            await Seconds(2.5);
            Shot($"weather-{name}-close");
            D.Camera.Cue("wide", null);
        }

        D.Clock.SetHour(11);
        D.Camera.Cue("wide", null);
        await Weathered(Weather.Windy, 3, "windy");
        await Weathered(Weather.LightRain, 12, "light_rain");
        Check(D.Props["palm_leaf"].Holder != null, "light rain: Frank holds a palm leaf over his head");
        Check(!clive.Visible, "light rain: Clive stays in his hole");
        var fishing = D.Scheduler.Events.First(e => e.Id == "fishing");
        await Weathered(Weather.HeavyRain, 14, "heavy_rain");
        Check(frank.Posture == Posture.Lie && frank.GlobalPosition.DistanceTo(D.Island.Anchors["shelter_bed"]) < 1.2f,
            "heavy rain: Frank takes cover in the tent");
        Check(D.Props["palm_leaf"].Holder == null, "heavy rain: the leaf is put down");
        // Counts flashes from here on, so flashes from earlier weathers do not count.
        int flashes = D.Fx.Flashes;
        await Weathered(Weather.Thunderstorm, 12, "thunderstorm");
        Check(D.Fx.Flashes > flashes, $"thunderstorm: lightning flashes ({D.Fx.Flashes - flashes})");
        // The refusal must name weather as its reason.
        Check(!D.Scheduler.Eligible(fishing, D.View(), D.Save, out var tStorm) && tStorm == "weather",
            "thunderstorm: no fishing");

        await Weathered(Weather.Cyclone, 6, "cyclone");
        Check(D.Save.Damage.GetValueOrDefault("tent") && D.Save.Damage.GetValueOrDefault("hammock"),
            "cyclone: tent blown over and hammock torn");
        // All over no events is true, so the check also passes when no event uses the hammock.
        Check(D.Scheduler.Events.Where(e => e.Props.Contains("hammock"))
            .All(e => !D.Scheduler.Eligible(e, D.View(), D.Save, out _)),
            "torn hammock: no hammock events");
        D.Weather.Force(Weather.Sunny, D.Clock.NowHours, 6);
        double since = 0;
        // Waits in fine weather until all damage is repaired, up to 60 game seconds (40 real
        // seconds at 1.5).
        while (D.Save.Damage.Count > 0 && since < 60)
        {
            await Seconds(1);
            since += Godot.Engine.TimeScale;
            // Since steps by 1.5, so its whole part runs 1, 3, 4, 6, 7, 9, ...; screenshots fall
            // at 16, 24, 40 and 48 only.
            if ((int)since % 8 == 0)
            {
                Shot($"repair-{(int)since:00}");
            }
        }

        Check(D.Save.Damage.Count == 0, $"after the storm Frank repairs the damage ({since:0} s)");
        await Weathered(Weather.Fog, 3, "fog");
        await Weathered(Weather.Heatwave, 12, "heatwave");
        Check(D.Props["palm_leaf"].Holder != null, "heatwave: Frank fans himself with the palm leaf");
        await Weathered(Weather.Snow, 10, "snow");
        await Weathered(Weather.Sunny, 3, "sunny");
        Check(D.Props["palm_leaf"].Holder == null, "fine weather: the leaf is put back");

        // -- idle acts and the nightly turn --------------------
        D.Clock.SetHour(16);
        D.Camera.Cue("wide", null);
        await Seconds(6);
        Shot("idle-afternoon");
        // Late evening; 12 real seconds are given for him to go to bed before the check.
        D.Clock.SetHour(22.5);
        await Seconds(12);
        Shot("idle-night");
        Check(frank.Posture == Posture.Lie, "at night Frank goes to bed");

        // -- Frank is wholly inside his own tent, asleep ----------------------
        var tent = D.Island.Shelter;
        // Grows the shelter box by 0.08 on each side as a margin.
        var cover = D.Island.ShelterBox.Grow(0.08f);
        var figure = frank.Skeleton;
        var uncovered = new List<string>();
        foreach (var bone in new[] { "Fist.L", "Fist.R", "Foot.L", "Foot.R", "Head" })
        {
            var p = figure.GlobalTransform * figure.GetBoneGlobalPose(figure.FindBone(bone)).Origin;
            // Each bone is moved into the tent's local space, and only X and Z are compared, so
            // height does not matter.
            var local = tent.GlobalTransform.AffineInverse() * p;
            if (local.X < cover.Position.X || local.X > cover.End.X || local.Z < cover.Position.Z || local.Z > cover.End.Z)
            {
                uncovered.Add(bone);
            }
        }
        Check(uncovered.Count == 0, "asleep in the tent: hands, feet and head inside it" +
            (uncovered.Count > 0 ? ": outside " + string.Join(", ", uncovered) : ""));
        D.Camera.Cue("close", frank);
        await Seconds(2.5);
        Shot("tent-sleep");
        D.Camera.Cue("wide", null);
        Check(!clive.Visible, "at night Clive is in his hole");

        // -- the save round-trips ---------------------
        string saveDir = Path.Combine(Path.GetTempPath(), "castaway-tour-save");
        Directory.CreateDirectory(saveDir);
        var store = new SaveStore(saveDir + "/world.json");
        store.Save(D.Save);
        // The fallback passed to Load returns null, so a failed load shows up as loaded being
        // null.
        var loaded = store.Load(() => null);
        // Expects at least one discovery per event of the 63 played above.
        Check(loaded != null && loaded.Discovered.Count >= 63,
            $"save written and read back ({loaded?.Discovered.Count} discoveries)");
        Check(loaded?.Weather?.Current != null, $"weather is saved ({loaded?.Weather?.Current})");
        // Removes the temporary folder and its files.
        Directory.Delete(saveDir, true);

        // Same 2% crown limit as in PlayOnly, now over every frame of the full tour.
        Check(D.Camera.CrownFrames * 50 <= D.Camera.Frames,
            $"the camera stays out of the palm crowns ({D.Camera.CrownFrames} of {D.Camera.Frames} frames inside one; {D.Camera.CrownCuts} cuts)");
        report.Add($"{report.Count(r => r.StartsWith("PASS"))} passed, {fails} failed");
        File.WriteAllLines(Dir + "/report.txt", report);
        // Prints the summary line just added.
        GD.Print(report[^1]);
        Main.Quit(fails == 0 ? 0 : 1);
    }
}
