using System.Globalization;

namespace Castaway.Sim;

/// <summary>
/// Multi-day story arcs. A finished arc starts over a week (game time)
/// after it ended.
/// </summary>
public static class Stories
{
    public const double RestartHours = 168;   // a week of game time

    public static (int stage, double elapsed) Where(SaveState s, string arc, double now)
    {
        // A missing or unparsable timestamp becomes -infinity, so elapsed is +infinity and every
        // wait counts as met.
        var at = s.Flags.TryGetValue($"story:{arc}:at", out var sv)
            && double.TryParse(sv, NumberStyles.Float, CultureInfo.InvariantCulture, out var t)
            ? t : double.NegativeInfinity;
        double elapsed = now - at;

        // An arc with no flag yet starts at stage 1.
        if (!s.Flags.TryGetValue($"story:{arc}", out var value)) return (1, elapsed);
        // An arc marked done at 100 h reads stage 0 at 250 h and stage 1 again from 268 h.
        if (value == "done") return elapsed >= RestartHours ? (1, elapsed) : (0, elapsed);
        // An unparsable stage falls back to 1.
        return (int.TryParse(value, out var n) ? n : 1, elapsed);
    }

    // story_stage effects: "storyarc:N" or "storyarc:done".
    public static void Apply(SaveState s, string effect, double now)
    {
        var p = effect.Split(':');
        // Effects with no colon or with extra colons are ignored without error.
        if (p.Length != 2) return;
        s.Flags[$"story:{p[0]}"] = p[1];
        // The "R" format round-trips the double, so Where reads back the exact time.
        s.Flags[$"story:{p[0]}:at"] = now.ToString("R", CultureInfo.InvariantCulture);
    }
}
