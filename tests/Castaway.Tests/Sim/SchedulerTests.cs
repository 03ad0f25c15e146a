/*
 * Tests the Scheduler's eligibility rules, its weighted pick, forced pick and replay pick, and how
 * Stories tracks arc stages. Check builds one event that asks only for what World offers (frank,
 * fishing_rod, crate at hour 100 on a Classic, sunny morning). Each case then changes one thing
 * and reads back Eligible's result and reason.
 */
using Castaway.Sim;
using Xunit;

namespace Castaway.Tests;

public class SchedulerTests
{
    /// <summary>
    /// With Family rating and no cooldown, an event built here passes the rating and cooldown rules
    /// unless a case changes them.
    /// </summary>
    static EventDef Ev(string id, string cat = "everyday", double weight = 1) =>
        new EventDef { Id = id, Name = id, Category = cat, Rating = Rating.Family, Weight = weight, CooldownHours = 0 };

    static WorldView World() => new WorldView
    {
        Rating = Rating.Classic, Weather = Weather.Sunny, TimeOfDay = TimeOfDay.Morning, Date = new DateTime(2024, 6, 1),
        NowHours = 100, Characters = { "frank" }, Props = { "fishing_rod" }, Anchors = { "crate" },
    };

    static (bool ok, string why) Check(Action<EventDef, WorldView, SaveState> setup)
    {
        var (e, w, s) = (Ev("a"), World(), new SaveState());
        e.Characters.Add("frank"); e.Props.Add("fishing_rod"); e.Locations.Add("crate");
        setup(e, w, s);
        var ok = new Scheduler(new[] { e }).Eligible(e, w, s, out var why);
        return (ok, why);
    }

    /// <summary>
    /// Each case breaks one rule, for example: a 24-hour cooldown last run at 76.5 is 23.5 hours
    /// before 100, and a legendary event run at 100 - 720 + 1 is one hour short of 30 days. An
    /// untouched raft arc sits at stage 1, so stage 2 is refused. Stage 2 applied at 95 with a
    /// 12-hour wait has had only 5 hours. June 1 lies outside Dec 24 to Jan 3, and it is refused
    /// inside May to July once the world turns seasons off.
    /// </summary>
    public static TheoryData<string, Action<EventDef, WorldView, SaveState>> Refusals => new()
    {
        { "rating", (e, w, s) => e.Rating = Rating.AfterDark },
        { "time of day", (e, w, s) => e.TimeOfDay.Add(TimeOfDay.Night) },
        { "weather", (e, w, s) => e.Weather.Add(Weather.Fog) },
        { "cooldown", (e, w, s) => { e.CooldownHours = 24; s.LastRun["a"] = 76.5; } },
        { "recent", (e, w, s) => s.Recent.AddRange(new[] { "a", "x", "y" }) },
        { "character busy or absent", (e, w, s) => e.Characters.Add("clive") },
        { "prop busy or absent", (e, w, s) => e.Props.Add("hammock") },
        { "location busy", (e, w, s) => e.Locations.Add("camp_fire") },
        { "legendary cooldown", (e, w, s) => { e.Category = "legendary"; s.LastRun["a"] = 100 - 30 * 24 + 1; } },
        { "season", (e, w, s) => { e.DateFrom = (12, 24); e.DateTo = (1, 3); } },
        { "season", (e, w, s) => { e.DateFrom = (5, 1); e.DateTo = (7, 1); w.Seasonal = false; } },
        { "story stage", (e, w, s) => { e.StoryArc = "raft"; e.StoryStage = 2; } },
        { "story wait", (e, w, s) => { e.StoryArc = "raft"; e.StoryStage = 2; e.StoryDelayHours = 12; Stories.Apply(s, "raft:2", 95); } },
    };

    [Theory, MemberData(nameof(Refusals))]
    public void EligibleGivesTheReason(string reason, Action<EventDef, WorldView, SaveState> setup)
        => Assert.Equal((false, reason), Check(setup));

