namespace Castaway.Sim;

// Screensaver exit rules: keys, clicks, and mouse jitter beyond a threshold
// exit; a grace period after startup ignores events; tiny twitches do not.
// Mouse positions seen during the grace period become the jitter baseline.
public sealed class ExitGuard
{
    public double Jitter;
    public double Grace;
    double startX = double.NaN, startY;

    public ExitGuard(double jitterPixels = 12, double graceSeconds = 1.5)
    { Jitter = jitterPixels; Grace = graceSeconds; }

    public bool OnMouseMove(double x, double y, double elapsed)
    {
        // Until the grace period ends, every move resets the baseline, so the baseline is the last
        // position seen during grace. If no move arrived during grace, the first later move
        // becomes the baseline and never exits.
        if (elapsed < Grace || double.IsNaN(startX)) { startX = x; startY = y; return false; }
        // Each axis is tested on its own and strictly: with Jitter 12, a 12-pixel move stays, 13
        // exits.
        return Math.Abs(x - startX) > Jitter || Math.Abs(y - startY) > Jitter;
    }

    /// <summary>
    /// Key and button presses need no baseline; anything at or after Grace exits.
    /// </summary>
    public bool OnKeyOrButton(double elapsed) => elapsed >= Grace;
}
