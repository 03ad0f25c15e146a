namespace Castaway.Game;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

/// <summary>
/// Micro-profiler for the hot game paths. All instances dormant unless on;
/// when on, accumulates ticks by name until reported.
/// </summary>
public static class Prof
{
    public static bool On;
    readonly static Dictionary<string, long> ticks = new();
    static long frames;
    /// <summary>
    /// Records elapsed ticks under name when disposed, but only if profiling was on at both ends.
    /// </summary>
    public readonly struct Scope : System.IDisposable
    {
        readonly string name;
        readonly long start;
        public Scope(string n) { name = n; start = On ? Stopwatch.GetTimestamp() : 0; }
        public void Dispose()
        {
            // A scope opened while off has start 0, so switching On mid-scope never adds an
            // interval counted from zero.
            if (!On || start == 0) return;
            ticks.TryGetValue(name, out long t);
            ticks[name] = t + Stopwatch.GetTimestamp() - start;
        }
    }
    public static Scope Time(string name) => new(name);
    public static void Frame() { if (On) frames++; }
    /// <summary>One line of milliseconds per frame per path; resets the counters.</summary>
    public static string Report()
    {
        // No counted frames gives an empty report and avoids dividing by zero.
        if (frames == 0)
            return "";
        // Ticks become milliseconds per frame: ticks × 1000 / Frequency / frames, largest first.
        string s = string.Join(" ", ticks.OrderByDescending(kv => kv.Value)
            .Select(kv => $"{kv.Key}={kv.Value * 1000.0 / Stopwatch.Frequency / frames:0.00}"));
        ticks.Clear();
        frames = 0;
        return s;
    }
}
