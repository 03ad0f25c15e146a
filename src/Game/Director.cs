/*
 * Drives scripted island events inside the Godot frame loop. Each _Process advances the sim clock,
 * the weather, the timed looks and the ambient parrot and gulls. It then either ticks the running
 * event or, after a gap, asks the Scheduler for a new one. Start reserves the event's resources,
 * picks an outcome and appends its steps to the event's sequence. RunEvent turns each EventStep
 * into an IStepRun through Begin and ticks it until done, keeping parallel steps in a background
 * list; Finish, reached on completion or through Abort, ends every runner, runs cleanup with Fast
 * forced on, applies story effects, releases locks and saves. Idle activities reuse the same Begin
 * through Activity, and the Save object is state shared and written by nearly every part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Godot;
using Castaway.Sim;

namespace Castaway.Game;

/// <summary>
/// Runs events one at a time against the world, step by step, and keeps the island ticking
/// between them.
/// </summary>
public partial class Director : Node
{
    /// <summary>
    /// Scene references and sim services are not created in this class; _Ready and _Process
    /// dereference Save, Clock, Island and Actors["frank"] without null checks, so they have to be
    /// set first.
    /// </summary>
    public Island Island;
    public CameraRig Camera;
    public DayNight Sky;
    public Node3D World;
    /// <summary>the idle activities the idle brains choose from</summary>
    public Scheduler IdleActs;
    /// <summary>
    /// Keyed by actor id; every "actor:&lt;id&gt;" reference in a step is resolved through this
    /// map.
    /// </summary>
    public Dictionary<string, Actor> Actors = new();
    /// <summary>
    /// Keyed by prop id; an unknown id in a step throws inside Begin, which RunEvent turns into an
    /// abort of the event.
    /// </summary>
    public Dictionary<string, Prop> Props = new();
    public Scheduler Scheduler;
    public SaveState Save;
    public SaveStore Store;
    public SimClock Clock;
    public Rng Rng;
    public WeatherSystem Weather;
    public WeatherFx Fx;
    /// <summary>
    /// Weather used for event picking and storm checks; Sunny when no WeatherSystem is set.
    /// </summary>
    public Weather Now => Weather?.Effective(Clock.NowHours) ?? Castaway.Sim.Weather.Sunny;
    public Settings Settings;
    public Rating Rating;

    /// <summary>force the next pick to be this event, for polishing one by hand</summary>
    public string ForceEvent;
    /// <summary>skip the animation: every step lands at once</summary>
    public bool Fast;
    public Action<string> Log = static s => Godot.GD.Print(s);

    /// <summary>
    /// When false, _Process still ticks idle brains and a running event but never picks a new event
    /// itself; Start can still be called directly.
    /// </summary>
    public bool AutoPick = true;
    /// <summary>
    /// Holds the characters, props and anchors a running event has reserved; View lists only free
    /// ones, and CastIdle leaves locked birds to the event.
    /// </summary>
    private readonly ResourceLocks locks = new();
    /// <summary>
    /// Runners of steps marked Parallel; they tick alongside the sequential step, and the event
    /// cannot complete until every one of them reports done.
    /// </summary>
    private readonly List<IStepRun> background = new();
    /// <summary>
    /// Chosen in Start; its steps run after the main sequence and its effects apply in Finish only
    /// on success. Null when the scheduler gives no outcome.
    /// </summary>
    private EventOutcome currentOutcome;

    public Castaway.Sim.EventDef Current { get; private set; }
    public string CurrentOutcome { get; private set; }
    /// <summary>
    /// Either "completed" or "aborted: " followed by the reason.
    /// </summary>
    public string LastResult { get; private set; }
    /// <summary>raised once per event after its cleanup has run and its effects are applied,
    /// with the event and how it ended</summary>
    public event Action<EventDef, string> EventEnded;

    /// <summary>
    /// The event's sequence followed by the outcome's steps; stepIndex is the next step to begin,
    /// so the step in progress sits at stepIndex - 1.
    /// </summary>
    private List<EventStep> steps;
    private int stepIndex;
    /// <summary>
    /// Seconds since Start, compared against the event's TimeoutSeconds as a watchdog.
    /// </summary>
    private double eventAge;
    private IStepRun running;
    /// <summary>
    /// Seconds since the last periodic save; reset once it passes 60.
    /// </summary>
    private double saveTimer;
    /// <summary>
    /// Last "text" effect node per target reference (empty key when there is none), so a new line
    /// at the same target replaces the old one.
    /// </summary>
    private readonly Dictionary<string, Node3D> speech = new();
    /// <summary>
    /// Index and action of the step most recently begun, e.g. "2:walk_to" when stepIndex is 3; "-"
    /// before the first step or when there are no steps.
    /// </summary>
    public string StepInfo => steps == null || stepIndex <= 0 || stepIndex > steps.Count ? "-" : $"{stepIndex - 1}:{steps[stepIndex - 1].Action}";

    /// <summary>
    /// Rope ends set through SetHammockEnds; BuildHammock and lie_down on "hammock_mid" read them.
    /// </summary>
    private Vector3 hammockA, hammockB;
    /// <summary>
    /// Upright tent rotation, captured by the first ShowTentDown call while this is still default.
    /// </summary>
    private Vector3 tentRot;
    public Vector3 LeafHome;
    /// <summary>
    /// Running time driving the gull circles in CastIdle.
    /// </summary>
    private double castT;

    /// <summary>
    /// One idle brain per human; both are created in _Ready and ticked only when no event runs, and
    /// Frank's is interrupted whenever an event starts.
    /// </summary>
    private IdleBrain franksIdle, clivesIdle;
    public string FrankDoing => franksIdle?.Doing;
    public string FrankActivity => franksIdle?.ActivityId;
    public void StartIdle(EventDef a) => franksIdle.Force(a);
    public void StopIdle() => franksIdle.Interrupt();

    /// <summary>
    /// Restores what the save holds: rebased event times, damage and timed looks. It also builds
    /// the idle activity scheduler and brains, so StartIdle, StopIdle and _Process all need _Ready
    /// to have run.
    /// </summary>
    public override void _Ready()
    {
        // Rebase returns true when stored event times were moved to the current clock setting.
        if (Save.Rebase(Clock.NowHours)) Log("the clock setting changed: event times moved onto the new clock");
        var idleErrors = new List<ValidationError>();
        // Validation problems are collected into idleErrors and logged one by one instead of
        // stopping startup.
        IdleActs = new Scheduler(IdleContent.Load(idleErrors)) { NoRepeatCount = 3 };
        foreach (var e in idleErrors) Log("idle activity: " + e);
        franksIdle = new IdleBrain(this, "frank");
        clivesIdle = new IdleBrain(this, "clive");
        // A missing damage key reads as false, so only saved damage is shown.
        if (Save.Damage.GetValueOrDefault("tent")) ShowTentDown(true);
        if (Save.Damage.GetValueOrDefault("hammock"))
            PropFactory.BuildHammock(Props["hammock"], hammockA, hammockB, "cut");
        // Only the leaf skirt and sunburn are reapplied from the stored timed looks; their expiry
        // times are handled later by Save.Expire.
        foreach (var (look, _) in Save.Appearance)
            if (look is "leaf_skirt" or "sunburn")
                Actors["frank"].SetAppearance(look);
    }

    // --------------------------------------------------------------------
    // loop
    // --------------------------------------------------------------------

    public override void _Process(double delta)
    {
        // The using scope lasts to the end of the method, including the early return while an
        // event runs.
        using var _ = Prof.Time("Director");
        // The clock is advanced first so the sky, saved minutes and weather all read the same
        // frame time.
        Clock.Advance(delta);
        Sky.Hour = Clock.Hour;
        Save.SimMinutes = Clock.SimMinutes;
        var nowH = Clock.NowHours;
        if (Weather != null)
        {
            // Update returns true on a change of weather, which is then logged by name.
            if (Weather.Update(nowH, Clock.Hour, Rng))
                Log("weather: " + Castaway.Sim.Weathers.Name(Weather.Effective(nowH)));
            if (Fx != null) Fx.Look = Weather.Look(nowH);
            // Copied into the save every frame so the next Persist stores the current weather.
            Save.Weather = Weather.State;
            // Called every frame the cyclone lasts; StormDamage acts only on parts not already
            // marked damaged.
            if (Weather.Effective(nowH) == Castaway.Sim.Weather.Cyclone) StormDamage();
        }

        // Expiry runs only when some timed look is stored, and the shown looks are then brought
        // back in line with what remains.
        if (Save.Appearance.Count > 0)
        {
            Save.Expire(nowH);
            // once the skirt has run out, Frank goes back to normal when no event is on
            if (!Save.Appearance.ContainsKey("leaf_skirt") && Actors["frank"].Appearance == "leaf_skirt"
                && Current == null)
                Actors["frank"].SetAppearance("normal");
            // Sunburn is cleared even while an event runs, unlike the skirt above.
            if (!Save.Appearance.ContainsKey("sunburn") && Actors["frank"].Sunburnt)
                Actors["frank"].SetSunburn(false);
        }
        // outside cover (the rock, or something else hiding him) he has to keep decent
        if (Actors["frank"].EnforceModesty(Island.Anchors["behind_rock"], OtherCover()))
            Log("modesty: leaf skirt applied outside cover");

        // Saves every 60 seconds of frame time, on top of the save at the end of each event.
        saveTimer += delta;
        if (saveTimer > 60)
        {
            saveTimer = 0;
            Persist();
        }

        // Birds are handled every frame; those held by a running event are skipped through the
        // lock check inside.
        CastIdle(delta);

        // While an event runs, the idle brains and event picking are paused for this frame.
        if (Current != null)
        {
            RunEvent(delta);
            return;
        }

        franksIdle.Tick(delta);
        clivesIdle.Tick(delta);

        // Counts down the gap between events; once it reaches zero with AutoPick on, it is reset
        // to Settings.GapSeconds before picking, even if nothing is chosen.
        idleLeft -= delta;
        if (idleLeft > 0 || !AutoPick) return;
        idleLeft = Settings.GapSeconds;
        // A null result while ForceEvent is set is reported as the forced event being refused at
        // the current rating.
        var chosen = Scheduler.Pick(View(), Save, Rng, ForceEvent);
        if (ForceEvent != null && chosen == null)
            Log("forced event " + ForceEvent + " is not allowed at rating " + Castaway.Sim.Ratings.Name(Rating));
        // The forced id is cleared after one attempt, whether or not it was picked.
        ForceEvent = null;
        // when nothing fresh is eligible, replay something rather than leave the island with
        // nothing to show
        chosen ??= Scheduler.PickReplay(View(), Save);
        // Start can still refuse for rating or locks; the next try then waits a full gap.
        if (chosen != null) Start(chosen);
    }

    /// <summary>
    /// First pick comes 5 seconds after startup; later gaps come from Settings.GapSeconds.
    /// </summary>
    private double idleLeft = 5;

    /// <summary>
    /// Snapshot for the scheduler: time, weather, rating and date, plus only the characters, props
    /// and anchors no running event has locked.
    /// </summary>
    public Castaway.Sim.WorldView View()
    {
        var v = new Castaway.Sim.WorldView
        {
            TimeOfDay = Clock.TimeOfDay,
            Weather = Now,
            Rating = Rating,
            NowHours = Clock.NowHours,
            Date = Clock.Date,
            Seasonal = Settings.SeasonalEvents,
        };
        // Lock keys are the id prefixed with "character:", "prop:" or "anchor:".
        foreach (var id in Actors.Keys)
            if (locks.IsFree("character:" + id)) v.Characters.Add(id);
        // Candidate props come from GameContent.Props, not from the Props dictionary.
        foreach (var id in GameContent.Props)
            if (locks.IsFree("prop:" + id)) v.Props.Add(id);
        // a torn hammock is not there for an event to use
        if (Save.Damage.GetValueOrDefault("hammock")) v.Props.Remove("hammock");
        foreach (var id in GameContent.Anchors)
            if (locks.IsFree("anchor:" + id)) v.Anchors.Add(id);
        return v;
    }

    // --------------------------------------------------------------------
    // runs
    // --------------------------------------------------------------------

    public bool Start(Castaway.Sim.EventDef ev)
    {
        // Refused without side effects when the event is rated above the setting or any resource
        // is locked. On success it takes the locks, interrupts Frank's idle brain, picks an
        // outcome and resets the step state.
        if (ev.Rating > Rating)
        {
            Log($"refused {ev.Id}: rated {Ratings.Name(ev.Rating)}");
            return false;
        }
        // TryReserve takes the event's locks, which stay held until Finish releases them.
        if (!locks.TryReserve(ev))
        {
            Log($"refused {ev.Id}: busy");
            return false;
        }
        franksIdle?.Interrupt();
        currentOutcome = Scheduler.PickOutcome(ev, Rng);
        Current = ev;
        CurrentOutcome = currentOutcome?.Id;
        eventAge = 0;
        stepIndex = 0;
        // Example: a 3-step sequence and a 2-step outcome give 5 steps, indices 0 to 4; with no
        // outcome an empty list is appended.
        steps = ev.Sequence.Concat(currentOutcome?.Steps ?? new()).ToList();
        // Every actor stops and drops its look target, including actors the event does not use.
        foreach (var a in Actors.Values)
        {
            a.Stop();
            a.Tweaks.LookTarget = null;
        }
        Log($"event {ev.Id} ({ev.Name}), outcome {CurrentOutcome}");
        return true;
    }

    /// <summary>
    /// One frame of the event: watchdog and rating checks, then background runners, then as many
    /// sequential steps as can begin and finish within this frame.
    /// </summary>
    private void RunEvent(double dt)
    {
        eventAge += dt;
        // The timeout covers the whole event, outcome steps included.
        if (eventAge > Current.TimeoutSeconds)
        {
            Abort($"watchdog: took longer than {Current.TimeoutSeconds} s");
            return;
        }
        // A rating lowered mid-event aborts it on the next frame.
        if (Current.Rating > Rating)
        {
            Abort("rating changed");
            return;
        }
        // Walked backwards so RemoveAt does not skip the entry after a finished one.
        for (int i = background.Count - 1; i >= 0; i--)
            if (background[i].Tick(dt)) background.RemoveAt(i);

        // The loop lets instant steps, for which Begin returns null, and steps finishing this tick
        // run back to back within one frame.
        while (true)
        {
            if (running == null)
            {
                if (stepIndex >= steps.Count)
                {
                    // With every step begun and none running, completion waits for the background
                    // runners; until then each frame returns here.
                    if (background.Count == 0) Finish(true, "completed");
                    return;
                }
                var st = steps[stepIndex++];
                IStepRun run;
                // Begin throws for bad references, missing fields or unknown actions; the event is
                // aborted and its cleanup still runs.
                try { run = Begin(st); }
                catch (Exception e) { Abort($"step {st.Action} failed: {e.Message}"); return; }
                if (run == null) continue;
                // A parallel step goes to the background list and the next step begins at once in
                // the same frame.
                if (st.Parallel) { background.Add(run); continue; }
                running = run;
            }
            // Only the first runner of a frame gets the real dt; after one finishes, dt is zeroed
            // so the next step starts at time 0 instead of spending the same time twice.
            if (!running.Tick(dt)) return;
            running = null;
            dt = 0;
        }
    }

    /// <summary>
    /// Ignored when no event is running, so calls after the first do nothing.
    /// </summary>
    public void Abort(string why)
    {
        if (Current == null) return;
        Log($"aborted {Current.Id}: {why}");
        Finish(false, "aborted: " + why);
    }

    /// <summary>
    /// Shared ending for completion and abort. Runners are finished before cleanup so their end
    /// actions cannot override it, and locks are released and Current cleared before Persist and
    /// EventEnded run.
    /// </summary>
    private void Finish(bool ok, string result)
    {
        // Kept in a local because Current is cleared below and EventEnded still needs the event.
        var def = Current;
        // Finishing a runner applies its end action, snapping moves to their target and resetting
        // clips, so a cut-off step leaves actors where it would have ended.
        running?.Finish();
        running = null;
        foreach (var b in background) b.Finish();
        background.Clear();

        // cleanup must always complete: run it at full speed
        var fast = Fast;
        // With Fast on, most actions apply at once and return null; any runner still returned is
        // finished straight away.
        Fast = true;
        foreach (var st in def.Cleanup)
        {
            // A failing cleanup step is logged and skipped so the remaining ones still run.
            try { Begin(st)?.Finish(); }
            catch (Exception e) { Log($"cleanup step {st.Action} failed: {e.Message}"); }
        }
        Fast = fast;

        // nothing is left mid-air or mid-turn
        foreach (var a in Actors.Values)
        {
            a.Tweaks.LookTarget = null;
            a.Tweaks.Breathing = false;
            // Actors caught mid-launch are put back on their feet.
            if (a.Posture == Posture.Launch) a.Posture = Posture.Stand;
            a.Settle();
        }
        foreach (var p in Props.Values)
            if (p.Fall != null) { p.Fall.Kill(); p.Fall = null; }

        // Success records the finish through NoteFinished and applies outcome effects; an abort
        // only stamps the time in LastRun.
        if (ok)
        {
            Save.NoteFinished(def.Id, Clock.NowHours, true);
            // Each effect whose "story" field holds a string is applied as a story flag and
            // logged.
            foreach (var e in currentOutcome?.Effects ?? new())
                if (e["story"] is JsonValue v && v.TryGetValue(out string flag))
                {
                    Stories.Apply(Save, flag, Clock.NowHours);
                    Log("story: " + flag);
                }
        }
        else Save.LastRun[def.Id] = Clock.NowHours;

        locks.Release(def);
        Current = null;
        LastResult = result;
        // The gap before the next pick counts from the end of this event.
        idleLeft = Settings.GapSeconds;
        Persist();
        // Raised last, after the save, with the event and the same result string stored in
        // LastResult.
        EventEnded?.Invoke(def, result);
    }

    /// <summary>
    /// Stores the Rng state with the save so random draws continue where they stopped; a failed
    /// write is logged, not thrown.
    /// </summary>
    public void Persist()
    {
        Save.RngState = Rng.State;
        try { Store?.Save(Save); } catch (Exception e) { Log("save failed: " + e.Message); }
    }

    // --------------------------------------------------------------------
    // steps
    // --------------------------------------------------------------------

    public Actor ActorOf(EventStep st, string key = "actor") =>
        Actors.TryGetValue(st.Str(key) ?? throw new InvalidOperationException(st.Action + " needs " + key), out var a)
            ? a : throw new InvalidOperationException("no actor " + st.Str(key));

    /// <summary>
    /// Resolves "kind:id" references; only the first colon splits, so "prop:bucket" gives kind
    /// "prop" and id "bucket". Anchors give their fixed point, props and actors their current
    /// global position.
    /// </summary>
    public Vector3 Where(string reference, Actor forActor = null)
    {
        var p = reference.Split(':', 2);
        return p[0] switch
        {
            "anchor" => Island.Anchors[p[1]],
            "prop" => Props[p[1]].GlobalPosition,
            "actor" => Actors[p[1]].GlobalPosition,
            _ => throw new InvalidOperationException("bad reference " + reference),
        };
    }

    /// <summary>
    /// Turns one step into its effect. Instant actions act and return null; timed ones return an
    /// IStepRun whose Finish completes the action, which is how abort and Fast cleanup snap
    /// everything to its end state. With Fast on, most actions jump straight to that end state.
    /// </summary>
    private IStepRun Begin(EventStep st)
    {
        // Num gives 0 when the field is absent here, so each case's duration > 0 test chooses
        // between the step's value and the case's own default.
        double duration = st.Num("duration");
        switch (st.Action)
        {
            case "walk_to" or "swim_to" or "run_to":
            {
                var a = ActorOf(st);
                var to = Where(st.Str("target"), a);
                // Stops short on the side the actor comes from: 0.55 before a prop, 0.9 before an
                // actor. Example: actor at (2,0,0), prop at the origin gives a target of
                // (0.55,0,0).
                if (st.Str("target").StartsWith("prop:")) to += (a.GlobalPosition - to).Normalized() * 0.55f;
                if (st.Str("target").StartsWith("actor:")) to += (a.GlobalPosition - to).Normalized() * 0.9f;
                // The old pose does not travel: getting up is the point of standing up.
                if (a.Posture is Posture.Lie or Posture.Sit)
                {
                    a.Pivot.Transform = Transform3D.Identity;
                    a.Posture = Posture.Stand;
                }
                if (Fast)
                {
                    a.GlobalPosition = to;
                    a.Settle();
                    return null;
                }
                a.MoveTo(to, st.Action == "run_to", st.Action == "swim_to");
                // After the timeout, 20 s by default, or when an abort finishes the step early,
                // the Until runner snaps the actor onto the target and settles him.
                var limit = st.Num("timeout", 20);
                return new Until(() => a.Arrived, limit, () => { a.GlobalPosition = to; a.Stop(); a.Settle(); });
            }
            case "turn_to":
            {
                var a = ActorOf(st);
                var to = Where(st.Str("target"), a);
                if (Fast) { a.FaceTowards(to, 1); return null; }
                // Turns over 0.45 s with a blend weight of 0.1 + 0.25t capped at 1 (about 0.21 at
                // the end), then snaps to full facing.
                return new Timed(0.45, t => a.FaceTowards(to, Mathf.Min(1f, (float)t * 0.25f + 0.1f)),
                    () => a.FaceTowards(to, 1f));
            }
            case "look_at":
            {
                var a = ActorOf(st);
                var to = Where(st.Str("target"), a);
                a.Tweaks.LookTarget = to;
                if (Fast) { a.Tweaks.LookTarget = null; return null; }
                // Hold the look for the step's duration, then let go.
                return new Timed(duration > 0 ? duration : 1.5, null, () => a.Tweaks.LookTarget = null);
            }
            case "play":
            {
                var a = ActorOf(st);
                var anim = st.Str("anim");
                var loop = st.Flag("loop");
                if (Fast) { a.PlayLogical("idle"); return null; }
                // PlayLogical's return is used as the clip length; without a duration the step
                // lasts that long, at least 0.3 s, then returns to idle.
                float len = a.PlayLogical(anim, loop, 1f, true, 0.2);
                return new Timed(duration > 0 ? duration : Math.Max(0.3, len),
                    null, () => a.PlayLogical("idle"));
            }
            case "gesture":
            {
                var a = ActorOf(st);
                var g = st.Str("gesture");
                if (Fast) { a.PlayLogical("idle"); return null; }
                // `pushups` is not a clip: he lies flat, lifts and lowers on his arms. A clip
                // on top of a standing person reads as nothing.
                if (g == "pushups")
                {
                    var p0 = a.GlobalPosition;
                    a.LieDown(p0, a.Rotation.Y, true);
                    a.Tweaks.Breathing = false;
                    var baseT = a.Pivot.Transform;
                    // Defaults to 4 s. Over the run the rate falls from 5 to 2 and the lift from
                    // 0.22 to 0.05; halfway, u = 0.5 gives rate 3.5 and a peak lift of 0.135.
                    double plen = duration > 0 ? duration : 4.0;
                    return new Timed(plen, t =>
                    {
                        float u = (float)(t / plen);
                        // slower as he gets tired, shallower too
                        float rate = Mathf.Lerp(5.0f, 2.0f, u);
                        float bob = (0.5f + 0.5f * Mathf.Sin((float)t * rate)) * Mathf.Lerp(0.22f, 0.05f, u);
                        // Offsets are applied to the pose captured right after LieDown, so the end
                        // action restores exactly that pose.
                        a.Pivot.Transform = baseT.Translated(Vector3.Up * bob);
                    }, () => a.Pivot.Transform = baseT);
                }
                // only Frank has all the gestures; Clive falls back to something he knows
                if (!a.HasLogical(g)) g = a.Id == "clive" ? (g == "shake_head" ? "no" : g == "nod" ? "yes" : "dance") : g;
                // Gestures loop; without a duration the step lasts one clip length, at least 0.5
                // s.
                float gl = a.PlayLogical(g, true, 1f, true, 0.2);
                return new Timed(duration > 0 ? duration : Math.Max(0.5, gl),
                    null, () => a.PlayLogical("idle"));
            }
            case "emote":
            {
                var a = ActorOf(st);
                // The face is set even in Fast mode; only the gesture and its wait are skipped.
                a.SetFace(st.Str("face", "neutral"));
                var g = st.Str("gesture");
                if (Fast) return null;
                if (g != null)
                {
                    // A gesture Clive lacks becomes "yes"; any other actor lacking it plays none,
                    // and the end action then leaves his animation alone.
                    if (!a.HasLogical(g)) g = a.Id == "clive" ? "yes" : null;
                    if (g != null) a.PlayLogical(g, true, 1f, true, 0.2);
                }
                return new Timed(duration > 0 ? duration : 2.0, null, () =>
                {
                    if (g != null) a.PlayLogical("idle");
                });
            }
            case "face":
            {
                var a = ActorOf(st);
                a.SetFace(st.Str("face", "neutral"));
                return null;
            }
            case "bubble":
            {
                var a = ActorOf(st);
                if (Fast) return null;
                // The bubble gets the same length as the step, 2 s by default, and is freed in the
                // end action only if it is still a valid object.
                var node = Effects.Bubble(World, a, st.Str("icon", "question"),
                    (float)(duration > 0 ? duration : 2));
                return new Timed(duration > 0 ? duration : 2, null, () => { if (GodotObject.IsInstanceValid(node)) node.QueueFree(); });
            }
            case "pick_up":
            {
                var a = ActorOf(st);
                var p = Props[st.Str("prop")];
                if (Fast) { Grab(); return null; }
                float len = a.PlayLogical("pickup", false, 1.3f, true, 0.2);
                bool done = false;
                // A local function, so the Fast branch above can call it. It clears any wearer and
                // attaches the prop to the hand, with per-prop offset and rotation for Frank and
                // none for others.
                void Grab()
                {
                    if (p.Wearer != null) p.Wearer = null;
                    if (a.Id == "frank") p.Hold(a.Hand, PropOffset(p.Id), PropRot(p.Id));
                    else p.Hold(a.Hand, Vector3.Zero, Vector3.Zero);
                    p.Visible = true;
                }
                return new Timed(Math.Max(0.6, len * 0.9), t =>
                {
                    // Attaches 45% into the clip, e.g. at 0.45 s of a 1 s clip, in a step lasting
                    // 90% of the clip but at least 0.6 s; done keeps it from attaching twice.
                    if (!done && t > len * 0.45) { done = true; Grab(); }
                }, () => { if (!done) Grab(); a.PlayLogical("idle"); });
            }
            case "place":
            {
                var p = Props[st.Str("prop")];
                var at = st.Str("place_at");
                // Shorts placed on Frank mean putting them on.
                if (p.Id == "shorts" && at == "actor:frank") { Wear(true); return null; }
                // Handed to someone: into their hand, with no carrying offset.
                if (at.StartsWith("actor:"))
                {
                    // at[6..] strips the "actor:" prefix.
                    var holder = Actors[at[6..]];
                    p.Hold(holder.Hand, Vector3.Zero, Vector3.Zero);
                    p.Visible = true;
                    return null;
                }
                // Any other target puts the prop into the world there, visible and no longer worn.
                p.PutAt(World, Where(at));
                p.Visible = true;
                p.Wearer = null;
                if (p.Id == "fishing_rod") p.RotationDegrees = new Vector3(0, 0, 70);
                return null;
            }
            case "drop_on":
            {
                var p = Props[st.Str("prop")];
                var target = st.Str("target");
                // Dropping on an actor aims at the top of his head; other targets go through
                // Where.
                var end = target.StartsWith("actor:") ? Actors[target[6..]].HeadTop : Where(target);
                var height = (float)st.Num("height", 3);
                // Starts height above the target, 3 by default; a height of 0 or less drops from
                // wherever the prop already is.
                var from = height > 0 ? end + Vector3.Up * height : p.GlobalPosition;
                p.PutAt(World, from);
                p.Visible = true;
                // Fast lands it straight on its final spot: on the ground beside the head for an
                // actor, else on the target.
                if (Fast) { p.GlobalPosition = target.StartsWith("actor:") ? Island.OnGround(end.X + 0.4f, end.Z + 0.3f) + Vector3.Up * 0.12f : end; return null; }
                var dt = duration > 0 ? duration : 0.7;
                return new Timed(dt, t =>
                {
                    float k = (float)(t / dt);
                    // Squaring k makes the fall speed up; halfway through the time it has covered
                    // a quarter of the distance.
                    p.GlobalPosition = from.Lerp(end, k * k);
                    p.RotateX(0.2f);
                }, () =>
                {
                    // The thing lands where it arrived: on the ground next to the head for a
                    // person, so the scene that follows has something to walk up to and pick up.
                    if (target.StartsWith("actor:"))
                    {
                        var ground = Island.OnGround(end.X + 0.45f, end.Z + 0.35f) + Vector3.Up * 0.12f;
                        // The slide to the ground is a tween that outlives the step; it is kept in
                        // Fall so Finish can kill it.
                        var tw = p.CreateTween();
                        tw.TweenProperty(p, "global_position", ground, 0.4)
                            .SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
                        p.Fall = tw;
                    }
                    else p.GlobalPosition = end;
                });
            }
            case "prop_swap":
            {
                var a = ActorOf(st);
                var remove = st.Str("remove");
                var place = st.Str("place_at");
                // the only thing that can be swapped is his shorts
                if (remove != "shorts") throw new InvalidOperationException("only shorts can be swapped");
                // Placing on the actor himself or on Frank puts the shorts on; any other target
                // takes them off and leaves them there.
                if (place == "actor:frank" || place == "actor:" + a.Id) { Wear(true); return null; }
                Wear(false);
                var p = Props["shorts"];
                p.PutAt(World, Where(place));
                p.Visible = true;
                return null;
            }
            case "prop_state":
            {
                var p = Props[st.Str("prop")];
                var state = st.Str("state", "whole");
                // The hammock is rebuilt between its stored ends; other props get the state, with
                // any text appended after a colon, e.g. "whole:Hi".
                if (p.Id == "hammock") PropFactory.BuildHammock(p, hammockA, hammockB, state);
                else if (st.Str("text") != null) p.SetState($"{state}:{st.Str("text")}");
                else p.SetState(state);
                return null;
            }
            case "set_appearance":
            {
                var a = ActorOf(st);
                var look = st.Str("appearance", "normal");
                var hours = st.Num("hours");
                a.SetAppearance(look);
                // With hours, the look is stored with its expiry time NowHours + hours for
                // Save.Expire; "normal" then clears every stored look, this one included.
                if (hours > 0) Save.Appearance[look] = Clock.NowHours + hours;
                if (look == "normal") Save.Appearance.Clear();
                return null;
            }
            case "launch":
            {
                var a = ActorOf(st);
                var to = Where(st.Str("target"), a);
                // Peak height of the arc, 2 by default.
                var height = (float)st.Num("height", 2);
                var from = a.GlobalPosition;
                // someone lying down is stood up before he flies
                if (a.Posture == Posture.Lie) a.Pivot.Transform = Transform3D.Identity;
                if (Fast) { a.GlobalPosition = to; a.Settle(); return null; }
                a.Stop();
                // Launch posture marks him airborne; Finish puts him back to Stand if the event
                // ends mid-flight.
                a.Posture = Posture.Launch;
                a.PlayLogical(a.HasLogical("knockback") ? "knockback" : "jump", false, 1f, true, 0.2);
                double dur = duration > 0 ? duration : 1.0;
                return new Timed(dur, t =>
                {
                    float k = Mathf.Clamp((float)(t / dur), 0, 1);
                    // Straight line plus the parabola 4hk(1-k), peaking at h when k = 0.5; at k =
                    // 0.25 he is 0.75h above the line.
                    a.GlobalPosition = from.Lerp(to, k) + Vector3.Up * (height * 4f * k * (1f - k));
                    // Tumbles 0.15 rad per frame; the end action keeps only the yaw.
                    a.RotateObjectLocal(Vector3.Right, 0.15f);
                }, () =>
                {
                    a.Rotation = new Vector3(0, a.Rotation.Y, 0);
                    a.Posture = Posture.Stand;
                    a.GlobalPosition = to;
                    a.Settle();
                });
            }
            case "lie_down":
            {
                var a = ActorOf(st);
                var target = st.Str("target");
                var at = target != null ? Where(target) : a.GlobalPosition;
                // facing comes from where the anchor faces, else he keeps his own
                var id = target?.Split(':')[1];
                // The id after the colon is looked up in the anchor yaw table; with no target or
                // no entry he keeps his current yaw.
                float yaw = id != null && Island.AnchorYaw.TryGetValue(id, out var y) ? y : a.Rotation.Y;
                // on the hammock he lies on the sagging middle of the rope
                if (target != null && id == "hammock_mid")
                    at.Y = hammockA.Lerp(hammockB, 0.5f).Y - 0.55f + 0.02f;
                a.LieDown(at, yaw, st.Flag("face_down"));
                return null;
            }
            case "get_up":
            {
                var a = ActorOf(st);
                if (Fast)
                {
                    a.Pivot.Transform = Transform3D.Identity;
                    a.Posture = Posture.Stand;
                    a.Tweaks.Breathing = false;
                    a.Settle();
                    a.PlayLogical("idle");
                    return null;
                }
                // he sinks back onto the ground as he gets up
                var startPos = a.GlobalPosition;
                // GetUp returns the clip length; the step lasts that long, at least 0.4 s.
                float td = a.GetUp();
                // Height above the ground at the start; above 0.05 he is lowered over the first
                // third of a second, as t * 3 reaches 1 at 0.33 s.
                var drop = startPos.Y - Island.Height(startPos.X, startPos.Z);
                return new Timed(Math.Max(0.4, td), t =>
                {
                    if (drop > 0.05f)
                        a.GlobalPosition = startPos with { Y = startPos.Y - drop * Mathf.Min(1f, (float)t * 3f) };
                }, () =>
                {
                    a.Settle();
                    a.PlayLogical("idle");
                });
            }
            case "sit_down":
            {
                var a = ActorOf(st);
                // With seat he takes a sitting pose, moved to the target if one is given, and is
                // marked Seated so stand_up plays the stand clip; without it he kneels for 0.6 s.
                if (st.Flag("seat"))
                {
                    if (st.Str("target") is { } seatAt) a.GlobalPosition = Where(seatAt);
                    a.Stop();
                    a.Posture = Posture.Sit;
                    a.Seated = true;
                    if (Fast) { a.HoldPose("sit_idle", 0); return null; }
                    float l0 = a.PlayLogical("sit", false, 1f, true, 0.2);
                    return new Timed(Math.Max(0.4, l0), null,
                        () => a.PlayLogical("sit_idle"));
                }
                a.Kneel();
                return Fast ? null : new Timed(0.6, null, null);
            }
            case "stand_up":
            {
                var a = ActorOf(st);
                if (Fast)
                {
                    a.Posture = Posture.Stand;
                    a.Seated = false;
                    a.PlayLogical("idle");
                    return null;
                }
                // Seated actors play the stand clip; any other actor is taken as kneeling.
                if (a.Seated)
                {
                    a.Seated = false;
                    float l1 = a.PlayLogical("stand", false, 1f, true, 0.2);
                    a.Posture = Posture.Stand;
                    return new Timed(Math.Max(0.4, l1), null, () => a.PlayLogical("idle"));
                }
                float l = a.StandFromKneel();
                return new Timed(Math.Max(0.4, l), null, () => a.PlayLogical("idle"));
            }
            case "camera_cue":
            {
                var subject = st.Str("subject");
                // Subject is chosen by its "actor:" or "prop:" prefix; anything else gives no
                // node.
                var node = subject?.StartsWith("actor:") == true ? (Node3D)Actors[subject[6..]]
                         : subject?.StartsWith("prop:") == true ? Props[subject[5..]] : null;
                if (st.Str("shot") == "fixed")
                {
                    Camera.FixedAt = Where(st.Str("from"));
                    // A fixed shot sits at from and looks at the target, raised 1.25 when the
                    // target is an actor.
                    Camera.FixedLook = Where(st.Str("target")) + (st.Str("target","").StartsWith("actor:") ? Vector3.Up * 1.25f : Vector3.Zero);
                }
                var with = st.Str("with");
                // Shot defaults to "wide"; with names a second subject the same way as subject.
                Camera.Cue(st.Str("shot", "wide"), node, with?.StartsWith("actor:") == true ? Actors[with[6..]]
                    : with?.StartsWith("prop:") == true ? Props[with[5..]] : null);
                return null;
            }
            case "effect":
            {
                var name = st.Str("effect");
                var at = st.Str("target");
                if (Fast) return null;
                // An actor target makes the effect follow him from his position; with no target it
                // spawns at the island centre.
                Actor follow = at?.StartsWith("actor:") == true ? Actors[at[6..]] : null;
                var pos = follow?.GlobalPosition ?? (at != null ? Where(at) : Island.Centre);
                var node = Effects.Spawn(World, name, pos, (float)(duration > 0 ? duration : 1.5), follow,
                    follow?.Height ?? 1.8f, st.Str("text"));
                // a splash in the water near a held rod: the line is cast to it
                if (name == "splash" && follow == null && Props.TryGetValue("fishing_rod", out var rod)
                    && rod.Holder != null && Island.InWater(pos) && (rod.GlobalPosition - pos).Length() < 16)
                    rod.CastTo(pos);
                // Text effects are tracked per target, so the previous line at the same target is
                // freed first.
                if (name == "text")
                {
                    var key = at ?? "";
                    if (speech.TryGetValue(key, out var old) && GodotObject.IsInstanceValid(old)) old.QueueFree();
                    speech[key] = node;
                }
                return null;
            }
            case "wait":
                // Fast skips the wait; with no duration it lasts 0 and ends on its first tick.
                return Fast ? null : new Timed(duration, null, null);
            case "hide": case "show":
            {
                bool on = st.Action == "show";
                // A hidden actor is also marked Away; a step naming neither actor nor prop does
                // nothing.
                if (st.Str("actor") != null) { var a = ActorOf(st); a.Visible = on; a.Away = !on; }
                else if (st.Str("prop") != null) Props[st.Str("prop")].Visible = on;
                return null;
            }
            case "throw":
            {
                var a = ActorOf(st);
                var p = Props[st.Str("prop")];
                var to = Where(st.Str("target"));
                var h = (float)st.Num("height", 2.5);
                if (Fast) { p.PutAt(World, to); p.Visible = true; return null; }
                float len = a.PlayLogical(a.HasLogical("throw") ? "throw" : "pickup", false, 1f, true, 0.2);
                // Release comes at 45% of the clip, at most 0.55 s, and the step lasts release
                // plus flight. Example: a 1 s clip releases at 0.45 s and, with the default
                // flight, ends at 1.45 s.
                double release = Math.Min(0.55, len * 0.45);
                double flight = duration > 0 ? duration : 1.0;
                Vector3 from = default;
                bool flying = false;
                return new Timed(release + flight, t =>
                {
                    if (t < release) return;
                    // On the first tick after release the prop leaves the hand into the world
                    // where it is, and that spot becomes the start of the arc.
                    if (!flying) { flying = true; from = p.GlobalPosition; p.PutAt(World, from); }
                    float k = (float)Math.Clamp((t - release) / flight, 0, 1);
                    // Same parabola as launch, peaking at h (2.5 by default) halfway.
                    p.GlobalPosition = from.Lerp(to, k) + Vector3.Up * (h * 4f * k * (1f - k));
                    p.RotateZ(0.25f);
                }, () =>
                {
                    // The end action places the prop at the target directly, which also covers an
                    // abort before release.
                    p.PutAt(World, to);
                    p.Visible = true;
                    a.PlayLogical("idle");
                });
            }
            case "enter":
            {
                var a = ActorOf(st);
                var to = Where(st.Str("target"));
                // Entering hides the actor at the target and marks him Away; within 0.3 of it, or
                // in Fast, this happens at once.
                if (Fast || a.GlobalPosition.DistanceTo(to) < 0.3f)
                {
                    a.GlobalPosition = to;
                    a.Stop();
                    a.Settle();
                    a.Visible = false;
                    a.Away = true;
                    return null;
                }
                a.MoveTo(to, st.Flag("run"), false);
                // Then waits for arrival or the timeout and hides the actor afterwards; Until has
                // no timeout action here, so the snap lives in Then's action.
                return new Then(new Until(() => a.Arrived, st.Num("timeout", 20), null),
                    () => { a.GlobalPosition = to; a.Stop(); a.Settle(); a.Visible = false; a.Away = true; });
            }
            case "exit":
            {
                var a = ActorOf(st);
                // The reverse of enter: the actor appears, at from if given, then walks to the
                // target if there is one, with a 15 s timeout by default.
                var from = st.Str("from");
                if (from != null) a.GlobalPosition = Where(from);
                a.Visible = true;
                a.Away = false;
                a.Settle();
                var dest = st.Str("target");
                if (dest == null || Fast)
                {
                    if (dest != null) { a.GlobalPosition = Where(dest); a.Settle(); }
                    return null;
                }
                var to = Where(dest);
                a.MoveTo(to, false, false);
                return new Until(() => a.Arrived, st.Num("timeout", 15), () => { a.GlobalPosition = to; a.Settle(); });
            }
            case "move_prop":
            {
                var p = Props[st.Str("prop")];
                var to = Where(st.Str("target"));
                var h = (float)st.Num("height", 0);
                // A held prop is first released into the world at its current spot, so the move
                // starts from there.
                if (p.Holder != null) p.PutAt(World, p.GlobalPosition);
                p.Visible = true;
                var from = p.GlobalPosition;
                var d = duration > 0 ? duration : 3.0;
                bool face = st.Flag("face");
                if (Fast) { p.GlobalPosition = to; return null; }
                return new Timed(d, t =>
                {
                    float k = (float)(t / d);
                    // ease uses smoothstep 3k² - 2k³; at k = 0.25 that gives 0.15625.
                    k = st.Flag("ease") ? k * k * (3 - 2 * k) : k;
                    var pos = from.Lerp(to, k) + Vector3.Up * (h * 4f * k * (1f - k));
                    // face turns the prop along its motion; the tiny-move check keeps LookAt from
                    // getting a zero direction.
                    if (face && (pos - p.GlobalPosition).LengthSquared() > 1e-6f) p.LookAt(pos + (pos - p.GlobalPosition), Vector3.Up);
                    p.GlobalPosition = pos;
                    // The plane spins its Propeller child each frame when it has one.
                    if (p.Id == "plane") p.GetNodeOrNull<Node3D>("Propeller")?.RotateZ(0.9f);
                }, () => p.GlobalPosition = to);
            }
            case "ride":
            {
                // Climb onto a prop or another actor, which carries the rider from here on.
                var a = ActorOf(st);
                var target = st.Str("target");
                Node3D node = target.StartsWith("prop:") ? Props[target[5..]] : Actors[target[6..]];
                // Rider height on the mount: 0.32 by default when the target contains "turtle",
                // else 0.12; forward shifts the seat along z.
                var drop = (float)st.Num("height", target.Contains("turtle") ? 0.32 : 0.12);
                a.RideOn(node, new Vector3(0, drop, (float)st.Num("forward")));
                // A human rider sits when the step says so, and kneels otherwise.
                if (a.Human)
                {
                    if (st.Flag("seat"))
                    {
                        a.Seated = true;
                        a.HoldPose("sit_idle", 0);
                    }
                    else
                        a.Kneel();
                }
                // Posture is set to Stand after the kneel or the sitting pose.
                a.Posture = Posture.Stand;
                return null;
            }
            case "dismount":
            {
                // Seated is cleared before getting off; a target sets where he lands.
                var a = ActorOf(st);
                a.Seated = false;
                a.GetOff();
                var landAt = st.Str("target");
                if (landAt != null) { a.GlobalPosition = Where(landAt); a.Settle(); }
                return null;
            }
            // An unrecognised weather name is ignored; hours defaults to 2.
            case "set_weather":
            {
                // forced for a few hours, then the weather decides again
                if (Castaway.Sim.Weathers.TryParse(st.Str("weather"), out var w))
                    Weather?.Force(w, Clock.NowHours, st.Num("hours", 2));
                return null;
            }
            case "fly_to":
            {
                // Fly to a point the given height above the target.
                var a = ActorOf(st);
                // Height defaults to 0; the flyer is made visible and not Away before leaving.
                var to = Where(st.Str("target"), a) + Vector3.Up * (float)st.Num("height");
                a.Visible = true;
                a.Away = false;
                if (Fast) { a.GlobalPosition = to; return null; }
                a.MoveTo(to, st.Flag("fast"), false);
                return new Until(() => a.Arrived, st.Num("timeout", 15), () => { a.GlobalPosition = to; a.Stop(); });
            }
            default:
                throw new InvalidOperationException("action not implemented: " + st.Action);
        }
    }

    // --------------------------------------------------------------------
    // damage, cover and the cast
    // --------------------------------------------------------------------

    private void StormDamage()
    {
        // Each part is damaged once; the flags in Save.Damage stop later cyclone frames from
        // repeating it.
        if (!Save.Damage.GetValueOrDefault("tent"))
        {
            Save.Damage["tent"] = true;
            ShowTentDown(true);
            Log("cyclone: the tent blew over");
        }
        // a hammock the running event uses holds on
        if (!Save.Damage.GetValueOrDefault("hammock") && Current?.Props.Contains("hammock") != true)
        {
            // A hammock the running event lists among its props is spared; it can tear on a later
            // cyclone frame after that event ends.
            Save.Damage["hammock"] = true;
            PropFactory.BuildHammock(Props["hammock"], hammockA, hammockB, "cut");
            Log("cyclone: the hammock tore loose");
        }
    }

    /// <summary>
    /// Tips the shelter 78 degrees about X and 12 about Z from its upright rotation, or puts it
    /// back; with no shelter it does nothing.
    /// </summary>
    public void ShowTentDown(bool down)
    {
        var tent = Island.Shelter;
        if (tent == null) return;
        // The first call with tentRot still default records the current rotation as upright.
        if (tentRot == default) tentRot = tent.RotationDegrees;
        tent.RotationDegrees = down ? tentRot + new Vector3(78, 0, 12) : tentRot;
    }

    /// <summary>
    /// Clears the damage flag and restores the look for the tent and the hammock; any other key is
    /// only removed from the save.
    /// </summary>
    public void Repair(string what)
    {
        Save.Damage.Remove(what);
        if (what == "tent") ShowTentDown(false);
        if (what == "hammock") PropFactory.BuildHammock(Props["hammock"], hammockA, hammockB, "whole");
        Log("repaired: " + what);
    }

    /// <summary>whether something other than the rock hides Frank right now</summary>
    public bool OtherCover()
    {
        // Three kinds of cover: within 0.9 of the shower spot while the shower is visible and not
        // "down"; holding one of the listed props in his hand; or the parrot within 0.9 of a point
        // at 42% of his height.
        var frank = Actors["frank"];
        if (Props.TryGetValue("shower", out var shower) && shower.Visible && shower.State != "down"
            && frank.GlobalPosition.DistanceTo(Island.Anchors["shower_spot"]) < 0.9f)
            return true;
        foreach (var id in new[] { "bucket", "coconut", "palm_leaf", "towel", "laundry", "parcel" })
            if (Props.TryGetValue(id, out var p) && p.Visible && ReferenceEquals(p.Holder, frank.Hand))
                return true;
        if (Actors.TryGetValue("squawk", out var bird) && bird.Visible
            && bird.GlobalPosition.DistanceTo(frank.GlobalPosition + Vector3.Up * frank.Height * 0.42f) < 0.9f)
            return true;
        return false;
    }

    /// <summary>the parrot and the gulls when no event has them: out of sight at night and in
    /// storms</summary>
    private void CastIdle(double dt)
    {
        // Birds locked by a running event are left alone.
        bool Free(string id) => locks.IsFree("character:" + id);
        castT += dt;
        // Hidden at night and whenever StormNow holds, snow included.
        bool hide = StormNow || Clock.TimeOfDay == TimeOfDay.Night;
        if (Actors.TryGetValue("squawk", out var parrot) && Free("squawk"))
        {
            if (hide)
            {
                if (parrot.Visible)
                {
                    parrot.Visible = false;
                    parrot.Away = true;
                    parrot.Stop();
                }
            }
            else
            {
                if (!parrot.Visible)
                {
                    parrot.Visible = true;
                    parrot.Away = false;
                    parrot.GlobalPosition = Island.Anchors["squawk_perch"];
                }
                // Once the parrot has arrived, a new perch is chosen with chance dt/9 each frame,
                // about once every 9 s on average.
                if (parrot.Arrived && Rng.NextDouble() < dt / 9)
                {
                    var perch = Rng.Pick(new[] { "squawk_perch", "alarm_perch", "sky_b", "coconut_top" });
                    parrot.MoveTo(Island.Anchors[perch], false, false);
                }
            }
        }
        // n counts gulls present and free, so rings are numbered 1, 2, 3 in that order.
        int n = 0;
        foreach (var id in new[] { "gull_a", "gull_b", "gull_c" })
        {
            if (!Actors.TryGetValue(id, out var gull) || !Free(id)) continue;
            n++;
            if (hide) { gull.Visible = false; continue; }
            gull.Visible = true;
            gull.Away = false;
            // circling, each gull on its own ring
            float ang = (float)castT * 0.25f + n * 2.1f;
            float r = 11f + n * 2.5f;
            var p = new Vector3(Mathf.Cos(ang) * r, 9f + n * 1.3f + Mathf.Sin(ang * 2f) * 0.5f, Mathf.Sin(ang) * r * 0.7f - 2f);
            gull.Stop();
            // Eases toward the ring point at rate 2 per second, so a gull that reappears glides
            // back instead of jumping.
            gull.GlobalPosition = gull.GlobalPosition.Lerp(p, Mathf.Min(1f, (float)dt * 2f));
            // Faces along the circle's tangent, 3 units ahead.
            gull.FaceTowards(p + new Vector3(-Mathf.Sin(ang), 0, Mathf.Cos(ang)) * 3f, 1f);
            gull.PlayLogical("walk");
        }
    }

    /// <summary>
    /// Snow counts as storm weather here too.
    /// </summary>
    public bool StormNow => WeatherSystem.IsStormy(Now) || Now == Castaway.Sim.Weather.Snow;

    /// <summary>
    /// Only stores the ends; the hammock is rebuilt when damage, repair or a prop_state step calls
    /// BuildHammock.
    /// </summary>
    public void SetHammockEnds(Vector3 a, Vector3 b)
    {
        hammockA = a;
        hammockB = b;
    }

    /// <summary>
    /// Carry offset in Frank's hand per prop; only pick_up uses it, and only for Frank.
    /// </summary>
    private static Vector3 PropOffset(string id) => id switch
    {
        "fishing_rod" => new Vector3(0, 0.02f, 0.05f),
        "coconut" => new Vector3(0, 0.12f, 0.12f),
        _ => new Vector3(0, 0.1f, 0.1f),
    };

    /// <summary>
    /// The rod is held tilted 70 degrees about X.
    /// </summary>
    private static Vector3 PropRot(string id) => id == "fishing_rod" ? new Vector3(70, 0, 0) : Vector3.Zero;

    /// <summary>
    /// Putting the shorts on hides the prop and restores the leaf skirt if one is still timed, else
    /// normal; taking them off clears the wearer and shows "no_shorts".
    /// </summary>
    private void Wear(bool on)
    {
        var frank = Actors["frank"];
        var shorts = Props["shorts"];
        if (on)
        {
            shorts.Visible = false;
            shorts.Wearer = frank;
            frank.SetAppearance(Save.Appearance.ContainsKey("leaf_skirt") ? "leaf_skirt" : "normal");
            return;
        }
        shorts.Wearer = null;
        frank.SetAppearance("no_shorts");
    }

    // --------------------------------------------------------------------
    // step runners
    // --------------------------------------------------------------------

    public interface IStepRun
    {
        /// <summary>
        /// Tick returns true once the run is done. Then calls first.Finish after first has already
        /// finished, so each runner guards Finish with a done flag.
        /// </summary>
        bool Tick(double dt);
        void Finish();
    }

    /// <summary>
    /// Same action names as the cases in Begin.
    /// </summary>
    public static readonly HashSet<string> Implemented = new()
    {
        "walk_to", "run_to", "swim_to", "turn_to", "look_at", "play", "gesture", "emote", "face", "bubble",
        "pick_up", "place", "drop_on", "prop_swap", "prop_state", "set_appearance", "launch",
        "lie_down", "get_up", "sit_down", "stand_up", "camera_cue", "effect", "wait", "hide", "show",
        "throw", "enter", "exit", "move_prop", "ride", "dismount", "fly_to", "set_weather",
    };

    /// <summary>
    /// Runs for a fixed length, calling each with elapsed time clamped to len and end once.
    /// Example: len 1 with ticks of 0.6 gives each(0.6), then each(1) and end on the second tick.
    /// </summary>
    private sealed class Timed : IStepRun
    {
        private readonly double len;
        private readonly Action<double> each;
        private readonly Action end;
        private double t;
        private bool done;

        public Timed(double len, Action<double> each, Action end)
        {
            this.len = len;
            this.each = each;
            this.end = end;
        }

        public bool Tick(double dt)
        {
            t += dt;
            each?.Invoke(Math.Min(t, len));
            if (t >= len) { Finish(); return true; }
            return false;
        }

        public void Finish()
        {
            if (done) return;
            done = true;
            end?.Invoke();
        }
    }

    /// <summary>
    /// Done when ok() holds or after limit seconds; onTimeout runs only when it ends, by timeout or
    /// Finish, with ok still false.
    /// </summary>
    private sealed class Until : IStepRun
    {
        private readonly Func<bool> ok;
        private readonly double limit;
        private readonly Action onTimeout;
        private double t;
        private bool done;

        public Until(Func<bool> ok, double limit, Action onTimeout)
        {
            this.ok = ok;
            this.limit = limit;
            this.onTimeout = onTimeout;
        }

        public bool Tick(double dt)
        {
            t += dt;
            // Reaching the condition sets done, so a later Finish runs nothing.
            if (ok()) { done = true; return true; }
            if (t >= limit) { Finish(); return true; }
            return false;
        }

        public void Finish()
        {
            if (done) return;
            done = true;
            if (!ok()) onTimeout?.Invoke();
        }
    }

    /// <summary>
    /// Chains a runner with an action that runs once it ends, whether it ended by itself or was
    /// finished early.
    /// </summary>
    private sealed class Then : IStepRun
    {
        private readonly IStepRun first;
        private readonly Action after;
        private bool done;

        public Then(IStepRun first, Action after)
        {
            this.first = first;
            this.after = after;
        }

        public bool Tick(double dt)
        {
            if (first.Tick(dt)) { Finish(); return true; }
            return false;
        }

        public void Finish()
        {
            if (done) return;
            done = true;
            first.Finish();
            after();
        }
    }

    // --------------------------------------------------------------------
    // the island's own life
    // --------------------------------------------------------------------

    /// <summary>
    /// Steps through an idle activity's sequence on its own, apart from the event runner.
    /// </summary>
    public sealed class Activity
    {
        /// <summary>
        /// Uses the director's Begin and Fast, so idle steps act on the same actors and props as
        /// events.
        /// </summary>
        private readonly Director d;
        public readonly EventDef Def;
        private int i;
        private IStepRun run;
        private double age;
        private bool over;

        public Activity(Director d, EventDef def) { this.d = d; Def = def; }

        /// <summary>
        /// The same loop as RunEvent, over the activity's sequence only; any exception from a step
        /// ends the activity with its cleanup.
        /// </summary>
        public bool Tick(double dt)
        {
            age += dt;
            // Checked after adding age, so an ended activity keeps returning true.
            if (over) return true;
            // Past its timeout the activity ends, running its cleanup.
            if (age > Def.TimeoutSeconds) { End(); return true; }
            try
            {
                while (true)
                {
                    if (run == null)
                    {
                        if (i >= Def.Sequence.Count) { End(); return true; }
                        run = d.Begin(Def.Sequence[i++]);
                        if (run == null) continue;
                    }
                    if (!run.Tick(dt)) return false;
                    run = null;
                    // Zeroed so the next step begins at time 0 within this frame.
                    dt = 0;
                }
            }
            catch (Exception e)
            {
                d.Log($"idle {Def.Id}: {e.Message}");
                End();
                return true;
            }
        }

        /// <summary>
        /// Repeat calls are ignored through over. It finishes the current step, runs cleanup with
        /// Fast forced on, restores Fast, then stops and settles Frank.
        /// </summary>
        public void End()
        {
            if (over) return;
            over = true;
            run?.Finish();
            run = null;
            var fast = d.Fast;
            d.Fast = true;                              // cleanup always completes
            foreach (var st in Def.Cleanup)
                try { d.Begin(st)?.Finish(); } catch (Exception e) { d.Log($"idle cleanup {Def.Id}: {e.Message}"); }
            d.Fast = fast;
            // and nothing is left mid-air or mid-turn, the same as after any event
            foreach (var a in new[] { d.Actors["frank"] })
            {
                a.Stop();
                a.Tweaks.LookTarget = null;
                a.Tweaks.Breathing = false;
                a.Settle();
            }
        }
    }
}
