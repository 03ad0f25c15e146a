/*
 * Drives the sky, sun, moon, ambient light and fog from a clock hour and a weather look. _Ready
 * builds the sky shader material, the environment and two directional lights as children, then
 * calls Apply once so the first frame is already lit. _Process calls Apply every frame. Apply
 * interpolates keyframe values for the hour, scales them by weather, decays the lightning flash,
 * and pushes the results to the lights, the environment, the sky shader and the optional ocean
 * material.
 */
using Godot;
using Castaway.Sim;

namespace Castaway.Game;

public partial class DayNight : Node3D
{
	public DirectionalLight3D Sun, Moon;
	public WorldEnvironment Env;
	private ShaderMaterial sky;
	/// <summary>
	/// Any value is accepted; Apply wraps it into [0, 24), so -2 reads as 22.
	/// </summary>
	public double Hour = 10;
	public WeatherLook Look = WeatherLook.Of(Weather.Sunny);
	public ShaderMaterial Ocean, Ground;

	// Combined scene brightness, also fed to the ocean.
	public float Light { get; private set; } = 1f;
	/// <summary>
	/// Apply lowers this by 4 per second, so a flash of 1 fades out in 0.25 s.
	/// </summary>
	public float Flash;     // lightning, >0 briefly

	public override void _Ready()
	{
		sky = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/sky.gdshader") };
		var env = new Godot.Environment
		{
			BackgroundMode = Godot.Environment.BGMode.Sky,
			Sky = new Godot.Sky { SkyMaterial = sky, ProcessMode = Godot.Sky.ProcessModeEnum.Incremental, RadianceSize = Godot.Sky.RadianceSizeEnum.Size128 },
			AmbientLightSource = Godot.Environment.AmbientSource.Sky,
			TonemapMode = Godot.Environment.ToneMapper.Filmic,
			FogEnabled = true, FogDensity = 0.0025f, FogSkyAffect = 0.2f,
			GlowEnabled = true, GlowIntensity = 0.4f, SsaoEnabled = true,
		};
		Env = new WorldEnvironment { Environment = env };
		AddChild(Env);

		Sun = new DirectionalLight3D { Name = "Sun", ShadowEnabled = true, DirectionalShadowMaxDistance = 60f };
		Moon = new DirectionalLight3D { Name = "Moon", ShadowEnabled = true,
			LightColor = new Color(0.55f, 0.65f, 1.0f), DirectionalShadowMaxDistance = 60f };
		AddChild(Sun); AddChild(Moon);

		// A zero delta sets every light and shader value before the first frame without decaying
		// Flash.
		Apply(0f);
	}

	// Keyframes: (hour, top, horizon, sunLight, sunEnergy, ambient)
	private static readonly (float, Color, Color, Color, float, float)[] Keys =
	{
		(0f,  new Color(0.02f,0.04f,0.12f), new Color(0.06f,0.10f,0.22f), new Color(0.6f,0.7f,1f), 0f, 0.35f),
		(5f,  new Color(0.03f,0.05f,0.14f), new Color(0.10f,0.12f,0.25f), new Color(0.6f,0.7f,1f), 0f, 0.35f),
		(6.2f,new Color(0.25f,0.35f,0.62f), new Color(0.98f,0.62f,0.42f), new Color(1f,0.62f,0.38f), 0.6f, 0.55f),
		(8f,  new Color(0.30f,0.56f,0.90f), new Color(0.78f,0.86f,0.95f), new Color(1f,0.92f,0.80f), 1.3f, 0.85f),
		(12f, new Color(0.22f,0.50f,0.92f), new Color(0.72f,0.85f,0.97f), new Color(1f,0.98f,0.92f), 1.6f, 1.0f),
		(16f, new Color(0.26f,0.52f,0.90f), new Color(0.80f,0.86f,0.95f), new Color(1f,0.93f,0.82f), 1.4f, 0.9f),
		(18.4f,new Color(0.30f,0.32f,0.60f),new Color(1.00f,0.50f,0.30f), new Color(1f,0.55f,0.30f), 0.7f, 0.6f),
		(19.6f,new Color(0.08f,0.10f,0.28f),new Color(0.35f,0.22f,0.35f), new Color(0.7f,0.6f,0.9f), 0f, 0.4f),
		(24f, new Color(0.02f,0.04f,0.12f), new Color(0.06f,0.10f,0.22f), new Color(0.6f,0.7f,1f), 0f, 0.35f),
	};

	public override void _Process(double delta)
	{
		// The scope returned by Prof.Time is disposed when the method ends, so it spans the whole
		// Apply call.
		using var _ = Prof.Time("DayNight"); Apply((float)delta);
	}

	public float NightAmount { get; private set; }

