// Stand-in for the Godot engine: materials and shaders, kept as plain data and never drawn.
using System.Collections.Immutable;

namespace Godot;

public class Material : Resource
{
}

public class BaseMaterial3D : Material
{
    public enum TransparencyEnum { Disabled = 0, Alpha = 1, AlphaScissor = 2 }
    public enum ShadingModeEnum { Unshaded = 0 }
    public enum CullModeEnum { Disabled = 2 }
    public enum TextureFilterEnum { Nearest = 0, LinearWithMipmaps = 3 }
    public enum BillboardModeEnum { Disabled = 0, Enabled = 1, FixedY = 2 }
    public enum DistanceFadeModeEnum { Disabled = 0, PixelAlpha = 1 }

    public Color AlbedoColor { get; set; } = new Color(1, 1, 1, 1);
    public Texture2D AlbedoTexture { get; set; }
    public float Metallic { get; set; }
    public float Roughness { get; set; } = 1f;
    public bool EmissionEnabled { get; set; }
    public Color Emission { get; set; } = new Color(0, 0, 0, 1);
    public float EmissionEnergyMultiplier { get; set; } = 1f;
    public TransparencyEnum Transparency { get; set; } = TransparencyEnum.Disabled;
    public float AlphaScissorThreshold { get; set; } = 0.5f;
    public ShadingModeEnum ShadingMode { get; set; } = (ShadingModeEnum)1; // per pixel
    public CullModeEnum CullMode { get; set; } = (CullModeEnum)0;          // back faces
    public TextureFilterEnum TextureFilter { get; set; } = TextureFilterEnum.LinearWithMipmaps;
    public BillboardModeEnum BillboardMode { get; set; } = BillboardModeEnum.Disabled;
    public bool BillboardKeepScale { get; set; }
    public DistanceFadeModeEnum DistanceFadeMode { get; set; } = DistanceFadeModeEnum.Disabled;
    public float DistanceFadeMinDistance { get; set; }
    public float DistanceFadeMaxDistance { get; set; } = 10f;
}

public class StandardMaterial3D : BaseMaterial3D
{
}

public class Shader : Resource
{
    /// <summary>
    /// Kept as plain text here; Godot compiles the code when it is set, so a shader with errors
    /// goes unnoticed in this stub.
    /// </summary>
    public string Code { get; set; } = "";
}

public class ShaderMaterial : Material
{
    // Immutable, so a Duplicate() (a member-wise copy) never shares later changes.
    private ImmutableDictionary<string, Variant> parameters = ImmutableDictionary<string, Variant>.Empty;

    public Shader Shader { get; set; }

    /// <summary>
    /// Only records the value under the parameter name; in Godot the value is also passed to the
    /// renderer for the shader's uniform.
    /// </summary>
    public void SetShaderParameter(StringName param, Variant value) =>
        parameters = parameters.SetItem(param.ToString(), value);

    internal Variant StandInGetShaderParameter(string param) => parameters.GetValueOrDefault(param);
}

public class ParticleProcessMaterial : Material
{
    public enum EmissionShapeEnum { Box = 3 }

    public EmissionShapeEnum EmissionShape { get; set; } = (EmissionShapeEnum)0; // a point
    public Vector3 EmissionBoxExtents { get; set; } = new Vector3(1, 1, 1);
    public Vector3 Direction { get; set; } = new Vector3(1, 0, 0);
    public float Spread { get; set; } = 45f;
    public Vector3 Gravity { get; set; } = new Vector3(0, -9.8f, 0);
    public float InitialVelocityMin { get; set; }
    public float InitialVelocityMax { get; set; }
    public float AngularVelocityMin { get; set; }
    public float AngularVelocityMax { get; set; }
    public bool TurbulenceEnabled { get; set; }
    public float TurbulenceNoiseStrength { get; set; } = 1f;
}