    /// <summary>
    /// Each passing case meets its rule exactly at the edge: 76 is exactly 24 hours before 100,
    /// legendary sits exactly 30 days back, and stage 2 applied at 88 plus a 12-hour wait reaches
    /// 100. With four recent entries, "a" is no longer among the newest three.
    /// </summary>
    public static TheoryData<string, Action<EventDef, WorldView, SaveState>> Passes => new()
    {
        { "nothing asked", (e, w, s) => { } },
        { "cooldown just over", (e, w, s) => { e.CooldownHours = 24; s.LastRun["a"] = 76; } },
        { "pushed out of recent", (e, w, s) => s.Recent.AddRange(new[] { "a", "x", "y", "z" }) },
        { "legendary after its days", (e, w, s) => { e.Category = "legendary"; s.LastRun["a"] = 100 - 30 * 24; } },
        { "date across the year end", (e, w, s) => { e.DateFrom = (12, 24); e.DateTo = (1, 3); w.Date = new DateTime(2025, 1, 2); } },
        { "story stage after its wait", (e, w, s) => { e.StoryArc = "raft"; e.StoryStage = 2; e.StoryDelayHours = 12; Stories.Apply(s, "raft:2", 88); } },
    };

    [Theory, MemberData(nameof(Passes))]
    public void EligibleWhenTheRuleIsMet(string _, Action<EventDef, WorldView, SaveState> setup)
        => Assert.Equal((true, (string)null), Check(setup));

    /// <summary>
    /// The second assertion uses a plain June window: June 15 is the only date here inside it, and
    /// it is outside the window that crosses the year end.
    /// </summary>
    [Theory]
    [InlineData(12, 24, true)]
    [InlineData(12, 31, true)]
    [InlineData(1, 3, true)]
    [InlineData(12, 23, false)]
    [InlineData(1, 4, false)]
    [InlineData(6, 15, false)]
    public void DateWindowAcrossTheYearEnd(int m, int d, bool inside)
    {
        Assert.Equal(inside, Scheduler.InWindow(new DateTime(2024, m, d), (12, 24), (1, 3)));
        Assert.Equal(!inside && m == 6, Scheduler.InWindow(new DateTime(2024, m, d), (6, 1), (6, 30)));
    }

    /// <summary>
    /// The rude event is above the world's Classic rating, so its 1000 weight never counts. That
    /// leaves everyday 1, animals 3 and the unlisted homebrew 1, a total of 5. So animal gets 3/5 =
    /// 0.6 and homebrew 1/5 = 0.2. Everyday's 1/5 is split by event weight, and e0 holds 8 of 16,
    /// giving 0.1.
    /// </summary>
    [Fact]
    public void PickIsCategoryFirstThenEventWeight()
    {
        var events = Enumerable.Range(0, 9).Select(i => Ev("e" + i, weight: i == 0 ? 8 : 1)).ToList();
        events.Add(Ev("animal", "animals"));
        events.Add(Ev("homebrew", "homebrew"));                      // not in the table: weight 1
        var rude = Ev("rude", "risque"); rude.Rating = Rating.AfterDark; events.Add(rude);
        var sched = new Scheduler(events);
        sched.CategoryWeights = new() { ["everyday"] = 1, ["animals"] = 3, ["risque"] = 1000 };

        // A fixed seed makes the 6000 draws repeatable, and the ranges allow for sampling spread.
        var rng = new Rng(7);
        var picks = Enumerable.Range(0, 6000).Select(_ => sched.Pick(World(), new SaveState(), rng).Id).ToList();
        double Share(Func<string, bool> f) => picks.Count(f) / (double)picks.Count;

        Assert.DoesNotContain("rude", picks);
        Assert.InRange(Share(id => id == "animal"), 0.56, 0.64);     // 3 of 5, though it is one event of eleven
        Assert.InRange(Share(id => id == "homebrew"), 0.17, 0.23);
        Assert.InRange(Share(id => id == "e0"), 0.08, 0.12);         // half of everyday's fifth
    }

