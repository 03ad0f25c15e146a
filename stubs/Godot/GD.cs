// Stand-in for the Godot engine: GD's printing and error reporting (GD.Load lives in Import.cs).
namespace Godot;

public static partial class GD
{
    public static void Print(string what) => Console.Out.WriteLine(what);

    public static void PrintErr(string what) => Console.Error.WriteLine(what);

    public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);

    public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);
}
