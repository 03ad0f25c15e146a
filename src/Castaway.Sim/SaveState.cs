using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Castaway.Sim
{
    /// <summary>
    /// What lands on disk. Every field where a default would be a foot-gun is
    /// declared with a value here, so loading a save that's missing it gives
    /// the new behaviour rather than null. Migrate is the contract
    /// going forward: old fields get mapped, new fields get defaults, and the
    /// version number only goes up.
    /// </summary>
    public sealed class SaveState
    {
        public const int CurrentVersion = 1;

        public int Version { get; set; } = CurrentVersion;
        public ulong RngState { get; set; }
        public double SimMinutes { get; set; } = 7 * 60;

        public List<string> Recent { get; set; } = new List<string>();
        public Dictionary<string, double> LastRun { get; set; } = new Dictionary<string, double>();
        public List<string> Discovered { get; set; } = new List<string>();
        public int EventsRun { get; set; }

        public Dictionary<string, double> Appearance { get; set; } = new Dictionary<string, double>();
        public Dictionary<string, string> Flags { get; set; } = new Dictionary<string, string>();

        public double LegendaryCooldownDays { get; set; } = 30;
        public WeatherState Weather { get; set; } = new WeatherState();
        public Dictionary<string, bool> Damage { get; set; } = new Dictionary<string, bool>();

        /// <summary>
        /// Records a finished event. `recent` keeps the last 20; a witnessed
        /// event is also marked discovered.
        /// </summary>
        public void NoteFinished(string id, double nowHours, bool witnessed)
        {
            LastRun[id] = nowHours;
            EventsRun++;
            Recent.Add(id);
            // Keeps the newest 20: adding the 21st id drops the one at index 0. Recent may hold
            // the same id twice; Discovered never does.
            if (Recent.Count > 20) Recent.RemoveRange(0, Recent.Count - 20);
            if (witnessed && !Discovered.Contains(id)) Discovered.Add(id);
        }

        public void Expire(double nowHours)
        {
            // The keys are copied with ToList before removing, because removing from a Dictionary
            // while enumerating it throws. An entry whose time equals nowHours counts as expired.
            foreach (string id in Appearance.Where(kv => kv.Value <= nowHours).Select(kv => kv.Key).ToList())
                Appearance.Remove(id);
        }

        public string ToJson() => JsonSerializer.Serialize(this, Opts);

        public static SaveState FromJson(string json)
        {
            var s = JsonSerializer.Deserialize<SaveState>(json, Opts)
                    ?? throw new InvalidDataException("empty save");
            // A save with a higher version is refused; equal or lower ones pass through Migrate.
            if (s.Version > CurrentVersion)
                throw new InvalidDataException($"save is from a newer version ({s.Version})");
            return Migrate(s);
        }

        public bool Rebase(double nowHours)
        {
            if (LastRun.Count == 0) return false;
            // The gap is how far the latest LastRun lies ahead of nowHours; less than an hour
            // ahead, or behind, changes nothing. Example: latest run at 130 hours, now 100, gap
            // 30, so every stored time moves back 30 and the latest becomes 100.
            double gap = LastRun.Values.Max() - nowHours;
            if (gap < 1.0) return false;
            foreach (string id in LastRun.Keys.ToList()) LastRun[id] -= gap;
            foreach (string id in Appearance.Keys.ToList()) Appearance[id] -= gap;
            // Only flags whose key ends in ":at" are shifted. They are parsed and rewritten in the
            // invariant culture with the "R" format so the value reads back the same on any
            // locale; a value that does not parse is left as it was.
            foreach (string k in Flags.Keys.Where(k => k.EndsWith(":at")).ToList())
                if (double.TryParse(Flags[k], System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out double t))
                    Flags[k] = (t - gap).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            if (Weather != null)
            {
                Weather.ChangeStartedHours -= gap;
                Weather.SpellEndsHours -= gap;
            }
            return true;
        }

        private static SaveState Migrate(SaveState s)
        {
            // A save holding an explicit null for a collection deserialises to null despite the
            // initialisers, so each one is replaced with an empty one.
            s.Recent ??= new List<string>();
            s.LastRun ??= new Dictionary<string, double>();
            s.Discovered ??= new List<string>();
            s.Appearance ??= new Dictionary<string, double>();
            s.Flags ??= new Dictionary<string, string>();
            s.Weather ??= new WeatherState();
            s.Damage ??= new Dictionary<string, bool>();
            s.Version = CurrentVersion;
            return s;
        }

        private static readonly JsonSerializerOptions Opts = new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        };
    }

    /// <summary>
    /// Atomic writes, and a backup that is checked before it is trusted.
    ///
    /// The backup is a copy of the current file taken after the new one has
    /// gone down and proven to load — so it can only ever be a known-good save
    /// one write behind. The previous arrangement copied before writing, which
    /// meant a full disk or a kill mid-write rotated the good file out in the
    /// first step.
    /// </summary>
    public sealed class SaveStore
    {
        public readonly string Path;
        public string LastProblem { get; private set; }

        public SaveStore(string path) { Path = path; }

        public void Save(SaveState s)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
            string tmp = Path + ".tmp";
            // The new state goes to a .tmp file first and replaces the main file in one move only
            // after the write has finished.
            File.WriteAllText(tmp, s.ToJson());
            if (File.Exists(Path))
            {
                try
                {
                    // The current file is copied to .bak only if it still loads, so a bad main
                    // file never overwrites the backup. Any failure here, parse or copy, leaves
                    // .bak as it was.
                    SaveState.FromJson(File.ReadAllText(Path));
                    File.Copy(Path, Path + ".bak", overwrite: true);
                }
                catch { /* current file is already bad; .bak stays what it was */ }
            }
            File.Move(tmp, Path, overwrite: true);
        }

        /// <summary>
        /// Loads the save, falling back to the last-good backup if the main file
        /// is unreadable.
        ///
        /// Try the main file, then the previous good state, and only then start
        /// fresh. What went wrong with each file read is kept in LastProblem.
        /// </summary>
        public SaveState Load(Func<SaveState> fresh)
        {
            // Cleared so that a clean load leaves it null.
            LastProblem = null;
            // The main file is tried first, then .bak. A missing file is skipped without a note,
            // and fresh() runs only when neither one loads.
            foreach (string candidate in new[] { Path, Path + ".bak" })
            {
                if (!File.Exists(candidate)) continue;
                try { return SaveState.FromJson(File.ReadAllText(candidate)); }
                catch (Exception e)
                {
                    LastProblem = (LastProblem == null ? "" : LastProblem + "; ") +
                                  System.IO.Path.GetFileName(candidate) + ": " + e.Message;
                }
            }
            return fresh();
        }
    }
}
