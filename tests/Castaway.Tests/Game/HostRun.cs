using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Castaway.Tests;

// Runs the game through the stand-in host, as `dotnet run --project stubs/Host -- ARGS` does, and keeps what it printed.
static class HostRun
{
    public static readonly string Src = Path.Combine(Root(), "src");

    public static (int Code, string Out) Run(string input, params string[] args)
    {
        var was = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { return (Castaway.Host.Program.Run(["--path", Src, "--fixed-fps", "60", .. args], new StringReader(input)), output.ToString()); }
        finally { Console.SetOut(was); }
    }

    static string Root()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "Castaway.sln"))) d = d.Parent;
        return d.FullName;
    }
}
