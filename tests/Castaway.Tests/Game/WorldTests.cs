/*
 * Starts the game in a fresh tree with HostRun.Start and steps it frame by frame. The tests check
 * the built island and the day's idle acts, weather-driven use of the palm leaf, Frank's rig and
 * napping pose, model orientation, the screensaver's exit rules, and saving on quit. The last test
 * instead runs the whole host once to check the diagnostics for bad arguments and for invalid user
 * events.
 */
using Castaway.Game;
using Castaway.Sim;
using Godot;
using Xunit;

namespace Castaway.Tests;

public class WorldTests
{
    [Fact]
    public void TheIslandIsBuiltAndTheDayRunsWithIdleActs()
    {
        var main = HostRun.Start("--no-save", "--day-seconds=60", "--seed=7");
        var d = main.Director;
        // There must be one actor for each content character and one prop for each content prop.
        Assert.Equal(GameContent.Characters.Length, d.Actors.Count);
        Assert.Equal(GameContent.Props.Length, d.Props.Count);
        d.AutoPick = false;
        var log = new List<string>();
        d.Log = log.Add;

        string act = null, finished = null;
        // The callback remembers the current activity and sets finished when the activity changes
        // away from a non-null value, so an act must start and then end or be replaced; a null
        // activity keeps the last one. Stepping stops once that has happened and a weather line
        // has been logged, and Frames must not report that the game quit.
        Assert.True(main.Frames(120, () =>
        {
            if (act != null && d.FrankActivity != act) finished = act;
            act = d.FrankActivity ?? act;
            return finished != null && log.Any(l => l.StartsWith("weather: "));
        }));

        Assert.NotNull(finished);
        Assert.Contains(log, l => l.StartsWith("weather: "));
        // The sky's hour must match the clock to 3 decimal places.
        Assert.Equal(d.Clock.Hour, d.Sky.Hour, 3);

        // Collects the local positions of every mesh under the SOS rocks; each position must have
        // only itself within 0.05, so no two stones overlap.
        var stones = d.Props["sos_rocks"].FindChildren("*", "MeshInstance3D", true, false).Cast<Node3D>().Select(s => s.Position).ToList();
        Assert.All(stones, s => Assert.Single(stones, o => o.DistanceTo(s) < 0.05f));
        var courier = d.Actors["courier"];
        // At x = 40 the courier must end up swimming, with its height set to its SwimDepth once
        // Settle has run.
        courier.GlobalPosition = new Vector3(40, 0, 0);
        courier.Settle();
        Assert.Equal((Posture.Swim, courier.SwimDepth), (courier.Posture, courier.GlobalPosition.Y));
    }

    [Fact]
    public void EachSpellOfRainOrHeatGetsAFullHoldOfThePalmLeaf()
    {
        var main = HostRun.Start("--no-save", "--seed=5", "--day-seconds=86400", "--hour=11");
        var d = main.Director;
        var leaf = d.Props["palm_leaf"];
        d.AutoPick = false;

        // Rain and heatwave must each get someone holding the leaf for 20 s, and the sunny spell
        // between them must free it.
        foreach (var (w, hold) in new[] { (Weather.LightRain, 20), (Weather.Sunny, 0), (Weather.Heatwave, 20) })
        {
            d.Weather.Force(w, d.Clock.NowHours, 6);
            // Waits up to 60 s for the holder state to match the weather, then runs the full hold
            // and checks again, so a hold that ends early fails.
            main.Frames(60, () => (leaf.Holder != null) == (hold > 0));
            main.Frames(hold);
            Assert.Equal(hold > 0, leaf.Holder != null);
        }
    }

    [Fact]
    public void FrankHasEveryMoveTheIdleActsNameHisFaceAndHisHand()
    {
        var frank = HostRun.Start("--no-save").Director.Actors["frank"];
        // Gathers every anim or gesture that idle content gives Frank in play, gesture or emote
        // steps, across sequences and outcome steps; steps that name neither give null and are
        // dropped.
        var moves = IdleContent.Load(new()).SelectMany(e => e.Sequence.Concat(e.Outcomes.SelectMany(o => o.Steps)))
            .Where(s => s.Action is "play" or "gesture" or "emote" && s.Str("actor") == "frank")
            .Select(s => s.Str("anim") ?? s.Str("gesture")).Where(m => m is not (null or "pushups")).Distinct().ToList();   // pushups is no clip (Director)

        Assert.NotEmpty(moves);
        Assert.All(moves, m => Assert.True(frank.HasLogical(m), m));
        Assert.Single(frank.FindChildren("Face", "MeshInstance3D", true, false));
        Assert.Single(frank.FindChildren("Beard", "MeshInstance3D", true, false));
        // Frank's hand must be a bone attachment on Fist.R.
        Assert.Equal("Fist.R", Assert.IsType<BoneAttachment3D>(frank.Hand).BoneName);
    }

