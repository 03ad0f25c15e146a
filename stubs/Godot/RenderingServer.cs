// Stand-in for the Godot engine: RenderingServer; nothing is drawn, so settings are kept and times are 0.
namespace Godot;

public static class RenderingServer
{
    internal static Color DefaultClearColor = new Color(0.3f, 0.3f, 0.3f, 1f);
    internal static int DirectionalShadowAtlasSize = 4096;
    internal static bool DirectionalShadowAtlas16Bits = true;

    public static void SetDefaultClearColor(Color color) => DefaultClearColor = color;

    public static void DirectionalShadowAtlasSetSize(int size, bool is16Bits)
    {
        DirectionalShadowAtlasSize = size;
        DirectionalShadowAtlas16Bits = is16Bits;
    }

    /// <summary>
    /// Ignored here: the measured-time getters below always give 0.
    /// </summary>
    public static void ViewportSetMeasureRenderTime(Rid viewport, bool enable) { }

    public static double ViewportGetMeasuredRenderTimeCpu(Rid viewport) => 0;

    public static double ViewportGetMeasuredRenderTimeGpu(Rid viewport) => 0;

    public static double GetFrameSetupTimeCpu() => 0;
}
