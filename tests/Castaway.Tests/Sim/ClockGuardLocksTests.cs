/*
 * Unit tests of the Sim layer run without the engine. They cover one idle event's trip from the
 * scheduler to a saved file and back, all-or-nothing resource locks, the exit guard's grace and
 * jitter rules, and the sim clock in its accelerated and wall-clock modes.
 */
using Castaway.Sim;
using Xunit;

namespace Castaway.Tests;

public class JourneyTests
{
    // One idle event from content to disk: load, pick, lock, finish, save, reload.
    [Fact]
    public void AnIdleEventRunsAndIsRemembered()
    {
        var errors = new List<ValidationError>();
        var sched = new Scheduler(IdleContent.Load(errors));
        var world = new WorldView { Rating = Rating.Family, Weather = Weather.Sunny, TimeOfDay = TimeOfDay.Morning,
            NowHours = 10, Characters = { "frank" }, Props = { "fishing_rod", "magazine", "hammock", "bucket" } };
        var save = new SaveState();
        var locks = new ResourceLocks();

        // Seed 3 picks an event from the idle content for a sunny family morning with only Frank
        // and four props present.
        var ev = sched.Pick(world, save, new Rng(3));
        Assert.True(sched.Eligible(ev, world, save, out _));
        // Clive is not in the world, so the picked event must not need him.
        Assert.DoesNotContain("clive", ev.Characters);
        Assert.True(locks.TryReserve(ev));
        locks.Release(ev);
        // Finishing the event as witnessed must count it once and put it in both recent and
        // discovered, as the reload below shows.
        save.NoteFinished(ev.Id, world.NowHours, witnessed: true);

        using var t = new TempDir();
        var store = new SaveStore(t.File("save.json"));
        store.Save(save);
        var back = store.Load(() => null);
        Assert.Equal((1, ev.Id, ev.Id), (back.EventsRun, back.Recent.Single(), back.Discovered.Single()));
        // Straight after finishing, the same event is refused with the reason recent.
        Assert.False(sched.Eligible(ev, world, back, out var why));
        Assert.Equal("recent", why);
    }
}

public class ResourceLocksTests
{
    /// <summary>
    /// Builds a bare event that needs only the given characters, props and locations; a null list
    /// becomes empty.
    /// </summary>
    static EventDef Ev(string id, string[] chars, string[] props = null, string[] places = null) => new EventDef
    { Id = id, Characters = chars.ToList(), Props = (props ?? new string[0]).ToList(), Locations = (places ?? new string[0]).ToList() };

    [Fact]
    public void ReservesAllOrNothingAndReleasesOnlyItsOwn()
    {
        var locks = new ResourceLocks();
        var fishing = Ev("fishing", new[] { "frank" }, new[] { "fishing_rod" }, new[] { "fishing_rock" });
        var crab = Ev("crab", new[] { "clive" }, places: new[] { "beach_west" });
        var raid = Ev("raid", new[] { "squawk" }, new[] { "fishing_rod" });

        Assert.True(locks.TryReserve(fishing));
        Assert.True(locks.TryReserve(crab));
        Assert.False(locks.TryReserve(raid));                        // the rod is taken
        Assert.True(locks.IsFree("character:squawk"));               // and nothing was half-taken
        // Locations are held under anchor: keys, characters under character: and props under
        // prop:.
        Assert.False(locks.IsFree("anchor:fishing_rock"));

        locks.Release(fishing);
        // Fishing held Frank, the rod and the rock; releasing it leaves only crab's two locks.
        Assert.Equal(2, locks.Count);                                // clive and his beach stay held
        Assert.True(locks.TryReserve(raid));
        Assert.False(locks.IsFree("prop:fishing_rod"));
    }
}

public class ExitGuardTests
{
    [Fact]
    public void KeysAndClicksExitOnlyAfterTheGrace()
    {
        var g = new ExitGuard(jitterPixels: 12, graceSeconds: 1.5);
        // At exactly the grace time a key counts; 0.01 s earlier it does not.
        Assert.False(g.OnKeyOrButton(1.49));
        Assert.True(g.OnKeyOrButton(1.5));
    }

    [Fact]
    public void MouseExitsBeyondJitterFromWhereItRestedDuringTheGrace()
    {
        var g = new ExitGuard(12, 1.5);
        Assert.False(g.OnMouseMove(0, 0, 0.1));
        Assert.False(g.OnMouseMove(500, 300, 1.0));                  // still settling: becomes the baseline
        Assert.False(g.OnMouseMove(512, 288, 2.0));                  // a twitch
        // A move of 12 px on both axes, about 17 px in a straight line, is still a twitch, but
        // 12.5 px on one axis exits, so the limit is not the straight-line distance.
        Assert.True(g.OnMouseMove(500, 312.5, 2.1));

        var late = new ExitGuard(12, 1.5);
        Assert.False(late.OnMouseMove(900, 900, 5));                 // first sighting after the grace is the baseline
        // A move of 20 px from that baseline exits at once.
        Assert.True(late.OnMouseMove(880, 900, 5.1));
    }
}

public class SimClockTests
{
    [Fact]
    public void AcceleratedClockRunsOnAdvanceAndWrapsTheDay()
    {
        // A 10 s day is raised to 60 s; the clock starts at 23:30.
        var c = new SimClock(accelerated: true, daySeconds: 10, startMinutes: 23 * 60 + 30);
        Assert.Equal(60, c.DaySeconds);                              // floor of a minute per day
        c.Advance(1.25);                                             // 1.25 s of 60 s = 30 minutes
        // Half an hour from 23:30 is midnight: Hour wraps to 0 while NowHours keeps counting to
        // 24, and midnight counts as night.
        Assert.Equal((0.0, 24.0, TimeOfDay.Night), (c.Hour, c.NowHours, c.TimeOfDay));

        c.SetHour(7.5);
        // SetHour moves within the current day, so NowHours becomes 24 + 7.5.
        Assert.Equal((7.5, 31.5, TimeOfDay.Morning), (c.Hour, c.NowHours, c.TimeOfDay));
        // A start of −30 minutes wraps back to 23:30.
        Assert.Equal(23.5, new SimClock(true, 60, -30).Hour);
    }

    [Fact]
    public void RealClockFollowsTheWallAndIgnoresAdvance()
    {
        var at = new DateTime(2024, 12, 24, 17, 45, 36);
        var c = new SimClock(accelerated: false, daySeconds: 600, startMinutes: 0, now: () => at);
        // In wall-clock mode the advance of an hour must change nothing.
        c.Advance(3600);
        // 17:45:36 is 17 + 45/60 + 36/3600 = 17.76 hours.
        Assert.Equal((17.76, TimeOfDay.Evening, at.Date), (c.Hour, c.TimeOfDay, c.Date));
        // NowHours is the number of hours from DateTime.UnixEpoch to the wall time.
        Assert.Equal((at - DateTime.UnixEpoch).TotalHours, c.NowHours);
    }
}
