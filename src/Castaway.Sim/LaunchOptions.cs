/*
 * Turns command-line arguments into one LaunchOptions value in a single pass. Windows-style
 * single-letter switches and long "--key=value" options set the launch mode and per-run overrides.
 * Bad or unknown input is added to Problems instead of throwing, which leaves the caller to report
 * it. Later arguments override earlier ones, so "--windowed /s" ends in screensaver mode. HelpText
 * is the user-facing summary of the main options.
 */
using System.Globalization;

namespace Castaway.Sim;

public sealed class LaunchOptions
{
    /// <summary>
    /// Stays Windowed, the enum's first member, when no mode switch appears.
    /// </summary>
    public LaunchMode Mode;
    /// <summary>
    /// Stays 0 when no preview switch was given or its handle failed to parse.
    /// </summary>
    public long PreviewParent;
    public Rating? Rating;
    public double? DaySeconds;
    public double ShotSeconds = 6;
    public double? StartHour;
    public ulong? Seed;
    public string? ForceEvent, TourDir, TourOnly;
    public Weather? Weather;
    public string? ShotPath;
    public bool NoSave;
    public string? SaveDir;
    public bool Diagnostics;
    public bool CoverOthers;
    public bool TestMirror;
    public List<string> Problems = new();

    // Windows screensaver arguments arrive as /s /c /p <hwnd>.
    public static LaunchOptions Parse(IReadOnlyList<string> args)
    {
        var o = new LaunchOptions();
        for (int i = 0; i < args.Count; i++)
        {
            var raw = args[i];
            // A single dash counts as a short switch only when no second dash follows it, so
            // "--screensaver" goes to the long-option branch. A lone "-" or "/" is shorter than
            // two characters and is reported as an unknown argument.
            if (raw.Length >= 2 && (raw[0] == '/' || (raw[0] == '-' && raw[1] != '-')))
            {
                var body = raw[1..];
                char c = char.ToLowerInvariant(body[0]);
                // The value may be glued on with ':' or '=', so "/p:1234", "/p=1234" and "/p1234"
                // all give "1234". A bare "/p" gives null.
                string? val = body.Length > 1 ? body[1..].TrimStart(':', '=') : null;
                // Only the first letter is matched, ignoring case, so "/S" and "/sfoo" both select
                // screensaver. Only the preview case reads the value.
                switch (c)
                {
                    case 's': o.Mode = LaunchMode.Screensaver; break;
                    case 'c': o.Mode = LaunchMode.Configure; break;
                    case 'l': case 'p':
                        o.Mode = LaunchMode.Preview;
                        // A missing or empty inline value takes the next argument as the handle
                        // and skips past it, so "/p 1234" works as two arguments.
                        var hwnd = string.IsNullOrEmpty(val) && i + 1 < args.Count ? args[++i] : val;
                        if (!long.TryParse(hwnd, NumberStyles.Integer, CultureInfo.InvariantCulture, out o.PreviewParent))
                            o.Problems.Add("preview needs a window handle");
                        break;
                    case '?': case 'h': o.Mode = LaunchMode.Help; break;
                    default: o.Problems.Add($"unknown option {raw}"); break;
                }
                continue;
            }
            if (!raw.StartsWith("--"))
            {
                o.Problems.Add($"unknown argument {raw}");
                continue;
            }
            // Splits at the first '=' only, so a value may itself contain '='. Without '=' the
            // value is null, which the number options reject and the path options store as null.
            var parts = raw[2..].Split('=', 2);
            var key = parts[0];
            var val2 = parts.Length > 1 ? parts[1] : null;
            switch (key)
            {
                case "screensaver": case "fullscreen": o.Mode = LaunchMode.Screensaver; break;
                case "cover-others": o.CoverOthers = true; break;
                case "test-mirror": o.TestMirror = true; break;
                case "windowed": o.Mode = LaunchMode.Windowed; break;
                case "configure": o.Mode = LaunchMode.Configure; break;
                case "help": o.Mode = LaunchMode.Help; break;
                case "diagnostics": o.Diagnostics = true; break;
                case "no-save": o.NoSave = true; break;
                case "save-dir": o.SaveDir = val2; break;
                case "rating":
                    if (Ratings.TryParse(val2, out var r)) o.Rating = r;
                    else o.Problems.Add("rating must be family, classic or after_dark");
                    break;
                case "day-seconds":
                    // Numbers are read with the invariant culture, so "1800.5" parses the same on
                    // every locale. Anything under 60, like 30, is rejected and DaySeconds stays
                    // null.
                    if (double.TryParse(val2, NumberStyles.Float, CultureInfo.InvariantCulture, out var ds) && ds >= 60)
                        o.DaySeconds = ds;
                    else o.Problems.Add("day-seconds must be a number of at least 60");
                    break;
                case "hour":
                    // Fractional hours are allowed, so 13.5 means half past one, but 24 itself is
                    // rejected.
                    if (double.TryParse(val2, NumberStyles.Float, CultureInfo.InvariantCulture, out var hr) && hr is >= 0 and < 24)
                        o.StartHour = hr;
                    else o.Problems.Add("hour must be 0-23.99");
                    break;
                case "seed":
                    if (ulong.TryParse(val2, out var sd)) o.Seed = sd;
                    else o.Problems.Add("seed must be a whole number");
                    break;
                case "force-event": o.ForceEvent = val2; break;
                case "tour": o.TourDir = val2; break;
                case "tour-only": o.TourOnly = val2; break;
                case "shot": o.ShotPath = val2; break;
                case "shot-seconds":
                    // Zero and negative values are rejected, leaving the default of 6.
                    if (double.TryParse(val2, NumberStyles.Float, CultureInfo.InvariantCulture, out var ss) && ss > 0)
                        o.ShotSeconds = ss;
                    else o.Problems.Add("shot-seconds must be positive");
                    break;
                case "weather":
                    if (Weathers.TryParse(val2, out var w)) o.Weather = w;
                    else o.Problems.Add($"unknown weather {val2}");
                    break;
                default: o.Problems.Add($"unknown option --{key}"); break;
            }
        }
        return o;
    }

    /// <summary>
    /// Lists only the main options. Switches such as --seed, --weather, --tour and --shot are
    /// accepted by Parse but not described here.
    /// </summary>
    public const string HelpText =
        "Castaway Chronicles - an animated castaway screensaver\n\n" +
        "  castaway-chronicles                 run in a window (demo)\n" +
        "  castaway-chronicles --screensaver   full screen; any key, click or mouse move exits\n" +
        "  castaway-chronicles --configure     settings window\n" +
        "  Windows: /s (run)  /c (settings)  /p <HWND> (preview)\n\n" +
        "  --rating=family|classic|after_dark  humour rating for this run\n" +
        "  --day-seconds=N                     accelerated clock: one day lasts N seconds (default: real time)\n" +
        "  --diagnostics                       print what loaded and any problems, then continue\n" +
        "  --help                              this text";
}
