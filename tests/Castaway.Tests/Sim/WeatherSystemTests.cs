/*
 * Tests WeatherSystem over a WeatherState. A change from Current to Next lasts ChangeHours, counts
 * as the new weather past its halfway point, and is reported once by Update when it lands, after
 * which a spell end is drawn within Spell's range. Force holds a weather for a set time, a
 * non-dynamic sky goes still, and an overdue change is landed.
 */
using Castaway.Sim;
using Xunit;

namespace Castaway.Tests;

public class WeatherSystemTests
{
    /// <summary>
    /// Builds a system partway through a change that began at the given hour, with the spell ending
    /// at hour 50.
    /// </summary>
    static WeatherSystem Changing(string from, string to, double started) =>
        new WeatherSystem(new WeatherState { Current = from, Next = to, ChangeStartedHours = started, SpellEndsHours = 50 });

    [Fact]
    public void ChangeLandsAfterChangeHoursAndIsReportedOnce()
    {
        var ws = Changing("sunny", "light_rain", 10);
        var rng = new Rng(1);
        var reported = new List<double>();
        // While inside the change window, Update keeps Next pending and reports nothing.
        for (double t = 10; t < 10 + WeatherSystem.ChangeHours; t += 0.05)
        {
            if (ws.Update(t, 12, rng)) reported.Add(t);
            Assert.Equal("light_rain", ws.State.Next);
        }
        Assert.Equal(Weather.Sunny, ws.Effective(10.12));
        Assert.Equal(Weather.LightRain, ws.Effective(10.13));        // past halfway the new one counts

        if (ws.Update(10 + WeatherSystem.ChangeHours, 12, rng)) reported.Add(10.25);
        Assert.Equal((Weather.LightRain, (string)null), (ws.Current, ws.State.Next));
        var (lo, hi) = WeatherSystem.Spell(Weather.LightRain);
        Assert.InRange(ws.State.SpellEndsHours, 10.25 + lo, 10.25 + hi);
        Assert.Single(reported);                                      // the hand-over is reported, once
    }

    [Fact]
    public void ForceHoldsUntilItsTimeThenTheSkyMovesOn()
    {
        var ws = Changing("sunny", "fog", 20);
        var rng = new Rng(2);
        // Forcing at hour 20 with a 3-hour hold replaces the pending change at once, so Next is
        // cleared.
        ws.Force(Weather.Heatwave, 20, holdHours: 3);
        Assert.Equal((Weather.Heatwave, (string)null), (ws.Effective(20.2), ws.State.Next));

        // At 22.9 the hold still stands. At 23 it ends, and the sky either starts a new change
        // then or draws a longer spell, so the test accepts either outcome.
        ws.Update(22.9, 14, rng);
        Assert.Equal((Weather.Heatwave, (string)null), (ws.Current, ws.State.Next));
        ws.Update(23, 14, rng);
        Assert.True(ws.State.Next != null ? ws.State.ChangeStartedHours == 23 : ws.State.SpellEndsHours > 23);
    }

    [Fact]
    public void StillSkyWhenNotDynamic()
    {
        var ws = Changing("cyclone", "heavy_rain", 0);
        // With Dynamic off, the first Update turns the cyclone into sunny with no Next and a spell
        // end of 29. Later updates report nothing, and the unchanged Rng state shows that nothing
        // was drawn.
        ws.Dynamic = false;
        var rng = new Rng(3);
        var seed = rng.State;

        Assert.True(ws.Update(5, 12, rng));
        Assert.Equal(("sunny", (string)null, 29.0), (ws.State.Current, ws.State.Next, ws.State.SpellEndsHours));
        Assert.False(ws.Update(40, 12, rng));
        Assert.Equal(seed, rng.State);                               // nothing was rolled
    }

    [Fact]
    public void StuckChangeIsLanded()
    {
        var ws = Changing("sunny", "heavy_rain", 10);
        // An Update eight change lengths plus one hour past the start lands heavy_rain directly
        // rather than leaving it pending, and sets a new spell end.
        ws.Update(10 + WeatherSystem.ChangeHours * 8 + 1, 12, new Rng(4));
        Assert.Equal(("heavy_rain", (string)null), (ws.State.Current, ws.State.Next));
        Assert.True(ws.State.SpellEndsHours > 13);
    }
}
