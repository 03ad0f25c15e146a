/*
 * Holds the user's saved preferences as JSON-serialised properties, alongside the LaunchMode enum
 * that LaunchOptions sets. Load reads the file and runs Sanitised, which resets each out-of-range
 * value to the default of a fresh Settings. Save writes through a temporary file. EffectiveFps,
 * GapSeconds and RatingValue turn the stored strings and numbers into values the rest of the
 * program uses.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Castaway.Sim;

public enum LaunchMode { Windowed, Screensaver, Configure, Preview, Help }

public sealed class Settings
{
    public string Rating { get; set; } = "classic";
    public bool RealClock { get; set; } = true;
    public double DaySeconds { get; set; } = 1800;
    public string EventFrequency { get; set; } = "normal";
    public bool CinematicCamera { get; set; } = true;
    public int FpsCap { get; set; } = 60;
    public double ExitMouseJitter { get; set; } = 12;
    public string Quality { get; set; } = "high";
    public bool DynamicWeather { get; set; } = true;
    public bool SeasonalEvents { get; set; } = true;
    public bool Sound { get; set; } = false;            // muted by default
    public double MasterVolume { get; set; } = 0.7;
    public double AmbientVolume { get; set; } = 0.8;
    public double EffectsVolume { get; set; } = 0.8;
    public double MusicVolume { get; set; } = 0.5;
    public bool PowerSaving { get; set; } = false;
    public bool ShowJournalNames { get; set; } = false;
    // Other monitors while the screensaver runs: black | mirror | desktop.
    public string Screens { get; set; } = "black";

    public static readonly string[] ScreenModes = { "black", "mirror", "desktop" };
    public static readonly string[] Qualities = { "low", "medium", "high" };
    public static readonly string[] Frequencies = { "relaxed", "normal", "chaotic" };

    /// <summary>
    /// Power saving caps the rate at 30: a cap of 120 becomes 30, while 30 stays 30.
    /// </summary>
    public int EffectiveFps => PowerSaving ? Math.Min(30, FpsCap) : FpsCap;

    // Bad values folded back to defaults, per key, so one error never blanks the rest.
    public Settings Sanitised()
    {
        // A volume must be finite and within 0 to 1, so NaN or 1.5 reverts to the default.
        double V(double v, double def) => double.IsFinite(v) && v is >= 0 and <= 1 ? v : def;
        var d = new Settings();
        if (!Ratings.TryParse(Rating, out _)) Rating = d.Rating;
        // Names are matched exactly, so "High" is not accepted and becomes "high".
        if (Array.IndexOf(Qualities, Quality) < 0) Quality = d.Quality;
        if (Array.IndexOf(Frequencies, EventFrequency) < 0) EventFrequency = d.EventFrequency;
        // Only the three listed rates are kept, so 90 falls back to 60.
        if (FpsCap is not (30 or 60 or 120)) FpsCap = d.FpsCap;
        if (Array.IndexOf(ScreenModes, Screens) < 0) Screens = d.Screens;
        if (DaySeconds is < 60 or > 86400) DaySeconds = d.DaySeconds;
        if (ExitMouseJitter is < 0 or > 200) ExitMouseJitter = d.ExitMouseJitter;
        MasterVolume = V(MasterVolume, d.MasterVolume);
        AmbientVolume = V(AmbientVolume, d.AmbientVolume);
        EffectsVolume = V(EffectsVolume, d.EffectsVolume);
        MusicVolume = V(MusicVolume, d.MusicVolume);
        // Changes this instance in place and returns it, so Load can chain the call.
        return this;
    }

    /// <summary>
    /// Falls back to Classic when the stored name does not parse.
    /// </summary>
    public Rating RatingValue => Ratings.TryParse(Rating, out var r) ? r : Castaway.Sim.Rating.Classic;

    // Gap between events, seconds.
    public double GapSeconds => EventFrequency switch
    {
        "relaxed" => 40,
        "chaotic" => 4,
        _ => 15,
    };

    public static Settings Load(string path)
    {
        try
        {
            // Any exception, from an unreadable file to malformed JSON, is swallowed and yields
            // defaults. A file containing JSON null also gives defaults.
            if (File.Exists(path)) return (System.Text.Json.JsonSerializer.Deserialize<Settings>(File.ReadAllText(path)) ?? new()).Sanitised();
        } catch { }
        return new Settings();
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Write-then-rename so a crash mid-write cannot truncate the settings.
        File.WriteAllText(path + ".tmp", System.Text.Json.JsonSerializer.Serialize(this,
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
