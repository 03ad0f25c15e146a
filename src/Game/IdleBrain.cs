using System.Linq;
using Castaway.Sim;
using Godot;
using Vector3 = Godot.Vector3;
namespace Castaway.Game;
public sealed class IdleBrain
{
    private readonly Director d;
    private readonly string who;
    public string Doing { get => doing; }
    private string? doing;   // set when we're committed to an errand:
                             // "act" | "to_hole" | "hole" | "to_bed" | "sleep" | "leaf" | "get_leaf" | "to_fix:x" | "fixing:x"
    private double wait = 2;
    private double sweat;
    private double leafTime;
    private Director.Activity? act;
    private readonly SaveState seen = new SaveState();   // per-actor -- what one actor has done doesn't make another's activities less fresh
    private Weather actWeather;
    public IdleBrain(Director d, string who) { this.d = d; this.who = who; }
    private void Put(string? state) => doing = state;
    /// <summary>The event the actor's carrying out right now, for tests to assert on.</summary>
    public string? ActivityId => act?.Def.Id;
    /// <summary>Drive the actor through a specific idle activity -- the tour's way in. The
    /// picker is bypassed; weather still interrupts (a storm ends the activity).</summary>
    public void Force(EventDef def) { Interrupt(); act = new Director.Activity(d, def); actWeather = d.Now; Put("act"); }
    /// <summary>Drop the actor's current activity and free the hands -- an event starting, a storm.</summary>
    public void Interrupt()
    {
        if (act == null) return;
        act.End(); act = null;
        if (doing == "act") doing = null;     // Tick's errand block will redecide; doing=="act" has no scene below it
    }
    /// <summary>Start one idle activity now, if the picker has one to offer. False when the picker has nothing.</summary>
    private bool StartActivity(Actor a)
    {
        var hit = d.IdleActs.Pick(d.View(), seen, d.Rng);
        if (hit == null) return false;
        // The activity is marked finished as it starts, so one cut short by the weather still
        // counts as seen.
        seen.NoteFinished(hit.Id, d.Clock.NowHours, witnessed: true);
        a.Tweaks.LookTarget = null;   // their idle look goes when the activity's own overrides start
        act = new Director.Activity(d, hit); actWeather = d.Now; Put("act");
        return true;
    }
    public void Tick(double dt)
    {
        var a = d.Actors[who]; var w = d.Now;
        bool night = d.Clock.TimeOfDay == TimeOfDay.Night;
        // Night counts as storm here, so every night sends the actor to the shelter bed.
        bool storm = night || d.StormNow;
        if (who == "clive")
        {
            // Clive at night or in a downpour is probably in his hole
            if (night || WeatherSystem.IsWet(w) || w == Weather.Snow || w == Weather.Cyclone)
            {
                if (doing == "hole") return;
                // He runs to the hole except at night. Setting Visible covers a walk that starts
                // right after he was hidden.
                if (doing != "to_hole") { Put("to_hole"); a.Visible = true; a.MoveTo(d.Island.Anchors["crab_hole"], run: !night); return; }
                if (a.Arrived) { Put("hole"); a.Visible = false; a.Away = true; }
                return;
            }
            // Leaving the hole undoes the hiding before he potters about again.
            if (doing == "hole") { a.Visible = true; a.Away = false; Put(null); }
            if (!a.Arrived) return;
            wait -= dt; if (wait > 0) return;
            // a slow pottering round the entrance
            Vector3 c = d.Island.Anchors["crab_hole"];
            // The offset is in [-2, 2) on X and [-1.5, 1.5) on Z around the entrance.
            var r = d.Rng; var t = new Vector3((float)(r.NextDouble() * 4 - 2), 0, (float)(r.NextDouble() * 3 - 1.5));
            var dest = Island.OnGround(c.X + t.X, c.Z + t.Z);
            if (Island.InWater(dest)) dest = c;   // if there was a stream across, he just has a small wander
            a.MoveTo(dest, run: false);
            // He pauses 2 to 7 seconds between wanders.
            wait = 2 + r.NextDouble() * 5;
            return;
        }
        // A running activity owns the actor until its phases are done or the weather turns against it. The storm
        // check comes first: end the activity, and then the ordinary wet-weather rules send the actor to shelter
        // like anyone else.
        if (act != null)
        {
            // Any change of weather since the activity began ends it, not just a storm. Interrupt
            // clears act and the "act" errand, so the rest of this tick runs the weather rules
            // below.
            if (storm || w != actWeather) Interrupt();
            else { if (act.Tick(dt)) { act = null; Put(null); wait = 0.2 + d.Rng.NextDouble() * 0.8; leafTime = 0; } return; }
            // fallthrough into the normal weather rules on the same frame
        }
        // Any leaf he's carrying is home before he gets under the tarp -- he's weatherproofed
        if (storm)
        {
            DropLeaf(a);
            if (doing == "sleep") return;
            // He runs only in a daytime storm. At night he walks.
            if (doing != "to_bed") { Put("to_bed"); a.SetFace(night ? "sleepy" : "scared"); a.MoveTo(d.Island.Anchors["shelter_bed"], run: night == false && d.StormNow); return; }
            if (a.Arrived) { Put("sleep"); a.LieDown(d.Island.Anchors["shelter_bed"], d.Island.AnchorYaw["shelter_bed"], faceDown: false); a.SetFace(night ? "sleepy" : "scared"); }
            return;
        }
        // Once the storm or night ends he gets up and waits 3 seconds before the next choice.
        if (doing == "sleep" || doing == "to_bed") { a.GetUp(); a.SetFace("neutral"); Put(null); wait = 3; return; }
        // This sits before the repair block so no repair errand starts while the actor is
        // airborne.
        if (a.Posture == Posture.Launch) return;   // mid-flight, whatever "errand" we thought we had is void
        // A wrecked thing on the beach gets fixed when the sun comes out (not in a storm, not at night)
        if (doing == null && d.Save.Damage.Count > 0)
        {
            // The tent is always repaired first. Any other damaged id sends him to hammock_side.
            string id = d.Save.Damage.ContainsKey("tent") ? "tent" : d.Save.Damage.Keys.First();
            Put("to_fix:" + id);
            a.MoveTo(id == "tent" ? d.Island.Anchors["shelter_front"] : d.Island.Anchors["hammock_side"]);
            a.SetFace("embarrassed");
            return;
        }
        if (doing != null && doing.StartsWith("to_fix:") && a.Arrived)
        {
            // "to_fix:" is 7 characters, so "to_fix:tent" yields "tent".
            Put("fixing:" + doing.Substring(7));
            a.PlayLogical(a.HasLogical("fix") ? "fix" : "push", loop: false);
            // The fix animation is given 5 seconds before the repair is applied.
            wait = 5;
            return;
        }
        if (doing != null && doing.StartsWith("fixing:"))
        {
            wait -= dt; if (wait > 0) return;
            // "fixing:" is also 7 characters, so the same offset recovers the id.
            var id = doing.Substring(7);
            d.Repair(id);
            a.SetFace("happy"); a.PlayLogical("victory", loop: true);
            Put(null);   // the next tick loops if there are more
            wait = 3; return;
        }
        bool leafWeather = w == Weather.LightRain || w == Weather.Heatwave;   // the umbrella days
        // First spell of proper daytime rain: off to pick the palm leaf. It's his now.
        if (leafWeather && doing == null && a.Arrived)
        {
            var leaf = d.Props["palm_leaf"];
            // He stops 0.5 units short of the leaf, on the side he is approaching from.
            if (leaf.Holder == null) { Put("get_leaf"); a.MoveTo(leaf.GlobalPosition + (a.GlobalPosition - leaf.GlobalPosition).Normalized() * 0.5f); return; }
        }
        // No return here: the leaf block below runs on the same tick as the pickup.
        if (doing == "get_leaf" && a.Arrived)
        {
            d.Props["palm_leaf"].Hold(a.Hand, new Vector3(0, 0.12f, 0), Vector3.Zero);
            // With wait at zero, the first leaf-weather move happens at once.
            Put("leaf"); wait = 0; leafTime = 0;
        }
        if (doing == "leaf")
        {
            if (!leafWeather) { DropLeaf(a); return; }
            leafTime += dt;
            // every so often the leaf goes back and another activity gets a chance
            if (leafTime > 25 && a.Arrived)
            {
                leafTime = 0; DropLeaf(a);
                // The leaf goes back home first, so an activity never starts with it in hand.
                if (StartActivity(a)) return;
                Put(null);
            }
            sweat -= dt;
            // During a heatwave a sweat puff appears at most every 7 seconds. The first one comes
            // at once because sweat starts at zero.
            if (w == Weather.Heatwave && sweat <= 0) { sweat = 7; Effects.Spawn(d.World, "sweat", a.GlobalPosition, 2f, a, a.Height); a.SetFace("embarrassed"); }
            if (!a.Arrived) return;
            wait -= dt; if (wait > 0) return;
            var r = d.Rng;
            if (w == Weather.Heatwave)
            {
                // in the heat he mostly stays around the camp, under the wide canopy
                if (r.NextDouble() < 0.55)
                { var dest = d.Island.Anchors[r.Pick(new[] { "palm_tall_base", "hammock_side", "shelter_front" })]; a.MoveTo(dest); wait = 0.8; }
                else { a.PlayLogical("fan", loop: false); wait = 4 + r.NextDouble() * 3; }
                return;
            }
            if (r.NextDouble() < 0.55)
            { var dest = d.Island.Anchors[r.Pick(new[] { "camp_centre", "camp_fire", "beach_east", "beach_west" })]; a.MoveTo(dest); wait = 0.8; }
            else { a.PlayLogical("leaf_umbrella", loop: false); a.SetFace(r.NextDouble() < 0.5 ? "neutral" : "embarrassed"); wait = 4 + r.NextDouble() * 4; }
            return;
        }
        if (!a.Arrived) return;
        wait -= dt; if (wait > 0) return;
        var rr = d.Rng;
        // Snow: a shiver and a cold look up.
        if (w == Weather.Snow)
        {
            a.PlayLogical("shiver", loop: false); a.SetFace("surprised");
            a.Tweaks.LookTarget = a.GlobalPosition + new Vector3(0, 6, 2);
            wait = 4; return;
        }
        if (w == Weather.Fog && rr.NextDouble() < 0.5) { a.PlayLogical("look_around", loop: false); a.SetFace("scared"); wait = 3; return; }
        a.SetFace("neutral");
        a.Tweaks.LookTarget = null;
        // the idle-activity picker first
        if (rr.NextDouble() < 0.8 && StartActivity(a)) return;
        // otherwise: hang about the camp, or have a minor-priority moment
        string[] spots = { "camp_centre", "camp_fire", "crate", "beach_east", "beach_west", "shelter_front", "palm_tall_base" };
        var spot = d.Island.Anchors[rr.Pick(spots)];
        // A spot more than 2 units away is walked to. Otherwise a small idle animation plays in
        // place.
        if (spot.DistanceTo(a.GlobalPosition) > 2) { a.MoveTo(spot); wait = 1 + rr.NextDouble() * 2; }
        else { a.PlayLogical(rr.Pick(new[] { "scratch_head", "look_around", "stretch", "yawn" }), loop: false); wait = 3; }
    }
    private void DropLeaf(Actor a)
    {
        var leaf = d.Props["palm_leaf"];
        // The leaf errand is cleared even when nobody holds the leaf, so a "get_leaf" or "leaf"
        // state cannot linger.
        if (leaf.Holder == null) { if (doing == "leaf" || doing == "get_leaf") Put(null); return; }
        leaf.PutAt(d.World, d.LeafHome);
        if (doing == "leaf" || doing == "get_leaf") Put(null);
    }
}
