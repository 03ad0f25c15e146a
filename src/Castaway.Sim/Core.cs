/*
 * Provides the shared vocabulary of ratings, times of day and weather, with lenient parsing and
 * canonical names, plus an island clock, a seeded random generator, the built-in content lists and
 * the JSON event loader. LoadAll asks a lister for (path, text) pairs in each folder. Each text
 * goes through Parse, which builds an EventDef and records structural errors, and then through
 * Validate, which checks every name against a ContentRegistry. An event is kept only if both
 * stages add no errors for it and its id was not already taken. Problems are appended to
 * caller-supplied error lists instead of being thrown, so one bad file never stops a load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Runtime.InteropServices;

namespace Castaway.Sim
{
    // ----- shared vocabulary ---------------------------------------------

    public enum Rating { Family, Classic, AfterDark }

    /// <summary>
    /// Name and TryParse round-trip, because TryParse strips the underscore that Name puts into
    /// "after_dark".
    /// </summary>
    public static class Ratings
    {
        public static bool TryParse(string s, out Rating r)
        {
            // Null becomes empty, then the value is trimmed, lowercased and stripped of
            // underscores, hyphens and spaces, so "After-Dark", "after_dark" and "AFTER DARK" all
            // reach "afterdark". Single letters are accepted as well.
            switch ((s ?? "").Trim().ToLowerInvariant().Replace("_", "").Replace("-", "").Replace(" ", ""))
            {
                case "family": case "f": r = Rating.Family; return true;
                case "classic": case "c": r = Rating.Classic; return true;
                case "afterdark": case "a": r = Rating.AfterDark; return true;
                // On failure the out value is still set to Classic, so a caller that ignores the
                // return value gets Classic rather than Family.
                default: r = Rating.Classic; return false;
            }
        }
        public static string Name(Rating r) => r == Rating.Family ? "family" : r == Rating.AfterDark ? "after_dark" : "classic";
    }

    public enum TimeOfDay { Morning, Afternoon, Evening, Night }

    public static class Times
    {
        /// <summary>
        /// The double remainder folds any hour into [0, 24), negative ones included. For example,
        /// -3 gives ((-3 % 24) + 24) % 24 = 21, which is Night, and 25 gives 1, also Night. Lower
        /// bounds are inclusive, so 17.0 is Evening and 21.0 is Night.
        /// </summary>
        public static TimeOfDay Of(double hour)
        {
            hour = ((hour % 24) + 24) % 24;
            if (hour >= 6 && hour < 12) return TimeOfDay.Morning;
            if (hour >= 12 && hour < 17) return TimeOfDay.Afternoon;
            if (hour >= 17 && hour < 21) return TimeOfDay.Evening;
            return TimeOfDay.Night;
        }
        /// <summary>
        /// Matching ignores case and strips underscores. Enum.TryParse also accepts numeric
        /// strings, so "2" yields Evening; IsDefined rejects numbers outside the declared members,
        /// such as "9".
        /// </summary>
        public static bool TryParse(string s, out TimeOfDay t)
            => Enum.TryParse((s ?? "").Replace("_", ""), true, out t) && Enum.IsDefined(t);
        /// <summary>
        /// Produces "morning", "night" and so on, which TryParse reads back because it ignores
        /// case.
        /// </summary>
        public static string Name(TimeOfDay t) => t.ToString().ToLowerInvariant();
    }

    public enum Weather { Sunny, LightRain, HeavyRain, Thunderstorm, Windy, Fog, Heatwave, Cyclone, Snow }

    public static class Weathers
    {
        /// <summary>
        /// "light_rain" loses its underscore and matches LightRain case-insensitively, so every
        /// name from Name parses back.
        /// </summary>
        public static bool TryParse(string s, out Weather w)
            => Enum.TryParse((s ?? "").Replace("_", ""), true, out w) && Enum.IsDefined(w);
        /// <summary>
        /// Only the two-word members get an underscore; the rest are plain lowercase, e.g.
        /// Thunderstorm becomes "thunderstorm".
        /// </summary>
        public static string Name(Weather w) => w switch
        {
            Weather.LightRain => "light_rain", Weather.HeavyRain => "heavy_rain",
            _ => w.ToString().ToLowerInvariant()
        };
    }

    // ----- clock ----------------------------------------------------------

    /// <summary>
    /// The island clock. In accelerated mode the day lasts DaySeconds of real
    /// time and the clock only advances through Advance.
    /// </summary>
    public sealed class SimClock
    {
        public bool Accelerated { get; }
        public double DaySeconds { get; }
        public double SimMinutes { get; private set; }   // accelerated: minutes since day 0, 00:00

        /// <summary>
        /// DaySeconds is floored at 60, which keeps the divisor in Advance positive. The now
        /// delegate defaults to local DateTime.Now, and a caller can substitute its own time
        /// source.
        /// </summary>
        public SimClock(bool accelerated, double daySeconds, double startMinutes, Func<DateTime> now = null)
        {
            Accelerated = accelerated;
            DaySeconds = Math.Max(60.0, daySeconds);
            SimMinutes = startMinutes;
            this.now = now ?? (() => DateTime.Now);
        }
        private Func<DateTime> now;

        /// <summary>
        /// Keeps the current day number and replaces only the time within that day. For example,
        /// SimMinutes 3000 (day 2, 02:00) with SetHour(18) gives 2*1440 + 1080 = 3960. The hour is
        /// not clamped, so SetHour(30) lands at 06:00 of the next day. In real-time mode Hour
        /// ignores SimMinutes, so this has no visible effect there.
        /// </summary>
        public void SetHour(double hour)
        {
            var day = Math.Floor(SimMinutes / 1440.0);
            SimMinutes = day * 1440.0 + hour * 60.0;
        }

        /// <summary>
        /// Converts real seconds to island minutes in proportion to the day length. With DaySeconds
        /// 600, Advance(10) adds 10 * 1440 / 600 = 24 minutes. In real-time mode it does nothing.
        /// </summary>
        public void Advance(double realSeconds)
        {
            if (Accelerated)
                SimMinutes += realSeconds * 1440.0 / DaySeconds;
        }

        public double Hour
        {
            get
            {
                // Real-time mode reads the wall clock as a fractional hour, e.g. 14:30:00 gives
                // 14.5.
                if (!Accelerated) { var d = now(); return d.Hour + d.Minute / 60.0 + d.Second / 3600.0; }
                // C#'s % keeps the sign of SimMinutes, so a negative remainder is shifted up by
                // one day to stay in [0, 1440).
                var m = SimMinutes % 1440.0;
                if (m < 0) m += 1440;
                return m / 60.0;
            }
        }

        /// <summary>A wall-clock-ish number for cooldowns, in hours.</summary>
        public double NowHours
        {
            // Accelerated mode counts total island hours since day 0, so the value grows only
            // through Advance or SetHour. Real-time mode returns hours elapsed between the Unix
            // epoch and now().
            get { return Accelerated ? SimMinutes / 60.0 : (now() - DateTime.UnixEpoch).TotalHours; }
        }

        /// <summary>
        /// Derived from Hour, so it follows whichever mode the clock is in.
        /// </summary>
        public TimeOfDay TimeOfDay => Times.Of(Hour);

        /// <summary>The island's calendar date (for "on this date" events).</summary>
        public DateTime Date => now().Date;
    }

    // ----- rng ------------------------------------------------------------

    /// <summary>Deterministic xorshift64* generator.</summary>
    public sealed class Rng
    {
        public ulong State { get; set; }
        /// <summary>
        /// A zero seed is replaced with a fixed nonzero constant, because the xorshift steps map a
        /// zero state to zero forever.
        /// </summary>
        public Rng(ulong seed) { State = seed == 0 ? 0x9E3779B97F4A7C15UL : seed; }

        /// <summary>
        /// The three shift-xor steps update the stored state. The returned value is that state
        /// multiplied by a constant, with ulong arithmetic wrapping modulo 2^64, so State holds the
        /// value before multiplication.
        /// </summary>
        public ulong Next()
        {
            var x = State;
            x ^= x >> 12; x ^= x << 25; x ^= x >> 27;
            State = x;
            return x * 2685821657736338717UL;
        }

        /// <summary>
        /// Keeps the top 53 bits and scales them by 2^-53, giving a double in [0, 1) on an even
        /// grid of 2^53 points.
        /// </summary>
        public double NextDouble() => (Next() >> 11) * (1.0 / (1UL << 53));
        /// <summary>
        /// The cast truncates toward zero, and the product is never negative, so this floors. For
        /// example, Range(2, 5) with NextDouble 0.999 gives 2 + (int)2.997 = 4, and hiExclusive
        /// equal to lo always returns lo.
        /// </summary>
        public int Range(int lo, int hiExclusive) => lo + (int)(NextDouble() * (hiExclusive - lo));
        /// <summary>
        /// On an empty list Range(0, 0) is 0, so the indexer is asked for element 0 and throws.
        /// </summary>
        public T Pick<T>(IReadOnlyList<T> xs) => xs[Range(0, xs.Count)];
    }

    // ----- content registry (the legal vocabulary for events) -------------

    public static class GameContent
    {
        /// <summary>
        /// Builds a new registry on every call by copying the static arrays into fresh sets.
        /// Callers can add further content to the result without touching the arrays, and UnionWith
        /// drops any repeats.
        /// </summary>
        public static ContentRegistry Registry()
        {
            var r = new ContentRegistry();
            r.Actions.UnionWith(Actions);
            r.Characters.UnionWith(Characters);
            r.Props.UnionWith(Props);
            r.Anchors.UnionWith(Anchors);
            r.Faces.UnionWith(Faces);
            r.Effects.UnionWith(Effects);
            r.Categories.UnionWith(Categories);
            return r;
        }

        /// <summary>
        /// Every step's action must be in this set; Validate skips all other checks on a step whose
        /// action is unknown.
        /// </summary>
        public static readonly string[] Actions = {
            "walk_to", "run_to", "swim_to", "turn_to", "look_at", "play", "gesture", "emote",
            "face", "bubble", "pick_up", "place", "drop_on", "prop_swap", "prop_state",
            "set_appearance", "launch", "lie_down", "get_up", "sit_down", "stand_up",
            "camera_cue", "effect", "wait", "hide", "show", "throw", "enter", "exit",
            "move_prop", "ride", "dismount", "fly_to", "set_weather"
        };

        public static readonly string[] Characters = {
            "frank", "clive", "squawk", "bruce", "turtle", "whale", "marina",
            "gull_a", "gull_b", "gull_c", "crab_a", "crab_b", "crab_c", "crab_d", "crab_e",
            "tourist_a", "tourist_b", "courier", "taxman", "rival", "pirate_a", "pirate_b",
            "ghost", "alien", "monster", "santa"
        };

        public static readonly string[] Props = {
            "fishing_rod", "fish", "coconut", "hammock", "shorts", "leaf_skirt", "palm_leaf",
            "pot", "pan", "pancake", "bucket", "soap", "laundry", "magazine", "sandcastle",
            "alarm_clock", "raft", "bottle", "rocket", "catapult", "sos_rocks", "plane", "kite",
            "towel", "tourist_boat", "cruise_ship", "pirate_ship", "rowboat", "yacht",
            "rescue_ship", "crate_raft", "fancy_hut", "parcel", "card_table", "bottles",
            "volley_net", "ball", "ufo", "manual", "treasure", "computer", "solar_panel",
            "podium", "crown", "cloth", "shower", "wood_pile", "sand_plans", "dinner_table",
            "flower", "flag", "pumpkin", "present", "bbq", "santa_hat", "coconut_cup"
        };

        /// <summary>
        /// Anchor names serve both requirements.locations and "anchor:"-prefixed step references.
        /// </summary>
        public static readonly string[] Anchors = {
            "shelter_bed", "shelter_front", "camp_fire", "camp_centre", "crate", "fishing_rock", "fishing_cast",
            "sea_splash", "shallows", "water_deep", "palm_tall", "palm_tall_base", "coconut_top",
            "hammock_mid", "hammock_side", "hammock_rope", "beach_rock", "behind_rock",
            "rock_top", "rock_water", "crab_hole", "beach_east", "beach_west", "cook_spot",
            "exercise_spot", "bath_spot", "washing_line", "laundry_sea", "reading_log",
            "sandcastle_spot", "alarm_perch", "bedside", "sea_throw", "pancake_spot",
            "turtle_sea", "turtle_beach_a", "turtle_beach_b", "raft_build", "raft_sea",
            "bottle_sea", "rocket_pad", "rocket_sky", "catapult_spot", "catapult_land",
            "sos_spot", "plane_start", "plane_end", "kite_spot", "kite_sky", "water_far",
            "bruce_far", "sky_a", "sky_b", "sky_c", "squawk_perch", "whale_spot", "whale_watch",
            "whale_near", "sea_far_west", "sea_far_east", "ship_lane", "landing", "visitor_spot",
            "dig_spot", "offshore", "table_spot", "net_spot", "serve_spot", "bruce_net", "ufo_sky",
            "ufo_low", "ufo_beam", "ghost_spot", "monster_spot", "computer_spot", "podium_spot",
            "crowd_spot", "fourth_wall_spot", "fourth_wall_cam", "ufo_cam", "ufo_look",
            "shower_spot", "hut_spot", "plans_spot", "dinner_spot", "flag_spot", "orchestra_spot",
            "sunbathe_spot", "firework_sky", "computer_seat"
        };

        /// <summary>
        /// Faces and Effects are checked only while the registry's set is non-empty, so an empty
        /// set turns that check off.
        /// </summary>
        public static readonly string[] Faces = {
            "neutral", "happy", "angry", "embarrassed", "scared", "sleepy", "surprised",
            "dizzy", "smug", "drunk", "panda", "love"
        };

        public static readonly string[] Effects = {
            "splash", "stars", "zzz", "anger", "sweat", "fish_jump", "leaves", "exclaim",
            "question", "dust", "fire", "smoke", "spout", "drench", "text", "hearts",
            "flash", "notes", "beam", "firework", "boom", "steam", "sparkle"
        };

        /// <summary>
        /// The category check in Validate is likewise skipped when this set ends up empty in the
        /// registry.
        /// </summary>
        public static readonly string[] Categories = {
            "everyday", "escape", "risque", "animals", "visitors", "supernatural", "story",
            "rare", "legendary", "seasonal"
        };
    }

    // ----- event definitions ----------------------------------------------

    /// <summary>A single step of an event: one action with its arguments.</summary>
    public sealed class EventStep
    {
        /// <summary>
        /// Filled from the step's "action" key; every other key of the step object lands in Args.
        /// </summary>
        public string Action;
        public Dictionary<string, JsonNode> Args = new Dictionary<string, JsonNode>();

        /// <summary>
        /// Returns def when the key is absent, holds JSON null, or holds a non-string such as a
        /// number; numbers are not converted to text.
        /// </summary>
        public string Str(string k, string def = null) => Args.TryGetValue(k, out var v) && v is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : def;
        /// <summary>
        /// Tries double first, then int, and falls back to def. A string such as "5" therefore
        /// reads as def, and a missing duration reads as 0.
        /// </summary>
        public double Num(string k, double def = 0) => Args.TryGetValue(k, out var v) && v is JsonValue jv
            ? (jv.TryGetValue<double>(out var d) ? d : jv.TryGetValue<int>(out var i) ? i : def) : def;
        /// <summary>
        /// True only for a JSON boolean true; the string "true" reads as false.
        /// </summary>
        public bool Flag(string k) => Args.TryGetValue(k, out var v) && v is JsonValue jv && jv.TryGetValue<bool>(out var b) && b;
        public bool Parallel => Flag("parallel");
    }

    public sealed class EventOutcome
    {
        public string Id;
        /// <summary>
        /// Weight defaults to 1, the same default Parse uses when "weight" is missing.
        /// </summary>
        public double Weight = 1;
        public List<EventStep> Steps = new List<EventStep>();
        /// <summary>
        /// Parse accepts only objects of the exact shape {"story": "arc:stage"} or {"story":
        /// "arc:done"} here.
        /// </summary>
        public List<JsonObject> Effects = new List<JsonObject>();   // story progressions etc.
    }

    public sealed class EventDef
    {
        public int SchemaVersion;
        public string Id;
        public string Name;
        public string Category;
        public Rating Rating;
        public double Weight = 1;
        /// <summary>
        /// These defaults match the fallbacks Parse passes to D, so a bare EventDef and a parsed
        /// one without these keys agree.
        /// </summary>
        public double CooldownHours = 24;
        public double DurationSeconds = 60;

        public HashSet<Weather> Weather = new HashSet<Weather>();
        public HashSet<TimeOfDay> TimeOfDay = new HashSet<TimeOfDay>();
        public List<string> Characters = new List<string>();
        public List<string> Props = new List<string>();
        public List<string> Locations = new List<string>();
        /// <summary>
        /// Two and a half times the duration, floored at 30 seconds. A 60-second event gets 150,
        /// while a 10-second one would get 25 and is raised to 30.
        /// </summary>
        public double TimeoutSeconds => Math.Max(30, DurationSeconds * 2.5);

        public List<EventStep> Sequence = new List<EventStep>();
        public List<EventOutcome> Outcomes = new List<EventOutcome>();
        public List<EventStep> Cleanup = new List<EventStep>();

        public string StoryArc;
        public int StoryStage;
        public double StoryDelayHours;

        /// <summary>
        /// Holds (month, day) as produced by MD: month 1–12 and day 1–31, with the day not checked
        /// against the month's length.
        /// </summary>
        public (int, int)? DateFrom;    // month, day
        public (int, int)? DateTo;

        public string Source;           // path, for error messages
    }

    // ----- validation -----------------------------------------------------

    public sealed class ContentRegistry
    {
        /// <summary>
        /// Validate always checks Actions, Characters, Props and Anchors, but skips Categories,
        /// Faces and Effects whenever that set is empty.
        /// </summary>
        public HashSet<string> Actions = new HashSet<string>();
        public HashSet<string> Characters = new HashSet<string>();
        public HashSet<string> Props = new HashSet<string>();
        public HashSet<string> Anchors = new HashSet<string>();
        public HashSet<string> Categories = new HashSet<string>();
        public HashSet<string> Faces = new HashSet<string>();
        public HashSet<string> Effects = new HashSet<string>();
    }

    public sealed class ValidationError
    {
        public string Source, EventId, Message;
        /// <summary>
        /// Produces, for example, "events/a.json: beach_nap: name missing", and drops the id part
        /// when EventId is null.
        /// </summary>
        public override string ToString() => $"{Source}: {(EventId != null ? EventId + ": " : "")}{Message}";
    }

    public static class EventLoader
    {
        public const int SchemaVersion = 1;

        /// <summary>
        /// Appends every problem to errors and returns the event only if this call added none.
        /// Errors already in the list beforehand do not count, because only the growth past the
        /// snapshot at the start is compared.
        /// </summary>
        public static EventDef Parse(string json, string source, List<ValidationError> errors)
        {
            JsonObject root;
            // Comments are skipped and trailing commas allowed. A top level that parses but is not
            // an object becomes null through the as cast and is reported just below.
            try { root = JsonNode.Parse(json, null, new System.Text.Json.JsonDocumentOptions
                { CommentHandling = System.Text.Json.JsonCommentHandling.Skip, AllowTrailingCommas = true }) as JsonObject; }
            catch (Exception ex)
            { errors.Add(new ValidationError { Source = source, Message = "not valid JSON: " + ex.Message }); return null; }
            if (root == null) { errors.Add(new ValidationError { Source = source, Message = "top level is not an object" }); return null; }

            var e = new EventDef { Source = source };
            // The error count at entry; the final return compares against it.
            var err = errors.Count;

            // Err reads e.Id at the moment it is called, so errors raised before the id is read,
            // such as the schema_version check, carry a null EventId.
            void Err(string m) => errors.Add(new ValidationError { Source = source, EventId = e.Id, Message = m });
            // Null when the member is missing or not a JSON string.
            string S(JsonObject j, string m) => j[m] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
            // Numbers parse as double, then int; any other value, strings included, gives def.
            double D(JsonObject j, string m, double def) => j[m] is JsonValue v ? (v.TryGetValue<double>(out var d) ? d : v.TryGetValue<int>(out var i) ? i : def) : def;
            (int, int)? MD(string s)
            {
                // "12-25" gives (12, 25). "1225", "13-01" and a null input give null. "02-31"
                // passes, because days are only bounded by 1–31.
                var p = (s ?? "").Split('-');
                if (p.Length != 2 || !int.TryParse(p[0], out var mo) || !int.TryParse(p[1], out var dy)
                    || mo < 1 || mo > 12 || dy < 1 || dy > 31) return null;
                return (mo, dy);
            }

            // A missing schema_version reads as 0 and fails the check. Fractions truncate, so 1.9
            // counts as 1.
            e.SchemaVersion = (int)D(root, "schema_version", 0);
            if (e.SchemaVersion != SchemaVersion) Err($"schema_version must be {SchemaVersion}");
            e.Id = S(root, "id"); e.Name = S(root, "name"); e.Category = S(root, "category");
            // Ids may contain only lowercase letters, digits and underscores.
            if (string.IsNullOrWhiteSpace(e.Id) || !System.Text.RegularExpressions.Regex.IsMatch(e.Id, "^[a-z0-9_]+$")) Err("id missing or not lower_snake_case");
            if (string.IsNullOrWhiteSpace(e.Name)) Err("name missing");
            if (string.IsNullOrWhiteSpace(e.Category)) Err("category missing");
            // Writes straight into the field, which holds Classic when parsing fails.
            if (!Ratings.TryParse(S(root, "content_rating"), out e.Rating)) Err("content_rating must be family, classic or after_dark");
            e.Weight = D(root, "weight", 1); e.CooldownHours = D(root, "cooldown_hours", 24); e.DurationSeconds = D(root, "duration_seconds", 60);
            if (e.Weight <= 0) Err("weight must be positive");
            if (e.CooldownHours < 0) Err("cooldown_hours must not be negative");

            // The requirements block is optional; without it the EventDef keeps empty sets and
            // lists. Non-string entries inside it are dropped silently by Strs.
            if (root["requirements"] is JsonObject req)
            {
                foreach (var x in Strs(req["weather"]))
                    if (Weathers.TryParse(x, out var w)) e.Weather.Add(w); else Err($"unknown weather {x}");
                foreach (var x in Strs(req["time_of_day"]))
                    if (Times.TryParse(x, out var t)) e.TimeOfDay.Add(t); else Err($"unknown time_of_day {x}");
                e.Characters = Strs(req["characters"]).ToList();
                e.Props = Strs(req["props"]).ToList();
                e.Locations = Strs(req["locations"]).ToList();
            }

            // A missing sequence produces an empty list and so the "sequence is empty" error. A
            // non-list sequence reports both its own error and this one.
            e.Sequence = Steps(root["sequence"], "sequence", Err);
            if (e.Sequence.Count == 0) Err("sequence is empty");

            // An "outcomes" value that is not an array is ignored without an error.
            if (root["outcomes"] is JsonArray outs)
                foreach (var oz in outs)
                {
                    if (!(oz is JsonObject o)) { Err("outcome is not an object"); continue; }
                    // Weight and steps fall back like the top level does, and step errors go
                    // through Err with this event's id.
                    var oc = new EventOutcome { Id = S(o, "id"), Weight = D(o, "weight", 1), Steps = Steps(o["steps"], "outcome steps", Err) };
                    // OfType drops non-object entries, so they never reach the effect-shape check
                    // further down.
                    if (o["effects"] is JsonArray ef) oc.Effects = ef.OfType<JsonObject>().ToList();
                    if (string.IsNullOrEmpty(oc.Id)) Err("outcome without id");
                    if (oc.Weight <= 0) Err("outcome weight must be positive");
                    e.Outcomes.Add(oc);
                }
            // Cleanup is optional; a missing block yields an empty list without error.
            e.Cleanup = Steps(root["cleanup"], "cleanup", Err);

            // The stage truncates to an int and must come out at 1 or more.
            if (root["story"] is JsonObject st)
            {
                e.StoryArc = S(st, "arc"); e.StoryStage = (int)D(st, "stage", 0); e.StoryDelayHours = D(st, "delay_hours", 0);
                if (string.IsNullOrEmpty(e.StoryArc) || e.StoryStage < 1) Err("story needs an arc and a stage of 1 or more");
            }
            // Once a dates block exists, both from and to must parse as MM-DD.
            if (root["dates"] is JsonObject dt)
            {
                e.DateFrom = MD(S(dt, "from")); e.DateTo = MD(S(dt, "to"));
                if (!e.DateFrom.HasValue || !e.DateTo.HasValue) Err("dates need from and to as MM-DD");
            }
            // Each effect must have exactly one key, "story", whose value has the form arc:number
            // or arc:done. For example, "treasure_hunt:2" passes, while "hunt2:1" fails because
            // the arc part allows only lowercase letters and underscores.
            foreach (var oc in e.Outcomes)
                foreach (var ef in oc.Effects)
                {
                    var story = ef["story"] is JsonValue v && v.TryGetValue<string>(out var sv) ? sv : null;
                    if (ef.Count != 1 || story == null
                        || !System.Text.RegularExpressions.Regex.IsMatch(story, "^[a-z_]+:([0-9]+|done)$"))
                        Err("outcome effect must be {\"story\": \"arc:stage\"} or {\"story\": \"arc:done\"}");
                }

            return errors.Count == err ? e : null;
        }

        /// <summary>
        /// Anything other than an array gives an empty sequence; entries that are not strings are
        /// skipped.
        /// </summary>
        static System.Collections.Generic.IEnumerable<string> Strs(JsonNode n)
            => n is JsonArray a ? a.Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s : null).Where(s => s != null) : Enumerable.Empty<string>();

        /// <summary>
        /// A missing block is an empty list without error. A step lacking an action is still added
        /// to the list, but the reported error makes Parse return null.
        /// </summary>
        static List<EventStep> Steps(JsonNode n, string where, Action<string> err)
        {
            var list = new List<EventStep>();
            if (n == null) return list;                       // missing optional block
            if (!(n is JsonArray arr)) { err($"{where} is not a list"); return list; }
            foreach (var sn in arr)
            {
                if (!(sn is JsonObject so)) { err($"{where}: step is not an object"); continue; }
                var st = new EventStep();
                foreach (var kv in so)
                {
                    // A non-string action becomes null and is reported below. Other values are
                    // deep-cloned into Args, detached from the parsed tree, and JSON null is
                    // stored as null.
                    if (kv.Key == "action") st.Action = kv.Value is JsonValue jv && jv.TryGetValue<string>(out var a) ? a : null;
                    else st.Args[kv.Key] = kv.Value?.DeepClone();
                }
                if (string.IsNullOrEmpty(st.Action)) err($"{where}: step without action");
                list.Add(st);
            }
            return list;
        }

        /// <summary>Check references against the merged registry (core plus every mod).</summary>
        public static void Validate(EventDef e, ContentRegistry reg, List<ValidationError> errors)
        {
            void Err(string t) => errors.Add(new ValidationError { Source = e.Source, EventId = e.Id, Message = t });

            // Category membership is enforced only when the registry lists at least one category.
            if (reg.Categories.Count > 0 && !reg.Categories.Contains(e.Category)) Err("unknown category " + e.Category);
            foreach (var c in e.Characters) if (!reg.Characters.Contains(c)) Err("unknown character " + c);
            foreach (var p in e.Props) if (!reg.Props.Contains(p)) Err("unknown prop " + p);
            foreach (var l in e.Locations) if (!reg.Anchors.Contains(l)) Err("unknown location " + l);

            // Checks the steps of the sequence, then cleanup, then every outcome.
            var all = e.Sequence.Concat(e.Cleanup).Concat(e.Outcomes.SelectMany(o => o.Steps));
            foreach (var step in all)
            {
                if (!reg.Actions.Contains(step.Action)) { Err("unknown action " + step.Action); continue; }
                var actor = step.Str("actor");
                if (actor != null && !reg.Characters.Contains(actor)) Err($"{step.Action}: unknown actor {actor}");
                // An actor must be a known character and must also be listed in this event's
                // requirements.characters.
                if (actor != null && !e.Characters.Contains(actor)) Err($"{step.Action}: actor {actor} is not in requirements.characters");
                // References take the form kind:name, split at the first colon only. For example,
                // "anchor:camp_fire" passes, "camp_fire" fails the format, and "spot:x" is unknown
                // because its kind matches none of anchor, prop or actor.
                foreach (var k in new[] { "target", "place_at", "to", "from" })
                {
                    var v = step.Str(k); if (v == null) continue;
                    var p = v.Split(':', 2);
                    if (p.Length != 2) { Err($"{step.Action}: {k} must be anchor:, prop: or actor: ({v})"); continue; }
                    if (p[0] == "anchor" ? !reg.Anchors.Contains(p[1])
                        : p[0] == "prop" ? !reg.Props.Contains(p[1])
                        : p[0] == "actor" ? !reg.Characters.Contains(p[1])
                        : true) Err($"{step.Action}: unknown {k} {v}");
                }
                // These keys hold bare prop names with no kind prefix.
                foreach (var k in new[] { "prop", "remove", "restore_prop" })
                {
                    var v = step.Str(k); if (v != null && !reg.Props.Contains(v)) Err($"{step.Action}: unknown prop {v}");
                }
                var face = step.Str("face"); if (face != null && reg.Faces.Count > 0 && !reg.Faces.Contains(face)) Err($"{step.Action}: unknown face {face}");
                var eff = step.Str("effect"); if (eff != null && reg.Effects.Count > 0 && !reg.Effects.Contains(eff)) Err($"{step.Action}: unknown effect {eff}");
                // Missing values read as 0 through Num, so only explicitly negative numbers fail
                // here.
                if (step.Num("duration") < 0 || step.Num("timeout") < 0) Err($"{step.Action}: negative time");
                var text = step.Str("text");
                // Limits the text to 30 characters and rejects any control character, newlines and
                // tabs included.
                if (text != null && (text.Length > 30 || text.Any(char.IsControl)))
                    Err($"{step.Action}: text must be 30 characters or fewer, on one line");
            }
        }

        /// <summary>Load every .json event from the given root folders (core + mods).
        /// Invalid events are reported and skipped, never fatal.</summary>
        public static List<EventDef> LoadAll(IEnumerable<string> folders, ContentRegistry reg,
            List<ValidationError> errors,
            Func<string, IEnumerable<(string path, string text)>> lister = null)
        {
            // Without a lister, files are read from disk; a supplied lister can serve (path, text)
            // pairs from anywhere.
            lister = lister ?? ListFolder;
            var defs = new List<EventDef>();
            // One id set spans every folder, so the first valid event with an id wins and later
            // ones are skipped; folder order and file order therefore decide the winner.
            var seen = new HashSet<string>();
            foreach (var folder in folders)
            {
                foreach (var (path, text) in lister(folder))
                {
                    var local = new List<ValidationError>();
                    var d = Parse(text, path, local);
                    if (d != null) Validate(d, reg, local);
                    // The duplicate check runs only for events that are otherwise valid, so an
                    // invalid file never claims an id.
                    if (d != null && local.Count == 0 && !seen.Add(d.Id)) local.Add(new ValidationError
                        { Source = path, EventId = d.Id, Message = "duplicate id - skipped" });
                    // When local is empty, d is non-null, since Parse adds at least one error
                    // whenever it returns null.
                    if (local.Count == 0) defs.Add(d); else errors.AddRange(local);
                }
            }
            return defs;
        }

        static IEnumerable<(string, string)> ListFolder(string dir)
        {
            // A missing folder yields nothing and reports no error.
            if (!System.IO.Directory.Exists(dir)) yield break;
            // Lists only the folder's top level, sorted ordinally, so load order, and with it the
            // duplicate winner, does not depend on the file system's enumeration order.
            foreach (var f in System.IO.Directory.GetFiles(dir, "*.json").OrderBy(x => x, StringComparer.Ordinal))
            {
                string text;
                try
                {
                    var full = System.IO.Path.GetFullPath(f);
                    if (!full.StartsWith(System.IO.Path.GetFullPath(dir), StringComparison.Ordinal)) continue; // no symlink/relative escape
                    // Files larger than 256 KiB are skipped without any error entry.
                    if (new System.IO.FileInfo(full).Length > 256 * 1024) continue;                            // no pathological files
                    text = System.IO.File.ReadAllText(full);
                }
                catch { continue; }
                // Yields the path as listed, not the resolved full path, so error messages show
                // that form.
                yield return (f, text);
            }
        }
    }
}
