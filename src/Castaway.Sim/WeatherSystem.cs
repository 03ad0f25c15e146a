using System;
using System.Collections.Generic;

namespace Castaway.Sim;

public sealed class WeatherSystem
{
    // How long a change takes to land. The skin cross-fades over exactly this.
    public const double ChangeHours = 0.25;

    public WeatherState State;

    // The preview scene pins one spell instead of rolling them - everything
    // still runs, it just stops moving, so the skin can be judged.
    public bool Dynamic = true;

    /// <summary>
    /// A null state starts from a fresh default.
    /// </summary>
    public WeatherSystem(WeatherState state) => State = state ?? new WeatherState();

    // State holds names as strings so the saves stay readable. Everything in
    // here works in the enum, and a name that won't parse falls back to sunny
    // rather than taking the whole sim down with it.
    static Weather Parse(string s) =>
        Weathers.TryParse(s, out var w) ? w : Weather.Sunny;

    public Weather Current => Parse(State.Current);
    public Weather? Next => State.Next is null ? null : Parse(State.Next);

    // How long a spell of each one runs, in in-game hours.
    public static (double Short, double Long) Spell(Weather w) => w switch
    {
        Weather.Sunny => (2, 6),
        Weather.Windy => (1, 3),
        Weather.LightRain => (0.75, 2.5),
        Weather.HeavyRain => (0.5, 2),
        Weather.Thunderstorm => (0.4, 1.2),  // storms don't last - that's what makes them storms
        Weather.Cyclone => (0.75, 1.5),
        Weather.Fog => (1, 3),
        Weather.Heatwave => (2, 5),
        Weather.Snow => (0.5, 1.2),
        _ => (1, 3),
    };

    // What comes after what. Not random walk - each owes something to the last
    // one, so weather feels like it has a direction.
    public static readonly Dictionary<Weather, (Weather To, double W)[]> Chain = new()
    {
        [Weather.Sunny] = new[] { (Weather.Sunny, 30.0), (Weather.Windy, 14.0), (Weather.LightRain, 9.0),
            (Weather.Fog, 5), (Weather.Heatwave, 6), (Weather.Snow, 0.15) },
        [Weather.Windy] = new[] { (Weather.Sunny, 12.0), (Weather.Windy, 4.0), (Weather.LightRain, 8.0), (Weather.HeavyRain, 3) },
        [Weather.LightRain] = new[] { (Weather.Sunny, 8.0), (Weather.LightRain, 3.0), (Weather.HeavyRain, 6.0), (Weather.Windy, 4), (Weather.Fog, 2) },
        [Weather.HeavyRain] = new[] { (Weather.LightRain, 8.0), (Weather.Thunderstorm, 5.0), (Weather.HeavyRain, 2), (Weather.Windy, 2) },
        [Weather.Thunderstorm] = new[] { (Weather.HeavyRain, 8.0), (Weather.LightRain, 5.0), (Weather.Cyclone, 0.6) },
        [Weather.Cyclone] = new[] { (Weather.HeavyRain, 6.0), (Weather.Thunderstorm, 2) },
        [Weather.Fog] = new[] { (Weather.Sunny, 10.0), (Weather.LightRain, 2.0), (Weather.Fog, 2) },
        [Weather.Heatwave] = new[] { (Weather.Sunny, 8.0), (Weather.Heatwave, 3.0), (Weather.Thunderstorm, 3) },
        [Weather.Snow] = new[] { (Weather.Sunny, 6.0), (Weather.Fog, 2.0), (Weather.LightRain, 1.0) },
    };

    // The weather the last Update saw: a hand-over shows between two calls, not within one.
    Weather? reported;

