/*
 * Tests SaveStore's rotation of save.json into a .bak copy and its fallback when loading. A broken
 * main file loads from the backup, a broken backup as well gives the caller's factory value, and
 * LastProblem records each failing file. TempDir gives each test its own folder and removes it on
 * dispose.
 */
using Castaway.Sim;
using Xunit;

namespace Castaway.Tests;

sealed class TempDir : IDisposable
{
    /// <summary>
    /// A GUID in the folder name keeps each instance apart, so tests running in parallel never
    /// share files.
    /// </summary>
    public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "castaway-tests-" + Guid.NewGuid().ToString("N"));
    public TempDir() => Directory.CreateDirectory(Path);
    public string File(string name) => System.IO.Path.Combine(Path, name);
    /// <summary>
    /// An IOException while deleting is swallowed, so a file that cannot be removed does not fail
    /// the test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}

public class SaveStoreTests
{
    /// <summary>
    /// States differ only in EventsRun, so reading that number back from a file shows which save
    /// the file holds.
    /// </summary>
    static SaveState Run(int n) => new SaveState { EventsRun = n };
    static int Runs(string path) => SaveState.FromJson(File.ReadAllText(path)).EventsRun;

    [Fact]
    public void BackupIsTheLastGoodFile()
    {
        using var t = new TempDir();
        var store = new SaveStore(t.File("save.json"));
        store.Save(Run(1));
        // The first save has no earlier file to keep, so no backup exists yet.
        Assert.False(File.Exists(store.Path + ".bak"));
        store.Save(Run(2));
        Assert.Equal((2, 1), (Runs(store.Path), Runs(store.Path + ".bak")));

        File.WriteAllText(store.Path, "{ half a save");
        store.Save(Run(3));
        Assert.Equal((3, 1), (Runs(store.Path), Runs(store.Path + ".bak")));   // the broken file never became the backup
        Assert.False(File.Exists(store.Path + ".tmp"));
    }

    [Fact]
    public void CorruptMainLoadsFromBackupAndSaysSo()
    {
        using var t = new TempDir();
        var store = new SaveStore(t.File("save.json"));
        store.Save(Run(1));
        store.Save(Run(2));
        File.WriteAllText(store.Path, "not json");

        // The main file is unreadable, so Load returns the backup's run 1, and the problem names
        // only save.json.
        Assert.Equal(1, store.Load(() => Run(-1)).EventsRun);
        Assert.StartsWith("save.json: ", store.LastProblem);
        Assert.DoesNotContain(".bak", store.LastProblem);

        // With an empty backup both files fail, so the factory's -1 is returned and both problems
        // are joined by "; ".
        File.WriteAllText(store.Path + ".bak", "");
        Assert.Equal(-1, store.Load(() => Run(-1)).EventsRun);
        Assert.Contains("; save.json.bak: ", store.LastProblem);

        // A good save followed by a load clears LastProblem.
        store.Save(Run(5));
        Assert.Equal(5, store.Load(() => Run(-1)).EventsRun);
        Assert.Null(store.LastProblem);
    }

    [Fact]
    public void SaveFromANewerVersionIsRefused()
    {
        using var t = new TempDir();
        var store = new SaveStore(t.File("save.json"));
        // The file parses fine but is stamped one version ahead, so Load refuses it and returns
        // the factory value.
        File.WriteAllText(store.Path, new SaveState { Version = SaveState.CurrentVersion + 1, EventsRun = 9 }.ToJson());

        Assert.Equal(-1, store.Load(() => Run(-1)).EventsRun);
        Assert.Contains($"newer version ({SaveState.CurrentVersion + 1})", store.LastProblem);
    }
}
