/*
 * Tests that command-line words become a launch mode, a preview window handle and a set of
 * optional values, with each bad value reported as its own problem string while its field keeps
 * its default. The tests also check that Settings loads, sanitises and saves as JSON. Two Settings
 * objects are compared by their serialised JSON, so every public value is checked at once.
 */
using Castaway.Sim;
using Xunit;

namespace Castaway.Tests;

public class LaunchOptionsTests
{
    /// <summary>
    /// Each line is split on spaces, so "/p 4242" arrives as two arguments while "-p:4242" is one,
    /// and both give the handle 4242. The cases show that slash and dash prefixes and the long "--"
    /// names are all accepted.
    /// </summary>
    [Theory]
    [InlineData("/S", LaunchMode.Screensaver, 0L)]
    [InlineData("/c:4242", LaunchMode.Configure, 0L)]   // Windows passes the owner window with /c; it is ignored
    [InlineData("/p 4242", LaunchMode.Preview, 4242L)]
    [InlineData("-p:4242", LaunchMode.Preview, 4242L)]
    [InlineData("/?", LaunchMode.Help, 0L)]
    [InlineData("--fullscreen", LaunchMode.Screensaver, 0L)]
    [InlineData("--windowed", LaunchMode.Windowed, 0L)]
    [InlineData("--configure", LaunchMode.Configure, 0L)]
    [InlineData("--help", LaunchMode.Help, 0L)]
    public void Modes(string line, LaunchMode mode, long hwnd)
    {
        var o = LaunchOptions.Parse(line.Split(' '));
        Assert.Empty(o.Problems);
        Assert.Equal(mode, o.Mode);
        Assert.Equal(hwnd, o.PreviewParent);
    }

    /// <summary>
    /// A bare "/p", or one followed by a word that is not a number, still selects Preview mode and
    /// yields exactly one problem, rather than falling back to another mode.
    /// </summary>
    [Theory]
    [InlineData("/p")]
    [InlineData("/p notahandle")]
    public void PreviewWithoutHandleIsAProblem(string line)
    {
        var o = LaunchOptions.Parse(line.Split(' '));
        Assert.Equal(LaunchMode.Preview, o.Mode);
        Assert.Equal(new[] { "preview needs a window handle" }, o.Problems);
    }

    /// <summary>
    /// Every flag and every key=value option is given at once, each with a valid value, so no
    /// problems are expected and each value must land in its own field.
    /// </summary>
    [Fact]
    public void EveryOptionWithAGoodValue()
    {
        var o = LaunchOptions.Parse(new[] {
            "--screensaver", "--cover-others", "--test-mirror", "--diagnostics", "--no-save", "--save-dir=/tmp/s",
            "--rating=after_dark", "--day-seconds=60", "--hour=23.5", "--seed=42", "--force-event=fishing",
            "--tour=/tmp/t", "--tour-only=fishing", "--shot=a.png", "--shot-seconds=2.5", "--weather=light_rain" });
        Assert.Empty(o.Problems);
        Assert.Equal(LaunchMode.Screensaver, o.Mode);
        Assert.True(o.CoverOthers && o.TestMirror && o.Diagnostics && o.NoSave);
        Assert.Equal(("/tmp/s", "fishing", "/tmp/t", "fishing", "a.png"), (o.SaveDir, o.ForceEvent, o.TourDir, o.TourOnly, o.ShotPath));
        Assert.Equal(Rating.AfterDark, o.Rating);
        Assert.Equal(60, o.DaySeconds);
        Assert.Equal(23.5, o.StartHour);
        Assert.Equal(42UL, o.Seed);
        Assert.Equal(2.5, o.ShotSeconds);
        Assert.Equal(Weather.LightRain, o.Weather);
    }

