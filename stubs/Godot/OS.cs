// Stand-in for the Godot engine: OS (platform name, command line, user data folder, memory use).
using System.Runtime.InteropServices;

namespace Godot;

public static class OS
{
    // Set by the Host: every argument, and those after `--`.
    internal static string[] CmdlineArgs = System.Array.Empty<string>();
    internal static string[] CmdlineUserArgs = System.Array.Empty<string>();

    public static string GetName()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return "Windows";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return "macOS";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.FreeBSD)) return "FreeBSD";
        return "Linux";
    }

    public static string[] GetCmdlineArgs() => (string[])CmdlineArgs.Clone();

    public static string[] GetCmdlineUserArgs() => (string[])CmdlineUserArgs.Clone();

    // user://: <data home>/godot/app_userdata/<config/name>, made on first use as the engine does at start.
    public static string GetUserDataDir()
    {
        string home = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        string dataHome;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            dataHome = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Godot");
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            dataHome = Path.Combine(home, "Library", "Application Support", "Godot");
        else
        {
            var xdg = System.Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            dataHome = (string.IsNullOrEmpty(xdg) ? home + "/.local/share" : xdg.TrimEnd('/')) + "/godot";
        }
        var dir = (dataHome + "/app_userdata/" + ProjectSettings.ProjectName()).Replace('\\', '/');
        try { Directory.CreateDirectory(dir); } catch (System.Exception) { }
        return dir;
    }

    public static ulong GetStaticMemoryUsage() => (ulong)System.Environment.WorkingSet;
}
