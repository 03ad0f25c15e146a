// Stand-in for the Godot engine: ProjectSettings, turning res:// and user:// paths into file-system paths.
namespace Godot;

public static class ProjectSettings
{
    // The folder holding project.godot; set by the Host.
    internal static string ResPath = Directory.GetCurrentDirectory();

    public static string GlobalizePath(string path)
    {
        if (path.StartsWith("res://")) return Join(ResPath, path.Substring(6));
        if (path.StartsWith("user://")) return Join(OS.GetUserDataDir(), path.Substring(7));
        return path;
    }

    static string Join(string root, string rest)
    {
        root = root.TrimEnd('/', '\\');
        return rest.Length == 0 ? root : root + "/" + rest.TrimStart('/');
    }

    // The project's name: `config/name="..."` in project.godot, as Godot names the user data folder after it.
    internal static string ProjectName()
    {
        var file = Path.Combine(ResPath, "project.godot");
        if (File.Exists(file))
            foreach (var raw in File.ReadLines(file))
            {
                var line = raw.Trim();
                if (!line.StartsWith("config/name=")) continue;
                var value = line.Substring("config/name=".Length).Trim();
                if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
                    value = value.Substring(1, value.Length - 2).Replace("\\\"", "\"").Replace("\\\\", "\\");
                if (value.Length > 0) return value;
            }
        return "[unnamed project]";
    }
}