    /// <summary>
    /// Each case sits just past an edge: 59.9 is under the minimum of 60, 24 and -0.5 fall outside
    /// the hour range, and -1 is refused for the unsigned seed. "42" shows that a number is not
    /// read as a weather.
    /// </summary>
    [Theory]
    [InlineData("--rating=spicy", "rating must be family, classic or after_dark")]
    [InlineData("--day-seconds=59.9", "day-seconds must be a number of at least 60")]
    [InlineData("--hour=24", "hour must be 0-23.99")]
    [InlineData("--hour=-0.5", "hour must be 0-23.99")]
    [InlineData("--seed=-1", "seed must be a whole number")]
    [InlineData("--shot-seconds=0", "shot-seconds must be positive")]
    [InlineData("--weather=drizzle", "unknown weather drizzle")]
    [InlineData("--weather=42", "unknown weather 42")]
    [InlineData("--bogus=1", "unknown option --bogus")]
    [InlineData("/x", "unknown option /x")]
    [InlineData("stray", "unknown argument stray")]
    public void BadValuesAreProblemsAndLeaveDefaults(string arg, string problem)
    {
        var o = LaunchOptions.Parse(new[] { arg });
        Assert.Equal(new[] { problem }, o.Problems);
        // After a bad argument the nullable options stay null, ShotSeconds keeps 6.0, and the mode
        // stays Windowed, which is what Parse gives when no mode argument is present.
        Assert.Equal((null, null, null, null, null, 6.0), (o.Rating, o.DaySeconds, o.StartHour, o.Seed, o.Weather, o.ShotSeconds));
        Assert.Equal(LaunchMode.Windowed, o.Mode);
    }
}

public class SettingsTests
{
    static string Json(Settings s) => System.Text.Json.JsonSerializer.Serialize(s);

    [Fact]
    public void BrokenFileLoadsDefaults()
    {
        using var t = new TempDir();
        var path = t.File("settings.json");
        // "lots" cannot become the number FpsCap, so the whole load must equal a fresh Settings,
        // which drops the valid Rating along with the bad field.
        File.WriteAllText(path, "{ \"Rating\": \"family\", \"FpsCap\": \"lots\" }");
        Assert.Equal(Json(new Settings()), Json(Settings.Load(path)));
    }

    [Fact]
    public void SanitisedFoldsEachBadValueBackOnItsOwn()
    {
        // Each bad value is one step outside its range (59 seconds, jitter 201, volume 1.01 or
        // -0.1, NaN), and Sanitised must reset each one to its default without touching the good
        // fields beside it.
        var s = new Settings
        {
            Rating = "spicy", Quality = "ultra", EventFrequency = "often", FpsCap = 75, Screens = "hologram",
            DaySeconds = 59, ExitMouseJitter = 201, MasterVolume = 1.01, AmbientVolume = double.NaN, EffectsVolume = -0.1,
            // good values, at the edges, that must survive
            MusicVolume = 0, Sound = true, DynamicWeather = false,
        }.Sanitised();
        var d = new Settings();
        Assert.Equal((d.Rating, d.Quality, d.EventFrequency, d.FpsCap, d.Screens),
                     (s.Rating, s.Quality, s.EventFrequency, s.FpsCap, s.Screens));
        Assert.Equal((d.DaySeconds, d.ExitMouseJitter, d.MasterVolume, d.AmbientVolume, d.EffectsVolume),
                     (s.DaySeconds, s.ExitMouseJitter, s.MasterVolume, s.AmbientVolume, s.EffectsVolume));
        Assert.Equal((0.0, true, false), (s.MusicVolume, s.Sound, s.DynamicWeather));

        // Values that sit exactly on the accepted edges (120 fps, 86400 seconds, jitter 0, volume
        // 1) must pass through Sanitised unchanged, which the test checks by comparing identical
        // JSON.
        var edges = new Settings { Rating = "after_dark", Quality = "low", EventFrequency = "chaotic", FpsCap = 120,
            Screens = "desktop", DaySeconds = 86400, ExitMouseJitter = 0, MasterVolume = 1 };
        var before = Json(edges);
        Assert.Equal(before, Json(edges.Sanitised()));
    }

    [Fact]
    public void SaveThenLoad()
    {
        using var t = new TempDir();
        // The "new" folder does not exist yet, so Save has to create it before writing.
        var path = Path.Combine(t.Path, "new", "settings.json");
        var s = new Settings { Rating = "family", RealClock = false, DaySeconds = 600, EventFrequency = "relaxed",
            FpsCap = 30, Quality = "low", Sound = true, MasterVolume = 0.25, Screens = "mirror", PowerSaving = true };
        s.Save(path);
        // No file with a .tmp suffix may be left beside the settings after saving.
        Assert.False(File.Exists(path + ".tmp"));
        Assert.Equal(Json(s), Json(Settings.Load(path)));
    }
}