	private void Apply(float dt)
	{
		float h = (float)(((Hour % 24) + 24) % 24);
		// The scan stops at Length-2, so Keys[i+1] always exists. For example, h=13 stops at i=4
		// (12h) with b at 16h, giving t=0.25.
		int i = 0; while (i < Keys.Length - 2 && h >= Keys[i + 1].Item1) i++;
		var a = Keys[i]; var b = Keys[i + 1];
		float t = Mathf.Clamp((h - a.Item1) / (b.Item1 - a.Item1), 0, 1);
		Color top = a.Item2.Lerp(b.Item2, t);
		Color hor = a.Item3.Lerp(b.Item3, t);
		Color sunCol = a.Item4.Lerp(b.Item4, t);
		float sunE = Mathf.Lerp(a.Item5, b.Item5, t);
		float amb = Mathf.Lerp(a.Item6, b.Item6, t);

		// weather
		float cloudDim = 1f - 0.55f * Look.Cloud * Look.Cloud - 0.35f * Look.Dark;
		// Cloud cover dims quadratically and darkness linearly, with a floor at 12%. Cloud=1 and
		// Dark=1 give 0.1, which is raised to 0.12; heat then boosts energy by up to 15%.
		sunE *= Mathf.Max(0.12f, cloudDim) * (1f + 0.15f * Look.Heat);
		sunCol = sunCol.Lerp(new Color(1f, 0.82f, 0.6f), Look.Heat * 0.4f);  // haze under heat
		amb *= 1f - 0.3f * Look.Dark;

		// Flash never goes below zero, so repeated frames leave it at 0.
		Flash = Mathf.Max(0, Flash - dt * 4f);

		// night factor from hour (dusk→dark)
		float night = (h < 5.5f || h > 20f) ? 1f : (h < 6.5f ? 1f - (h - 5.5f) : h > 19f ? h - 19f : 0f);
		// Night is 1 before 5.5h and after 20h. It falls linearly to 0 by 6.5h and rises again
		// from 19h, so 19.5h gives 0.5.
		NightAmount = Mathf.Clamp(night, 0f, 1f);

		Sun.LightColor = sunCol; Sun.LightEnergy = sunE;
		// At the night keys, sun energy is 0, so the sun light is switched off.
		Sun.Visible = sunE > 0.01f;
		Env.Environment.AmbientLightEnergy = amb + Flash * 2.5f;

		// sun direction arcs east→west across sky
		float s = (h - 6f) / 12f * Mathf.Pi;
		// The angle s is 0 at 6h, π/2 at noon and π at 18h. The fixed z of 0.55 tilts the arc off
		// the east–west plane, and the light sits 50 units out looking at the origin.
		Vector3 sunDir = new Vector3(Mathf.Cos(s), Mathf.Sin(s), 0.55f).Normalized();
		Sun.LookAtFromPosition(sunDir * 50f, Vector3.Zero);

		// moon: opposite
		float mE = NightAmount * 0.55f * (1f - 0.6f * Look.Cloud);
		Moon.LightEnergy = mE + Flash * 3f;
		Moon.Visible = mE > 0.01f || Flash > 0.01f;
		// The X component mirrors the sun's, while height and depth stay fixed.
		Vector3 moonDir = new Vector3(-Mathf.Cos(s) * 0.7f, 0.75f, 0.35f).Normalized();
		Moon.LookAtFromPosition(moonDir * 50f, Vector3.Zero);

		// sky shader
		sky.SetShaderParameter("top_color", top.Lerp(new Color(0.45f, 0.48f, 0.55f) * (1f - NightAmount * 0.7f), Look.Dark * 0.6f));
		sky.SetShaderParameter("horizon_color", hor.Lerp(new Color(0.6f, 0.62f, 0.66f) * (1f - NightAmount * 0.7f), Look.Fog * 0.6f + Look.Dark * 0.3f));
		sky.SetShaderParameter("sun_dir", sunDir);
		sky.SetShaderParameter("moon_dir", moonDir);
		sky.SetShaderParameter("sun_color", sunCol);
		// The sun disc is fully shown once sunDir.Y reaches 0.175 and hidden below -0.075.
		sky.SetShaderParameter("sun_vis", Mathf.Clamp(sunDir.Y * 4f + 0.3f, 0, 1));
		sky.SetShaderParameter("night", NightAmount);
		sky.SetShaderParameter("cloud_cover", Look.Cloud);
		sky.SetShaderParameter("cloud_dark", Look.Dark);
		sky.SetShaderParameter("flash", Flash);
		sky.SetShaderParameter("wind", Look.Wind);

		// distance fog matches haze/rain
		var envr = Env.Environment;
		// Fog thickens additively with fog, rain and snow above the 0.0025 base.
		envr.FogDensity = 0.0025f + Look.Fog * 0.045f + Look.Rain * 0.006f + Look.Snow * 0.01f;
		envr.FogLightColor = new Color(0.62f, 0.68f, 0.75f).Lerp(new Color(1f, 0.85f, 0.65f), Look.Heat)
			* (1f - NightAmount * 0.75f);
		envr.FogSkyAffect = 0.2f + Look.Fog * 0.6f;

		// scene light (0.36 floor so nights stay playable)
		Light = Mathf.Clamp(0.35f + sunE * 0.45f, 0.36f, 1f) + Flash * 0.5f;
		// The ocean material is optional; when it is null, these updates are skipped.
		Ocean?.SetShaderParameter("light_level", Light);
		Ocean?.SetShaderParameter("wind", Look.Wind);
		Ocean?.SetShaderParameter("rain", Look.Rain);
	}
}
