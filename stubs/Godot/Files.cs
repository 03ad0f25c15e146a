// Stand-in for the Godot engine: DirAccess and FileAccess over res:// and user:// paths.
namespace Godot;

public class DirAccess : GodotObject, IDisposable
{
    private readonly string dir;

    private DirAccess(string dir) => this.dir = dir;

    // Null when the folder cannot be opened.
    public static DirAccess Open(string path)
    {
        var dir = ProjectSettings.GlobalizePath(path);
        return Directory.Exists(dir) ? new DirAccess(dir) : null;
    }

    // The names of the files in the folder (no folders, no hidden files), sorted.
    public string[] GetFiles()
    {
        try
        {
            var names = Directory.GetFiles(dir).Select(Path.GetFileName).Where((n) => !n.StartsWith(".")).ToArray();
            System.Array.Sort(names, StringComparer.Ordinal);
            return names;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return System.Array.Empty<string>();
        }
    }

    public void Dispose() { }
}

public class FileAccess : GodotObject
{
    private FileAccess() { }

    // The whole file as UTF-8 text; an empty string when it cannot be read.
    public static string GetFileAsString(string path)
    {
        try { return File.ReadAllText(ProjectSettings.GlobalizePath(path)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return ""; }
    }
}
