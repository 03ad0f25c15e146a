/*
 * Drives the tools through HostRun.Run, feeding stdin lines that the host hands to its UI driver,
 * then checks the exit code, the printed text and the files written to disk.
 */
using Castaway.Sim;
using Xunit;

namespace Castaway.Tests;

// The settings window, screenshots, the tour and the pose sheet, as a user runs them.
public class ToolTests
{
    [Fact]
    public void TheSettingsWindowSavesWhatWasChosenAndTheJournalCountsTheSave()
    {
        // The world save is written into the fresh user folder before the run, so the journal
        // starts with two discovered events.
        var user = HostRun.NewUserDir();
        new SaveStore(user + "/world.json").Save(new SaveState { Discovered = { "fishing", "sunbathing" } });

        // The script toggles a journal option, restores the defaults, sets humour 0 and turns
        // changing weather off, applies, then resets the world between two show lines. --configure
        // comes after --, so it is a user argument.
        var (code, output) = HostRun.Run(string.Join("\n", "press Journal", "toggle Show the names of events not seen yet",
            "press Restore defaults", "press Settings", "select Humour 0", "toggle Changing weather", "press Apply",
            "press Journal", "show", "press Reset world...", "press OK", "show", "press Save"), "--", "--configure");

        Assert.Equal(0, code);
        var saved = Settings.Load(user + "/settings.json");
        // Humour 0 must be saved as the family rating.
        Assert.Equal(("family", false), (saved.Rating, saved.DynamicWeather));
        // The first show reports the two saved discoveries; the second, after the reset, reports
        // zero.
        Assert.Contains("Discovered 2 of 63 events", output);
        Assert.Contains("Discovered 0 of 63 events", output);
        // Restore defaults turned the toggled option back off, so the journal lists no names of
        // unseen events.
        Assert.Contains("check \"Show the names of events not seen yet\" off", output);
        Assert.DoesNotContain(", not seen yet)", output);
        // Reset world deletes world.json from the user folder.
        Assert.False(File.Exists(user + "/world.json"));
    }

    [Fact]
    public void AShotIsAPngOfTheWindow()
    {
        var shot = HostRun.TempDir() + "/shot.png";
        var (code, output) = HostRun.Run("", "--", "--no-save", "--shot=" + shot, "--shot-seconds=1");

        Assert.Equal(0, code);
        Assert.Contains("shot saved: " + shot, output);
        var png = File.ReadAllBytes(shot);
        // The first four bytes are the PNG signature, read as Latin-1 so that byte 0x89 maps to a
        // single char.
        Assert.Equal("\x89PNG", System.Text.Encoding.Latin1.GetString(png, 0, 4));
        // In a PNG, width and height are big-endian 32-bit ints at offsets 16 and 20, inside the
        // IHDR chunk, after the 8-byte signature and the 8-byte chunk header.
        Assert.Equal((1280, 720), (System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)),
            System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20))));
    }

    [Fact]
    public void ARestrictedTourWritesAPassingReport()
    {
        var dir = HostRun.TempDir();
        var (code, _) = HostRun.Run("", "--", "--no-save", "--tour=" + dir, "--tour-only=fishing,fast");

        Assert.Equal(0, code);
        var report = File.ReadAllLines(dir + "/report.txt");
        Assert.Contains("PASS fishing: completed", report);
        // The report ends with a total line that shows no failures.
        Assert.Matches(@"^\d+ passed, 0 failed$", report[^1]);
        Assert.NotEmpty(Directory.GetFiles(dir, "fishing-*.png"));
    }

    [Fact]
    public void APoseSheetWritesItsPictures()
    {
        var dir = HostRun.TempDir();
        var (code, _) = HostRun.Run("", "--", "--posesheet=" + dir, "--set=cast");

        Assert.Equal(0, code);
        Assert.Contains("cast.png", Directory.GetFiles(dir).Select(Path.GetFileName));
    }
}
