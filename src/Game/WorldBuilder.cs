/*
 * Builds the whole game scene under a host node and returns the Director that runs it. Build
 * creates the world root, island, sky and camera, then resolves launch options against saved
 * settings to set up the save, random seed, clock and event list. Next it creates the characters
 * and props and places each at a named island anchor, hiding the ones that begin away or offstage.
 * All of these objects are handed to a new Director, which is added to the host last. ApplyQuality
 * sets shadow atlas size and antialiasing at once and defers the environment and light switches to
 * a later idle call.
 */
using Godot;
using System;
using System.Collections.Generic;
using Castaway.Sim;

namespace Castaway.Game;
public static class WorldBuilder
{
    /// <summary>
    /// Launch options override settings wherever both are given, and every problem or status
    /// message is appended to diagnostics.
    /// </summary>
    public static Director Build(Node host, Viewport vp, Settings settings, LaunchOptions options, List<string> diagnostics)
    {
        var world = new Node3D { Name = "World" };
        host.AddChild(world);

        var island = new Island { Name = "Island" };
        world.AddChild(island);
        var sky = new DayNight { Name = "Sky" };
        world.AddChild(sky);
        // The sky takes the island's ocean and ground materials, so the island must exist before
        // this point.
        sky.Ocean = island.OceanMat;
        sky.Ground = island.GroundMat;
        ApplyQuality(vp, settings.Quality, sky);

        var cam = new CameraRig { Name = "Camera", Cinematic = settings.CinematicCamera, Island = island };
        world.AddChild(cam);

        // A rating given at launch wins over the one in settings, and the same applies to the save
        // directory over Main.UserDir.
        var settingsRating = options.Rating ?? settings.RatingValue;
        var saveDir = options.SaveDir ?? Main.UserDir;
        // With NoSave the store stays null, so a fresh SaveState is built on the next line in
        // place of a loaded one.
        var store = options.NoSave ? null : new SaveStore(saveDir + "/world.json");
        var seed = options.Seed ?? (ulong)DateTime.UtcNow.Ticks;
        var save = store?.Load(() => new SaveState { RngState = seed }) ?? new SaveState { RngState = seed };
        if (store?.LastProblem != null) diagnostics.Add("save: " + store.LastProblem);
        // A seed given at launch replaces the RNG state restored from the save, so the requested
        // seed takes effect even when a save was loaded.
        if (options.Seed != null) save.RngState = seed;

        // The clock runs accelerated if any timing or tour option is given, or if settings turn
        // off the real clock.
        bool accel = options.DaySeconds != null || options.StartHour != null || options.TourDir != null || !settings.RealClock;
        // Day length comes from DaySeconds, then 86400 if touring, then settings; for example,
        // TourDir alone gives 86400. The clock resumes from the saved minutes.
        var clock = new SimClock(accel, options.DaySeconds ?? (options.TourDir != null ? 86400 : settings.DaySeconds), save.SimMinutes);
        if (options.StartHour is double sh) clock.SetHour(sh);

        var errs = new List<ValidationError>();
        // Events come from built-in and user folders, and invalid files land in errs and are
        // skipped.
        var events = EventLoader.LoadAll(new[] { "res://content/events", Main.UserDir + "/events" }, GameContent.Registry(), errs, Main.ListEvents);
        foreach (var e in errs) diagnostics.Add("event file skipped: " + e);
        diagnostics.Add($"{events.Count} events loaded; rating {Ratings.Name(settingsRating)}; clock {(accel ? "accelerated" : "real time")}");

        var actors = new Dictionary<string, Actor>();
        // The dictionary indexers below throw if an id is missing from GameContent.Characters.
        foreach (var id in GameContent.Characters) { var a = Actor.Make(id); world.AddChild(a); actors[id] = a; }
        cam.Frank = actors["frank"];
        actors["frank"].GlobalPosition = island.Anchors["camp_centre"];
        actors["clive"].GlobalPosition = island.Anchors["crab_hole"];
        // Visitors start hidden and marked Away at their entry anchors, and all five crabs share
        // crab_hole.
        foreach (var (id, at) in new[] { ("bruce", "bruce_far"), ("whale", "whale_spot"), ("turtle", "turtle_sea"), ("marina", "rock_water"),
            ("crab_a", "crab_hole"), ("crab_b", "crab_hole"), ("crab_c", "crab_hole"), ("crab_d", "crab_hole"), ("crab_e", "crab_hole") })
        { var a = actors[id]; a.GlobalPosition = island.Anchors[at]; a.Visible = false; a.Away = true; }
        actors["squawk"].GlobalPosition = island.Anchors["squawk_perch"];
        foreach (var id in new[] { "tourist_a", "tourist_b", "courier", "taxman", "rival", "pirate_a", "pirate_b", "santa" })
        { var a = actors[id]; a.GlobalPosition = island.Anchors["offshore"]; a.Visible = false; a.Away = true; }
        foreach (var (id, at) in new[] { ("ghost", "ghost_spot"), ("alien", "ufo_low"), ("monster", "monster_spot") })
        { var a = actors[id]; a.GlobalPosition = island.Anchors[at]; a.Visible = false; a.Away = true; }

        var props = new Dictionary<string, Prop>();
        foreach (var id in GameContent.Props) { var p = PropFactory.Make(id); world.AddChild(p); props[id] = p; }
        props["fishing_rod"].PutAt(world, island.Anchors["crate"] + new Vector3(0.35f, 0, 0.1f), new Vector3(0, 0, 70));
        props["coconut"].PutAt(world, island.Anchors["coconut_top"]);
        // A chained assignment hides the fish, shorts and leaf skirt together.
        props["fish"].Visible = props["shorts"].Visible = props["leaf_skirt"].Visible = false;
        props["shorts"].Wearer = actors["frank"];
        var A = island.Anchors;
        props["pot"].PutAt(world, A["cook_spot"]);
        props["pan"].PutAt(world, A["crate"] + new Vector3(0.4f, 0.62f, -0.5f));
        props["pancake"].Visible = false;
        props["bucket"].PutAt(world, A["crate"] + new Vector3(-0.5f, 0, 0.5f));
        props["bottle"].PutAt(world, A["crate"] + new Vector3(-0.2f, 0.62f, -0.1f), new Vector3(0, 0, 90));
        props["soap"].Visible = false;
        props["kite"].Visible = false;
        props["rocket"].Visible = false;
        props["catapult"].Visible = false;
        // The anchor yaw is stored in radians while the rotation argument is in degrees, so it is
        // converted and then turned by -90.
        props["laundry"].PutAt(world, A["washing_line"], new Vector3(0, Mathf.RadToDeg(island.AnchorYaw["washing_line"]) - 90, 0));
        props["magazine"].PutAt(world, A["reading_log"] + new Vector3(0.25f, 0.06f, 0));
        props["sandcastle"].PutAt(world, A["sandcastle_spot"]);
        props["alarm_clock"].PutAt(world, A["bedside"]);
        props["raft"].PutAt(world, A["raft_build"] + Vector3.Up * 0.05f, new Vector3(0, 30, 0));
        props["sos_rocks"].PutAt(world, A["sos_spot"]);
        props["plane"].PutAt(world, A["plane_start"]);
        props["plane"].Visible = false;
        props["rocket"].PutAt(world, A["rocket_pad"]);
        props["catapult"].PutAt(world, A["catapult_spot"], new Vector3(0, -90, 0));
        // Offstage props are parked 30 units below the offshore anchor and hidden.
        foreach (var id in new[] { "towel", "tourist_boat", "cruise_ship", "pirate_ship", "rowboat", "yacht", "rescue_ship", "crate_raft", "parcel", "card_table",
            "bottles", "volley_net", "ball", "ufo", "manual", "treasure", "computer", "solar_panel", "podium", "crown", "cloth", "shower", "dinner_table", "flower", "flag",
            "pumpkin", "present", "bbq", "santa_hat", "coconut_cup" })
        { props[id].PutAt(world, A["offshore"] + Vector3.Down * 30); props[id].Visible = false; }
        props["fancy_hut"].PutAt(world, A["hut_spot"]);
        props["wood_pile"].PutAt(world, A["plans_spot"] + new Vector3(1.6f, 0, 0.6f));
        props["sand_plans"].PutAt(world, A["plans_spot"]);
        var leafHome = Island.OnGround(-1.9f, 0.9f) + Vector3.Up * 0.02f;
        props["palm_leaf"].PutAt(world, leafHome, new Vector3(0, 35, 0));
        // Both hammock ends sit 1.25 above points at radius -3 at the two hammock angles.
        var hL = Island.Polar(Island.HammockADeg, -3) + Vector3.Up * 1.25f;
        var hR = Island.Polar(Island.HammockBDeg, -3) + Vector3.Up * 1.25f;
        // Each end is pulled 0.25 toward the other, so ends 4 apart finish 3.5 apart.
        var hd = (hR - hL).Normalized(); hL += hd * 0.25f; hR -= hd * 0.25f;
        // Hammock state comes from the save flags and defaults to "whole".
        PropFactory.BuildHammock(props["hammock"], hL, hR, save.Flags.GetValueOrDefault("hammock", "whole"));

        // The Rng is seeded from save.RngState after any launch seed has replaced it.
        var director = new Director { Name = "Director", Island = island, Camera = cam, Sky = sky, World = world, Actors = actors, Props = props,
            Scheduler = new Scheduler(events), Save = save, Store = store, Clock = clock, Rng = new Rng(save.RngState), Settings = settings, Rating = settingsRating, ForceEvent = options.ForceEvent };
        director.SetHammockEnds(hL, hR);
        director.LeafHome = leafHome;
        director.Weather = new WeatherSystem(save.Weather) { Dynamic = settings.DynamicWeather };
        if (options.Weather != null) director.Weather.Force(options.Weather.Value, clock.NowHours, 6);
        var fx = new WeatherFx { Name = "WeatherFx", Sky = sky, Island = island, Cam = cam.Cam };
        world.AddChild(fx);
        director.Fx = fx;

        // The Director is added last, so it enters the tree with every reference already set.
        host.AddChild(director);
        // The sky starts at the clock's hour, so the first frame matches the loaded time.
        sky.Hour = clock.Hour;
        return director;
    }

    public static void ApplyQuality(Viewport vp, string q, DayNight sky)
    {
        // Any quality string other than "low" or "medium" gets the largest atlas.
        int size = q switch { "low" => 1024, "medium" => 2048, _ => 4096 };
        RenderingServer.DirectionalShadowAtlasSetSize(size, true);
        vp.Msaa3D = q switch { "low" => Viewport.Msaa.Disabled, "medium" => Viewport.Msaa.Msaa2X, _ => Viewport.Msaa.Msaa4X };
        // The environment switches run later in a deferred call, and QualityLate returns without
        // changes if the sky's environment is still null.
        Callable.From(() => QualityLate(q, sky)).CallDeferred();
    }
    static void QualityLate(string q, DayNight sky)
    {
        if (sky?.Env?.Environment == null) return;
        // SSAO is on only for "high", while glow and moon shadows are on for every level except
        // "low". Sun shadows are always on.
        sky.Env.Environment.SsaoEnabled = q == "high";
        sky.Env.Environment.GlowEnabled = q != "low";
        sky.Sun.ShadowEnabled = true;
        sky.Moon.ShadowEnabled = q != "low";
    }
}
