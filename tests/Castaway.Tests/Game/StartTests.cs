/*
 * Runs the host with startup arguments and checks the exit code and the printed text: --help
 * prints the usage, and /p, with and without a handle after it, reports in its own way that the
 * preview cannot run here.
 */
using Xunit;

namespace Castaway.Tests;

public class StartTests
{
    [Fact]
    public void HelpPrintsTheUsageAndQuits()
    {
        var (code, output) = HostRun.Run("", "--help");

        Assert.Equal(0, code);
        Assert.Contains("castaway-chronicles --screensaver", output);
    }

    [Fact]
    public void PreviewSaysWhyNotHereAndReportsAMissingHandle()
    {
        var (code, output) = HostRun.Run("", "/p", "1234");
        Assert.Equal(0, code);
        Assert.Contains("preview: the preview box only exists on Windows", output);
        Assert.DoesNotContain("window handle", output);

        (code, output) = HostRun.Run("", "/p");
        Assert.Equal(0, code);
        Assert.Contains("diagnostics: argument: preview needs a window handle", output);
    }
}
