/*
 * Checks the event content in two ways: a load that must report no errors and must cover every
 * category, prop, non-frank character and registered action, and a live run that starts each event
 * in turn through the game's director. In the live run, the clock hour and the weather are set
 * from each event's own requirements before it is started. The game is then stepped with HostRun
 * frames until the director's EventEnded reports a result, and the test checks that Frank and the
 * visitors were put back.
 */
using Castaway.Game;
using Castaway.Sim;
using Xunit;

namespace Castaway.Tests;

public class EventTests
{
    /// <summary>
    /// The characters that must all be hidden again once any event has ended; Frank and Clive are
    /// checked separately below.
    /// </summary>
    static readonly string[] Visitors = { "bruce", "whale", "turtle", "crab_a", "crab_b", "crab_c", "crab_d", "crab_e", "marina",
        "tourist_a", "tourist_b", "courier", "taxman", "rival", "pirate_a", "pirate_b", "santa", "ghost", "alien", "monster" };

    [Fact]
    public void TheEventsLoadCleanAndCoverEveryCategoryCharacterAndProp()
    {
        var errors = new List<ValidationError>();
        var events = EventLoader.LoadAll([HostRun.Src + "/content/events", HostRun.Src + "/tests/events"], GameContent.Registry(), errors);

        Assert.Empty(errors);
        // The count covers both folders: the content events plus the single file under
        // tests/events.
        Assert.Equal(64, events.Count);
        Assert.All(Scheduler.DefaultCategoryWeights.Keys, c => Assert.Contains(events, e => e.Category == c));
        Assert.All(GameContent.Characters.Where(c => c != "frank"), c => Assert.Contains(events, e => e.Characters.Contains(c)));
        Assert.All(GameContent.Props, p => Assert.Contains(events, e => e.Props.Contains(p)));
        Assert.All(events.Where(e => e.Category == "seasonal"), e => Assert.NotNull(e.DateFrom));
        // Exactly one event comes from the tests folder, and its steps must use each registered
        // action at least once; both sides are compared as sorted lists of distinct names.
        var everyAction = events.Single(e => e.Source.Contains("/tests/"));
        Assert.Equal(GameContent.Actions.Order(), everyAction.Sequence.Select(s => s.Action).Distinct().Order());
    }

    [Fact]
    public void EveryEventCompletesAndTidiesUpAndTheStoriesReachTheirEnd()
    {
        var main = HostRun.Start("--no-save", "--seed=3", "--day-seconds=86400");
        var d = main.Director;
        var frank = d.Actors["frank"];
        d.AutoPick = false;
        d.Fast = true;
        string result = null;
        d.EventEnded += (_, r) => result = r;

        var everyAction = EventLoader.LoadAll([HostRun.Src + "/tests/events"], GameContent.Registry(), new());

        // Events run in ordinal order of their source path, so the order does not depend on how
        // the file system lists them, followed by the test-only event loaded above.
        foreach (var ev in d.Scheduler.Events.OrderBy(e => e.Source, StringComparer.Ordinal).Concat(everyAction))
        {
            // Morning, or no time requirement, gives 9.5; otherwise afternoon gives 14, evening 18
            // and anything else 23. An event listing both morning and evening gets 9.5, because
            // morning is tested first.
            d.Clock.SetHour(ev.TimeOfDay.Count == 0 || ev.TimeOfDay.Contains(TimeOfDay.Morning) ? 9.5
                : ev.TimeOfDay.Contains(TimeOfDay.Afternoon) ? 14 : ev.TimeOfDay.Contains(TimeOfDay.Evening) ? 18 : 23);
            // The weather is Sunny unless the event lists weather without Sunny, in which case it
            // is the first weather the event lists.
            d.Weather.Force(ev.Weather.Count == 0 || ev.Weather.Contains(Weather.Sunny) ? Weather.Sunny : ev.Weather.First(), d.Clock.NowHours, 1000);
            result = null;
            Assert.True(d.Start(ev), ev.Id);
            // Runs up to the event's timeout plus 10 seconds of 1/60 s frames, stopping as soon as
            // EventEnded has set result.
            main.Frames(ev.TimeoutSeconds + 10, () => result != null);

            Assert.True(result == "completed", $"{ev.Id}: {result}");
            Assert.True(frank.Visible && frank.Riding == null && !frank.Seated && frank.Appearance != "no_shorts",
                $"{ev.Id}: Frank visible {frank.Visible}, riding {frank.Riding?.Name}, seated {frank.Seated}, {frank.Appearance}");
            // Clive may be hidden only while the clock reads night.
            Assert.True(d.Actors["clive"].Visible || d.Clock.TimeOfDay == TimeOfDay.Night, ev.Id + ": Clive");
            Assert.All(Visitors, v => Assert.False(d.Actors[v].Visible, $"{ev.Id}: {v}"));
        }
        // After the whole run, each of the three story arcs must have its story: flag set to done
        // in the save.
        Assert.All(new[] { "raft", "crab_war", "marina" }, arc => Assert.Equal("done", d.Save.Flags.GetValueOrDefault("story:" + arc)));
    }
}