    // Advance the weather to `now`. Returns true if the weather just changed hands.
    public bool Update(double now, double hourOfDay, Rng rng)
    {
        // The first call has no earlier report, so it compares against the current effective
        // weather.
        var before = reported ?? Effective(now);

        if (!Dynamic)
        {
            // Pinned mode forces sunny and pushes the spell end a day ahead on every call. It
            // returns true only on the call that switches.
            State.Current = "sunny"; State.Next = null;
            State.SpellEndsHours = now + 24;
            reported = Weather.Sunny;
            return before != Weather.Sunny;
        }

        // A spell end at or below 0 counts as unset, as in a fresh state, and gets a first
        // duration here.
        if (State.SpellEndsHours <= 0) State.SpellEndsHours = now + Duration(Current, rng);

        // The change that was heading somewhere has landed.
        if (State.Next is { } n && now - State.ChangeStartedHours >= ChangeHours)
        { State.Current = n; State.Next = null; State.SpellEndsHours = now + Duration(Current, rng); }

        // The spell is running out - pick what it turns into.
        if (State.Next is null && now >= State.SpellEndsHours)
        {
            var to = PickNext(Current, hourOfDay, rng);
            // Rolling the same weather starts no change, but it does roll a new duration.
            if (to == Current) State.SpellEndsHours = now + Duration(Current, rng);
            else
            {
                State.Next = Weathers.Name(to);
                // The cross-fade is timed from here. It lands on the first Update at least
                // ChangeHours (15 minutes) later.
                State.ChangeStartedHours = now;
            }
        }

        // A change that ran for eight times its allotted time is stuck - land it.
        if (State.Next is not null && now - State.ChangeStartedHours > ChangeHours * 8)
        { State.Current = State.Next; State.Next = null; State.SpellEndsHours = now + Duration(Current, rng); }

        reported = Effective(now);
        return reported != before;
    }

    static double Duration(Weather w, Rng rng)
    {
        var (a, b) = Spell(w);
        // Uniform in [Short, Long): sunny runs 2 to 6 hours.
        return a + rng.NextDouble() * (b - a);
    }

    public static Weather PickNext(Weather from, double hourOfDay, Rng rng)
    {
        // Chain needs an entry for every Weather, or the indexer throws. All nine are present.
        var options = Chain[from];
        // From 4:30 to 9:00 fog's weight triples. At other hours it drops to 0.3 times. From
        // sunny, fog's 5 becomes 15 or 1.5.
        var misty = hourOfDay >= 4.5 && hourOfDay < 9;
        return Scheduler.WeightedPick(options, o => o.To == Weather.Fog ? o.W * (misty ? 3 : 0.3) : o.W, rng).To;
    }

    // Past halfway the skin has already started showing the new one - and
    // everything that sits on it (the events' weather rules above all) has to agree.
    public Weather Effective(double now) =>
        State.Next is { } n && Blend(now) >= 0.5 ? Next!.Value : Current;

    public float Blend(double now)
    {
        if (State.Next is null) return 0;
        // The elapsed fraction of ChangeHours, clamped: 0.1 h into a change gives 0.4.
        return (float)Math.Clamp((now - State.ChangeStartedHours) / ChangeHours, 0, 1);
    }

    public WeatherLook Look(double now)
    {
        var a = WeatherLook.Of(Current);
        if (State.Next is null) return a;
        // Smoothstep eases the fade but keeps 0.5 at 0.5, so the look is visibly halfway when
        // Effective switches.
        return WeatherLook.Lerp(a, WeatherLook.Of(Next!.Value), Smooth(Blend(now)));
    }

    static float Smooth(float t) => t * t * (3 - 2 * t);

    /// <summary>
    /// Drops any change in progress and holds w for holdHours before the next pick. The last
    /// reported weather is untouched, so the next Update still reports the hand-over.
    /// </summary>
    public void Force(Weather w, double now, double holdHours = 2)
    {
        State.Current = Weathers.Name(w); State.Next = null;
        State.SpellEndsHours = now + holdHours;
    }

    public static bool IsWet(Weather w) => w is Weather.LightRain or Weather.HeavyRain or Weather.Thunderstorm or Weather.Cyclone;
    public static bool IsStormy(Weather w) => w is Weather.HeavyRain or Weather.Thunderstorm or Weather.Cyclone;
}
