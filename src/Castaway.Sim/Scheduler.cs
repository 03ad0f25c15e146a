/*
 * Chooses which event runs next. Eligible tests an event against the world view and save state and
 * returns the reason for the first check that fails. Pick draws a category by weight, then an
 * event within that category by weight. PickReplay instead takes the least recently seen eligible
 * event from the replay categories. WeightedPick also chooses an event's outcome.
 */
namespace Castaway.Sim;

public sealed class Scheduler
{
    public static readonly Dictionary<string, double> DefaultCategoryWeights = new()
    {
        ["everyday"] = 40, ["escape"] = 10, ["risque"] = 10, ["animals"] = 10,
        ["story"] = 12, ["visitors"] = 12, ["supernatural"] = 4, ["rare"] = 1.9,
        ["legendary"] = 0.1, ["seasonal"] = 30,
    };

    /// <summary>
    /// A copy, so editing one scheduler's weights leaves the shared defaults untouched.
    /// </summary>
    public Dictionary<string, double> CategoryWeights = new(DefaultCategoryWeights);
    public int NoRepeatCount = 3;
    public double MinReplayHours = 0.5;

    private readonly List<EventDef> events;
    public IReadOnlyList<EventDef> Events => events;

    public Scheduler(IEnumerable<EventDef> events) => this.events = events.ToList();

    public bool Eligible(EventDef e, WorldView w, SaveState s, out string? why)
        => Eligible(e, w, s, out why, ignoreCooldown: false);

    // Replay mode ignores cooldown: the character rule is what stops two
    // events running at once.
    bool Eligible(EventDef e, WorldView w, SaveState s, out string? why, bool ignoreCooldown)
    {
        why = null;
        if (e.Rating > w.Rating) { why = "rating"; return false; }
        // An empty list allows any time of day, and the weather list below works the same way.
        if (e.TimeOfDay.Count > 0 && !e.TimeOfDay.Contains(w.TimeOfDay)) { why = "time of day"; return false; }
        if (e.Weather.Count > 0 && !e.Weather.Contains(w.Weather)) { why = "weather"; return false; }
        if (!ignoreCooldown && s.LastRun.TryGetValue(e.Id, out var last) && w.NowHours - last < e.CooldownHours)
        { why = "cooldown"; return false; }
        // Only the last NoRepeatCount ids in Recent block an event. With 3, an id that is fourth
        // from the end no longer blocks.
        if (s.Recent.TakeLast(NoRepeatCount).Contains(e.Id)) { why = "recent"; return false; }

        if (e.Characters.Any(c => !w.Characters.Contains(c))) { why = "character busy or absent"; return false; }
        if (e.Props.Any(p => !w.Props.Contains(p))) { why = "prop busy or absent"; return false; }
        if (e.Locations.Any(l => !w.Anchors.Contains(l))) { why = "location busy"; return false; }

        // Legendary events also wait out a cooldown counted in days.
        if (e.Category == "legendary" && s.LastRun.TryGetValue(e.Id, out var leg)
            && w.NowHours - leg < s.LegendaryCooldownDays * 24)
        { why = "legendary cooldown"; return false; }

        if (e.DateFrom is var (fm, fd))
        {
            // DateTo is assumed set whenever DateFrom is, and seasonal events also need the
            // world's Seasonal switch on.
            if (!w.Seasonal || !InWindow(w.Date, (fm, fd), e.DateTo!.Value)) { why = "season"; return false; }
        }
        if (e.StoryArc is { } arc)
        {
            // An arc that has never begun reports stage 1 with infinite elapsed time, so its first
            // stage runs at once. A finished arc reports stage 0 until RestartHours pass.
            var (stage, elapsed) = Stories.Where(s, arc, w.NowHours);
            if (stage != e.StoryStage) { why = "story stage"; return false; }
            if (e.StoryStage > 1 && elapsed < e.StoryDelayHours) { why = "story wait"; return false; }
        }
        return true;
    }