    [Fact]
    public void FrankNappingLiesFaceUpOnTopOfTheHammock()
    {
        var main = HostRun.Start("--no-save", "--hour=14", "--weather=sunny", "--force-event=afternoon_nap");
        var frank = main.Director.Actors["frank"];
        // Waits up to 60 s for the lying posture; the assert below catches the case where it never
        // came.
        main.Frames(60, () => frank.Posture == Posture.Lie);

        // The tour's measure: the head's forward turned up, the hips well off the ground.
        var sk = frank.Skeleton;
        int head = sk.FindBone("Head");
        var hips = sk.GlobalTransform * sk.GetBoneGlobalPose(sk.FindBone("Hips")).Origin;
        // The head bone's global rotation times the inverse of its rest rotation is how far the
        // head has turned from rest; applying that and the skeleton's basis to Frank's forward
        // gives the way the face points in world space.
        var up = (sk.GlobalTransform.Basis * sk.GetBoneGlobalPose(head).Basis * sk.GetBoneGlobalRest(head).Basis.Inverse() * frank.Forward).Normalized();
        Assert.Equal(Posture.Lie, frank.Posture);
        // Face up means the unit face vector has a Y above 0.5; the hips must sit more than 0.45
        // above the island surface at their own x and z.
        Assert.True(up.Y > 0.5f && hips.Y > Island.Height(hips.X, hips.Z) + 0.45f, $"facing up {up.Y:0.00}, hips {hips.Y:0.00}");
    }

    [Fact]
    public void ATurtleModelLongerAlongXStillRunsAlongItsHeading()
    {
        var turtle = HostRun.Start("--no-save").Director.Actors["turtle"];
        turtle.ModelYaw = Mathf.Pi / 2;   // as BuildTurtle turns such a model
        // The model is turned a quarter turn, so its long local X axis, not its Z axis, must end
        // up along the heading after FaceTowards.
        turtle.Model.Rotation = new Vector3(0, turtle.ModelYaw, 0);
        var to = new Vector3(3, 0, 1);
        turtle.FaceTowards(turtle.GlobalPosition + to);

        var along = turtle.Model.GlobalTransform.Basis.X.Normalized();
        // Abs lets the long side point either way along the heading, within about 8 degrees
        // (cosine above 0.99).
        Assert.True(Mathf.Abs(along.Dot(to.Normalized())) > 0.99f, $"long side {along}");
    }

    [Fact]
    public void TheScreensaverQuitsOnlyPastTheGraceAndTheJitter()
    {
        var main = HostRun.Start("--screensaver", "--test-mirror", "--no-save");
        // With --test-mirror, Main must hold exactly one child Window, with one camera under it.
        var mirror = main.GetChildren().OfType<Window>().Single();
        Assert.Single(mirror.FindChildren("*", "Camera3D", true, false));

        main.Frames(1);
        // A key one frame in and the first mouse position must not quit; a move of 10 px in each
        // axis from that position also must not, but a point 30 px away quits within 0.1 s.
        main._Input(new InputEventKey { Keycode = Key.Space, Pressed = true });
        main._Input(new InputEventMouseMotion { GlobalPosition = new Vector2(500, 500) });
        Assert.True(main.Frames(1));
        main._Input(new InputEventMouseMotion { GlobalPosition = new Vector2(510, 490) });
        Assert.True(main.Frames(0.1));
        main._Input(new InputEventMouseMotion { GlobalPosition = new Vector2(530, 500) });
        Assert.False(main.Frames(0.1));

        main = HostRun.Start("--screensaver", "--test-mirror", "--no-save");
        main.Frames(2);
        // After 2 s, a key pushed to the mirror window rather than to the main one also quits.
        main.GetTree().PushInput(new InputEventKey { Keycode = Key.Space, Pressed = true }, main.GetChildren().OfType<Window>().Single());
        Assert.False(main.Frames(0.1));
    }

    [Fact]
    public void TheWorldIsSavedOnQuitAndReadBackWithTheSettings()
    {
        var dir = HostRun.TempDir();
        // The FpsCap of 7 in the file must read back as 60.
        File.WriteAllText(dir + "/settings.json", "{\"Rating\": \"family\", \"FpsCap\": 7}");
        var main = HostRun.Start("--save-dir=" + dir, "--hour=9", "--seed=5");
        Assert.Equal(("family", 60), (main.Settings.Rating, main.Settings.FpsCap));
        main.Frames(1);
        var minutes = main.Director.Save.SimMinutes;
        // Escape quits, and quitting must write world.json into the save folder.
        main.GetTree().PushInput(new InputEventKey { Keycode = Key.Escape, Pressed = true });
        Assert.False(main.Frames(0.1));
        Assert.True(File.Exists(dir + "/world.json"));

        main = HostRun.Start("--save-dir=" + dir, "--day-seconds=600");
        // The second start, without --hour or --seed, must read the same sim minutes back, to 3
        // places.
        Assert.Equal(minutes, main.Director.Save.SimMinutes, 3);
    }

    [Fact]
    public void BadArgumentsAndInvalidUserEventsAreReported()
    {
        var events = HostRun.NewUserDir() + "/events";
        Directory.CreateDirectory(events);
        // A user event holding only schema_version and an id with a capital letter, so it fails to
        // load and must be reported as skipped.
        File.WriteAllText(events + "/mine.json", "{\"schema_version\": 1, \"id\": \"Mine\"}");
        // The typed Escape ends the run; --rating=spicy is not a rating, so an argument diagnostic
        // is printed.
        var (code, output) = HostRun.Run("key Escape", "--", "--no-save", "--rating=spicy", "--diagnostics");
        Assert.Equal(0, code);
        Assert.Contains("diagnostics: argument: ", output);
        Assert.Contains("diagnostics: event file skipped: " + events + "/mine.json: ", output);
    }
}
