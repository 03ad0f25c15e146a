// Stand-in for the Godot engine: Environment, Sky, CameraAttributes and WorldEnvironment, kept as plain data.
namespace Godot;

/// <summary>
/// Environment, Sky and WorldEnvironment only store values, with Godot's defaults, and affect no
/// rendering; each enum names one member, where Godot defines several.
/// </summary>
public class Environment : Resource
{
    public enum BGMode { Sky = 2 }
    public enum AmbientSource { Sky = 3 }
    public enum ToneMapper { Filmic = 2 }

    public BGMode BackgroundMode { get; set; } = (BGMode)0;                  // clear colour
    public Sky Sky { get; set; }
    public AmbientSource AmbientLightSource { get; set; } = (AmbientSource)0; // from the background
    public float AmbientLightEnergy { get; set; } = 1f;
    public ToneMapper TonemapMode { get; set; } = (ToneMapper)0;             // linear
    public bool SsaoEnabled { get; set; }
    public bool GlowEnabled { get; set; }
    public float GlowIntensity { get; set; } = 0.8f;
    public bool FogEnabled { get; set; }
    public Color FogLightColor { get; set; } = new Color(0.518f, 0.553f, 0.608f, 1f);
    public float FogDensity { get; set; } = 0.01f;
    public float FogSkyAffect { get; set; } = 1f;
}

public class Sky : Resource
{
    public enum ProcessModeEnum { Incremental = 2 }
    public enum RadianceSizeEnum { Size128 = 2 }

    public Material SkyMaterial { get; set; }
    public ProcessModeEnum ProcessMode { get; set; } = (ProcessModeEnum)0;     // automatic
    public RadianceSizeEnum RadianceSize { get; set; } = (RadianceSizeEnum)3;  // 256
}

public class CameraAttributes : Resource
{
}

public class WorldEnvironment : Node
{
    public Environment Environment { get; set; }
}
