/*
 * Builds a Godot settings window around a working copy of the caller's Settings, with a Settings
 * tab and a Journal tab. Each form control reads and writes that copy through getter and setter
 * lambdas, and registers a refresh action so all of them can be re-synced when the copy is
 * replaced. Preview rebuilds a miniature world in a SubViewport from a further copy. Commit writes
 * the sanitised copy to SavePath and swaps it into Settings. Settings and SavePath must be
 * assigned before the node enters the tree, because _Ready reads Settings straight away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Castaway.Sim;
using Godot;

namespace Castaway.Game;

/// <summary>
/// The configuration window: the settings with a live preview of the island,
/// and the journal of discovered events.
/// Tabs: Settings / Journal.
/// Apply saves and stays open, Save saves and quits, Cancel quits without saving.
/// </summary>
public partial class ConfigWindow : Control
{
    /// <summary>
    /// Assigned from outside before _Ready runs; the null! initialisers only silence the nullable
    /// checks, and nothing here assigns either field before it is first read.
    /// </summary>
    public Settings Settings = null!;
    public string SavePath = null!;

    /// <summary>
    /// The copy every control edits, so the caller's Settings stays untouched until Commit and
    /// Cancel simply drops the edits.
    /// </summary>
    Settings work = null!;
    SubViewport previewVp = null!;
    Node3D previewHost = null!;
    Label status = null!;
    /// <summary>
    /// One action per control that pushes the current value from work back into that control;
    /// Restore defaults runs them all after swapping in a new Settings object.
    /// </summary>
    readonly List<Action> refresh = new();

    public override void _Ready()
    {
        // Cloning rather than aliasing keeps the caller's object unchanged while the form is
        // edited.
        work = Clone(Settings);

        // A proper window, 1340x780 logical - readable at 1920x1080 and 4K
        // alike. The content is sized in logical pixels with content scaling
        // switched off, so it is exactly 1340x780 everywhere and the
        // preview viewport's internal 640x360 render does not fight it.
        DisplayServer.WindowSetSize(new Vector2I(1340, 780));
        RenderingServer.SetDefaultClearColor(new Color(0.10f, 0.17f, 0.23f));
        DisplayServer.WindowSetTitle("Castaway Chronicles - settings");
        GetTree().Root.ContentScaleMode = Window.ContentScaleModeEnum.Disabled;

        SetAnchorsPreset(LayoutPreset.FullRect);
        var bg = new ColorRect { Color = new Color(0.10f, 0.17f, 0.23f) };
        bg.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(bg);

        // Sized to the window itself, not floating in the middle of it:
        // anchored corner to corner with generous, uniform margins. The
        // minimum size is what the controls need, so nothing gets cramped
        // when the window itself is made smaller.
        var frame = new MarginContainer();
        frame.SetAnchorsPreset(LayoutPreset.FullRect);
        foreach (var side in new[] { "left", "right", "top", "bottom" })
            frame.AddThemeConstantOverride("margin_" + side, 20);
        frame.CustomMinimumSize = new Vector2(1200, 700);
        AddChild(frame);

        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 12);
        frame.AddChild(root);

        root.AddChild(new Label { Text = "Castaway Chronicles", ThemeTypeVariation = "HeaderLarge" });

        var tabs = new TabContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        root.AddChild(tabs);
        tabs.AddChild(BuildSettingsTab());
        tabs.AddChild(BuildJournalTab());

        var buttons = new HBoxContainer();
        buttons.AddThemeConstantOverride("separation", 10);
        root.AddChild(buttons);
        status = new Label { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        status.Modulate = new Color(0.8f, 0.9f, 1f);
        buttons.AddChild(status);
        Btn(buttons, "Restore defaults", () =>
        {
            // Replacing the object works because the lambdas read the work field each time rather
            // than capturing the old instance; the refresh pass then makes the controls show the
            // defaults.
            work = new Settings();
            foreach (var r in refresh) r();
            Say("Defaults restored (not saved yet).");
        });
        Btn(buttons, "Preview", RestartPreview);
        Btn(buttons, "Apply", () => { Commit(); Say("Saved."); });
        Btn(buttons, "Save", () => { Commit(); GetTree().Quit(0); });
        Btn(buttons, "Cancel", () => GetTree().Quit(0));

        RestartPreview();
    }

    /// <summary>
    /// A deep copy made by a JSON round trip: it carries whatever System.Text.Json serialises, and
    /// the result shares no references with s.
    /// </summary>
    static Settings Clone(Settings s)
        => System.Text.Json.JsonSerializer.Deserialize<Settings>(
            System.Text.Json.JsonSerializer.Serialize(s))!;

    void Say(string s) => status.Text = s;

    static Button Btn(Container parent, string text, Action click)
    {
        var b = new Button { Text = text, CustomMinimumSize = new Vector2(120, 36) };
        b.Pressed += () => click();
        parent.AddChild(b);
        return b;
    }

    /// <summary>
    /// The file receives work.Sanitised(), while Settings becomes a fresh clone of work itself, so
    /// later edits to work cannot reach it.
    /// </summary>
    void Commit()
    {
        work.Sanitised().Save(SavePath);
        Settings = Clone(work);
    }

    // ---------- Settings ----------

    Control BuildSettingsTab()
    {
        var content = new HBoxContainer { Name = "Settings" };
        content.AddThemeConstantOverride("separation", 24);

        var form = new ScrollContainer
        {
            CustomMinimumSize = new Vector2(580, 0),
            SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        content.AddChild(form);

        var grid = new GridContainer { Columns = 2, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        grid.AddThemeConstantOverride("h_separation", 16);
        grid.AddThemeConstantOverride("v_separation", 10);
        form.AddChild(grid);

        // The empty Control fills the second grid cell, so the next label starts in the left
        // column again.
        void Heading(string t)
        {
            grid.AddChild(new Label { Text = t, Modulate = new Color(1f, 0.85f, 0.5f) });
            grid.AddChild(new Control());
        }
        // The selected index is the link between control and setting, so the order of items must
        // match the mapping in get and set.
        void Option(string label, string[] items, Func<int> get, Action<int> set)
        {
            grid.AddChild(new Label { Text = label });
            var ob = new OptionButton { CustomMinimumSize = new Vector2(270, 0), ClipText = false };
            foreach (var i in items) ob.AddItem(i);
            ob.ItemSelected += i => set((int)i);
            grid.AddChild(ob);
            // Setting Selected from code sets the shown item only; it is ItemSelected, raised by
            // the user's choice, that writes to work.
            refresh.Add(() => ob.Selected = get());
            ob.Selected = get();
        }
        void Check(string label, Func<bool> get, Action<bool> set)
        {
            grid.AddChild(new Label { Text = label });
            var cb = new CheckBox();
            cb.Toggled += v => set(v);
            grid.AddChild(cb);
            refresh.Add(() => cb.ButtonPressed = get());
            cb.ButtonPressed = get();
        }
        // Maps a 0..1 setting onto a 0..100 slider in whole steps, e.g. a volume of 0.5 shows as
        // 50 and a drag to 73 stores 0.73.
        void Slider(string label, Func<double> get, Action<double> set)
        {
            grid.AddChild(new Label { Text = label });
            var sl = new HSlider { MinValue = 0, MaxValue = 100, Step = 1,
                CustomMinimumSize = new Vector2(250, 0) };
            sl.ValueChanged += v => set(v / 100);
            grid.AddChild(sl);
            refresh.Add(() => sl.Value = get() * 100);
            sl.Value = get() * 100;
        }

        // Every one has a label so nobody has to hover to work out what it does.
        Heading("Show");
        // The item index is the Rating's numeric value, so these three labels must stay in the
        // enum's order; the setter stores the rating's name, not the number.
        Option("Humour", new[] { "Family friendly", "Classic comedy", "After dark" },
            () => (int)work.RatingValue, i => work.Rating = Ratings.Name((Rating)i));
        // If EventFrequency is not one of Settings.Frequencies, IndexOf gives -1 and the
        // OptionButton shows no selection.
        Option("Event frequency", new[] { "Relaxed", "Normal", "Chaotic" },
            () => Array.IndexOf(Settings.Frequencies, work.EventFrequency),
            i => work.EventFrequency = Settings.Frequencies[i]);
        Option("Clock", new[] { "Real local time", "Accelerated: 10-minute day",
                "Accelerated: 30-minute day", "Accelerated: 2-hour day" },
            () => work.RealClock ? 0 : work.DaySeconds <= 600 ? 1 : work.DaySeconds <= 1800 ? 2 : 3,
            i => { work.RealClock = i == 0;
                   // Index 0 keeps the current DaySeconds and only switches RealClock on, so the
                   // accelerated length survives a trip to real time.
                   work.DaySeconds = new[] { work.DaySeconds, 600, 1800, 7200 }[i]; });
        Check("Changing weather", () => work.DynamicWeather, v => work.DynamicWeather = v);
        Check("Seasonal events (Christmas, Halloween...)",
            () => work.SeasonalEvents, v => work.SeasonalEvents = v);
        Check("Slow cinematic camera", () => work.CinematicCamera, v => work.CinematicCamera = v);

        Heading("Graphics");
        Option("Quality", new[] { "Low", "Medium", "High" },
            () => Array.IndexOf(Settings.Qualities, work.Quality), i => work.Quality = Settings.Qualities[i]);
        // Any cap other than 30 or 120 shows as 60, e.g. a stored 144 appears as 60 until another
        // item is chosen.
        Option("Frame rate cap", new[] { "30", "60", "120" },
            () => work.FpsCap == 30 ? 0 : work.FpsCap == 120 ? 2 : 1,
            i => work.FpsCap = new[] { 30, 60, 120 }[i]);
        Check("Power saving (30 frames a second)",
            () => work.PowerSaving, v => work.PowerSaving = v);
        // Math.Max turns an unrecognised screen mode (-1) into the first item, Black.
        Option("Other screens", new[] { "Black", "Show the island too (mirrored)", "Leave them alone" },
            () => Math.Max(0, Array.IndexOf(Settings.ScreenModes, work.Screens)),
            i => work.Screens = Settings.ScreenModes[i]);

        Heading("Sound (arrives in a later version; settings are kept)");
        Check("Sound on", () => work.Sound, v => work.Sound = v);
        Slider("Master volume", () => work.MasterVolume, v => work.MasterVolume = v);
        Slider("Ambient (sea, wind)", () => work.AmbientVolume, v => work.AmbientVolume = v);
        Slider("Effects", () => work.EffectsVolume, v => work.EffectsVolume = v);
        Slider("Music", () => work.MusicVolume, v => work.MusicVolume = v);

        Heading("Exit");
        // Stored pixel thresholds map upwards, e.g. 20 px shows as "A clear move"; the array is
        // double[] because 6.0 sets its type.
        Option("Mouse movement that exits", new[] { "A nudge (6 px)", "A small move (12 px)", "A clear move (40 px)" },
            () => work.ExitMouseJitter <= 6 ? 0 : work.ExitMouseJitter <= 12 ? 1 : 2,
            i => work.ExitMouseJitter = new[] { 6.0, 12, 40 }[i]);

        // Right-hand pane: the preview.
        var pane = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        content.AddChild(pane);
        pane.AddChild(new Label { Text = "Preview (press Preview to try your choices)" });

        var previewBox = new SubViewportContainer { Stretch = true,
            CustomMinimumSize = new Vector2(560, 315), SizeFlagsVertical = SizeFlags.ExpandFill };
        pane.AddChild(previewBox);
        // OwnWorld3D gives the preview a separate 3D world from the window, and with
        // HandleInputLocally off, input is not handled inside this viewport.
        previewVp = new SubViewport { OwnWorld3D = true, Size = new Vector2I(640, 360),
            HandleInputLocally = false };
        previewBox.AddChild(previewVp);

        return content;
    }

    /// <summary>
    /// A fresh miniature of the island, rebuilt from the current (unsaved)
    /// settings. Its events run at the chaotic pace so that something
    /// happens within seconds of pressing Preview.
    /// </summary>
    void RestartPreview()
    {
        // QueueFree defers deletion to the end of the frame; on the first call previewHost is
        // still null and nothing is freed.
        previewHost?.QueueFree();
        previewHost = new Node3D { Name = "PreviewHost" };
        previewVp.AddChild(previewHost);

        var opts = new LaunchOptions
        {
            NoSave = true,                 // the preview never writes the saved world
            DaySeconds = 300,              // a quick cycle to see the sky move
            Seed = 42, StartHour = 9.5,    // and always the same day to judge it on
        };
        // The world gets its own clone, so the chaotic frequency set just below never reaches work
        // or the saved file.
        var director = WorldBuilder.Build(previewHost, previewVp, Clone(work), opts, new List<string>());
        director.Settings.EventFrequency = "chaotic";
        // Engine.MaxFps is global, so the cap chosen in the form also throttles this whole window,
        // not just the preview.
        Engine.MaxFps = work.EffectiveFps;
        Say($"Preview: {Ratings.Name(work.RatingValue)} rating, " +
            $"{(work.DynamicWeather ? "changing" : "fine")} weather, {work.Quality} quality.");
    }

    // ---------- Journal ----------

    Control BuildJournalTab()
    {
        var tab = new VBoxContainer { Name = "Journal" };
        tab.AddThemeConstantOverride("separation", 10);

        // When there is no saved world, the factory supplies an empty SaveState, so every event
        // starts unseen.
        var save = new SaveStore(Main.UserDir + "/world.json").Load(() => new SaveState());
        // Events come from the bundled folder and the user's folder; the validation errors are
        // collected into a list nothing reads.
        var events = EventLoader.LoadAll(new[] { "res://content/events", Main.UserDir + "/events" },
            GameContent.Registry(), new List<ValidationError>(), Main.ListEvents);
        var count = new Label();
        tab.AddChild(count);

        // Off means a not-yet-seen event shows as "? ? ?" rather than giving the
        // story away. Seen events always show their real name and category.
        var reveal = new CheckBox { Text = "Show the names of events not seen yet",
            ButtonPressed = work.ShowJournalNames };
        tab.AddChild(reveal);

        var list = new ItemList { SizeFlagsVertical = SizeFlags.ExpandFill, SameColumnWidth = true };
        tab.AddChild(list);

        void Rebuild()
        {
            // An event counts as discovered when its Id is in the save's Discovered set, e.g. 3
            // matching Ids out of 40 loaded events shows "Discovered 3 of 40".
            int found = events.Count(e => save.Discovered.Contains(e.Id));
            count.Text = $"Discovered {found} of {events.Count} events. Events count once you have watched them to the end.";
            list.Clear();
            // Grouped by category, alphabetical by name within each.
            foreach (var e in events.OrderBy(e => e.Category).ThenBy(e => e.Name))
            {
                bool seen = save.Discovered.Contains(e.Id);
                // Capitalises only the first letter for display, e.g. "weather" becomes "Weather".
                string cat = char.ToUpper(e.Category[0]) + e.Category[1..];
                // A seen event always shows its name; an unseen one shows its name only when
                // ShowJournalNames is on, and otherwise shows "? ? ?" with its category.
                string label = seen ? e.Name + "   (" + cat + ")"
                    : work.ShowJournalNames ? e.Name + "   (" + cat + ", not seen yet)"
                    : "? ? ?   (" + cat + ")";
                list.AddItem(label);
            }
        }
        // The choice goes into work like any other setting, so it is kept only after Apply or
        // Save.
        reveal.Toggled += v => { work.ShowJournalNames = v; Rebuild(); };
        // Setting ButtonPressed from code raises Toggled on the check box, so Restore defaults
        // also rebuilds the list.
        refresh.Add(() => reveal.ButtonPressed = work.ShowJournalNames);
        Rebuild();

        var reset = new Button { Text = "Reset world...", CustomMinimumSize = new Vector2(160, 36) };
        // Asks first; confirming deletes the saved world, journal included.
        var confirm = new ConfirmationDialog
        {
            DialogText = "Start the island again from scratch?\n" +
                "The journal, story progress and repairs are all forgotten.\n" +
                "Settings are kept.",
            Title = "Reset world",
        };
        confirm.Confirmed += () =>
        {
            // Only the first error message is kept; the loop still tries the remaining files after
            // a failure.
            string failed = null;
            foreach (var f in new[] { "/world.json", "/world.json.bak", "/world.json.tmp" })
                try { System.IO.File.Delete(Main.UserDir + f); } catch (Exception e) { failed ??= e.Message; }
            if (failed != null) { Say("The world could not be reset: " + failed); return; }
            // The lambda assigns the captured save variable, which Rebuild also reads, so the list
            // immediately shows every event as unseen.
            save = new SaveState();
            Rebuild();
            Say("The world has been reset.");
        };
        reset.Pressed += () => confirm.PopupCentered();
        tab.AddChild(reset);
        // The dialog hangs off the window rather than the tab, and PopupCentered shows it only
        // once the Reset button is pressed.
        AddChild(confirm);
        return tab;
    }
}