    [Fact]
    public void ForcedPickIgnoresTheRulesButNotTheRating()
    {
        // wet breaks the weather, cooldown and recent rules yet is returned when forced by id.
        // rude is over the rating even when forced, and an unknown id gives null. Without a forced
        // id nothing is eligible, so Pick gives null.
        var wet = Ev("wet"); wet.Weather.Add(Weather.Cyclone); wet.CooldownHours = 99;
        var rude = Ev("rude"); rude.Rating = Rating.AfterDark;
        var sched = new Scheduler(new[] { wet, rude });
        var s = new SaveState(); s.LastRun["wet"] = 99; s.Recent.Add("wet");

        Assert.Same(wet, sched.Pick(World(), s, new Rng(1), "wet"));
        Assert.Null(sched.Pick(World(), s, new Rng(1), "rude"));
        Assert.Null(sched.Pick(World(), s, new Rng(1), "missing"));
        Assert.Null(sched.Pick(World(), s, new Rng(1)));             // nothing eligible
    }

    [Fact]
    public void PickReplayTakesTheLeastRecentlySeenReplayEvent()
    {
        // At hour 10, a last ran at 5 and b at 2, while f_new and g_new never ran. 0_story and
        // 0_clive sort first by id but are not what PickReplay returns.
        var a = Ev("a_seen_at_5"); a.CooldownHours = 24;
        var b = Ev("b_seen_at_2", "visitors"); b.CooldownHours = 24;
        var story = Ev("0_story", "story");
        var clive = Ev("0_clive", "animals"); clive.Characters.Add("clive");
        var sched = new Scheduler(new[] { a, b, story, clive, Ev("g_new", "risque"), Ev("f_new", "escape") });
        var s = new SaveState(); s.LastRun[a.Id] = 5; s.LastRun[b.Id] = 2;
        var w = World(); w.NowHours = 10;

        Assert.Equal("f_new", sched.PickReplay(w, s).Id);            // never seen first, ties by id
        s.LastRun["f_new"] = 9.9; s.LastRun["g_new"] = 9.6;           // inside MinReplayHours
        Assert.Equal(b.Id, sched.PickReplay(w, s).Id);               // oldest first, cooldown ignored
        s.Recent.Add(b.Id);
        Assert.Equal(a.Id, sched.PickReplay(w, s).Id);               // the no-repeat rule still holds
    }
}

/// <summary>
/// Where gives (stage, hours since that stage was set). An arc with no record is at stage 1, and
/// "raft:2" applied at 10.25 gives (2, 4.0) at 14.25. "done" shows stage 0 until RestartHours have
/// passed, then 1 again. The tags "raft" and "raft:3:x" change no flags, and another arc is
/// unaffected.
/// </summary>
public class StoriesTests
{
    [Fact]
    public void StagesMoveOnAndAFinishedArcRestartsAfterAWeek()
    {
        var s = new SaveState();
        Assert.Equal(1, Stories.Where(s, "raft", 5).stage);

        Stories.Apply(s, "raft:2", 10.25);
        Assert.Equal((2, 4.0), Stories.Where(s, "raft", 14.25));

        Stories.Apply(s, "raft:done", 20);
        Assert.Equal(0, Stories.Where(s, "raft", 20 + Stories.RestartHours - 0.01).stage);
        Assert.Equal(1, Stories.Where(s, "raft", 20 + Stories.RestartHours).stage);

        Stories.Apply(s, "raft", 30);
        Stories.Apply(s, "raft:3:x", 30);
        Assert.Equal(("done", "20"), (s.Flags["story:raft"], s.Flags["story:raft:at"]));
        Assert.Equal(1, Stories.Where(s, "other", 5).stage);
    }
}