    // forceId ignores weights, cooldowns and weather so QA can run any event on demand.
    public EventDef? Pick(WorldView w, SaveState s, Rng rng, string? forceId = null)
    {
        if (forceId != null)
        {
            var forced = events.FirstOrDefault(e => e.Id == forceId);
            // Only the rating is checked for a forced id. An unknown id, or one above the current
            // rating, gives null.
            return forced != null && forced.Rating <= w.Rating ? forced : null;
        }
        var pool = events.Where(e => Eligible(e, w, s, out _)).ToList();
        if (pool.Count == 0) return null;
        // Category first, then event: each category's chance stays constant
        // as new events are added, instead of being diluted by the event count.
        var cats = pool.Select(e => e.Category).Distinct().OrderBy(c => c, StringComparer.Ordinal).ToList();
        // Categories were sorted ordinally above, so the same rng gives the same pick whatever
        // order events were loaded in. An unlisted category weighs 1. With everyday (40) against
        // rare (1.9), everyday wins about 40/41.9, or 95%, of the time.
        var cat = WeightedPick(cats, c => CategoryWeights.TryGetValue(c, out var v) ? v : 1, rng);
        var inCat = pool.Where(e => e.Category == cat).ToList();
        // inCat is never empty, because cat was drawn from categories present in the pool.
        return WeightedPick(inCat, e => e.Weight, rng);
    }

    // Replay categories only, least recently seen first, ignoring cooldown:
    // the character rule is what keeps two from running at once.
    public static readonly HashSet<string> ReplayCategories = new() { "everyday", "escape", "risque", "animals", "visitors" };

    public EventDef? PickReplay(WorldView w, SaveState s)
    {
        // Never-run events count as last seen at double.MinValue, so they pass the MinReplayHours
        // gap and sort first. Ties fall back to Id order.
        double LastSeen(EventDef e) => s.LastRun.TryGetValue(e.Id, out var t) ? t : double.MinValue;
        return events
            .Where(e => ReplayCategories.Contains(e.Category)
                && Eligible(e, w, s, out _, ignoreCooldown: true)
                && w.NowHours - LastSeen(e) >= MinReplayHours)
            .OrderBy(LastSeen)
            .ThenBy(e => e.Id, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    // month/day window, wraps the year end (24 Dec - 3 Jan: from > to).
    public static bool InWindow(DateTime d, (int m, int d) from, (int m, int d) to)
    {
        // Dates become month*100+day, so 5 January is 105. Against a wrapping window from 1224 to
        // 103 that date falls outside, while 101 falls inside.
        var v = d.Month * 100 + d.Day;
        var a = from.m * 100 + from.d;
        var b = to.m * 100 + to.d;
        return a <= b ? (v >= a && v <= b) : (v >= a || v <= b);
    }

    public static T WeightedPick<T>(IReadOnlyList<T> items, Func<T, double> weight, Rng rng)
    {
        double total = 0;
        // Negative weights count as zero. If every weight is zero, the index comes from rng.Range
        // instead.
        foreach (var it in items) total += Math.Max(0, weight(it));
        if (total <= 0) return items[rng.Range(0, items.Count)];
        // Example: weights 2, 1 and 1 give a total of 4. A roll of 2.5 drops to 0.5 after the
        // first item and to -0.5 after the second, so the second item is returned.
        double roll = rng.NextDouble() * total;
        foreach (var it in items)
        {
            roll -= Math.Max(0, weight(it));
            if (roll < 0) return it;
        }
        // Reached only if rounding leaves roll at or above zero after the last item.
        return items[^1];
    }

    /// <summary>
    /// Events without outcomes give null instead of reaching WeightedPick with an empty list.
    /// </summary>
    public static EventOutcome? PickOutcome(EventDef e, Rng rng)
        => e.Outcomes.Count == 0 ? null : WeightedPick(e.Outcomes, o => o.Weight, rng);
}
