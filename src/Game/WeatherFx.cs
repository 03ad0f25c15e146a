/*
 * Drives weather visuals each frame from the WeatherLook in Look. Rain, snow and wind-blown leaf
 * emitters are built once in _Ready and retuned every frame, and palms found under Island sway
 * around their starting rotation. Wetness and snow cover ease toward targets and go to
 * Sky.Ground's shader. While lightning is active, a countdown calls Strike, which flashes Sky and
 * shows a short-lived jagged bolt mesh. Island must be set before _Ready, and Sky before _Process.
 */
using System;
using System.Collections.Generic;
using Godot;
using Castaway.Sim;

namespace Castaway.Game;

/// <summary>GPU particle rain/snow/leaves + shader-side wetness, snow cover and a procedural lightning bolt.
/// Driven each frame from the weather sim state.</summary>
public partial class WeatherFx : Node3D {
	public DayNight Sky;
	public Island Island;
	public Camera3D Cam;
	public WeatherLook Look;
	public Rng Rng = new(7);

	GpuParticles3D rain;
	GpuParticles3D snow;
	GpuParticles3D leaves;
	float t;
	float wet, snowCover;
	/// <summary>
	/// Seconds until the next strike; it only counts down on frames with lightning, so the first
	/// bolt needs 5 such seconds.
	/// </summary>
	float nextFlash = 5f;
	/// <summary>
	/// Each palm keeps its rotation from _Ready as the sway centre, plus a random phase in [0,6) so
	/// trees don't move in unison.
	/// </summary>
	readonly List<(Node3D node, Vector3 baseRot, float phase)> palms = new();
	public int Flashes { get; private set; }

	public override void _Ready() {
		rain = Particles(9000, new QuadMesh { Size = new Vector2(0.025f, 0.55f) },
			new Color(0.75f, 0.82f, 0.95f, 0.55f), 0.9f, BaseMaterial3D.BillboardModeEnum.FixedY);
		snow = Particles(4000, new QuadMesh { Size = new Vector2(0.09f, 0.09f) },
			new Color(1, 1, 1, 0.95f), 5.5f, BaseMaterial3D.BillboardModeEnum.Enabled);
		leaves = Particles(260, new QuadMesh { Size = new Vector2(0.22f, 0.1f) },
			new Color(0.32f, 0.6f, 0.2f, 1f), 3f, BaseMaterial3D.BillboardModeEnum.Disabled);
		// collect palms
		foreach (var ch in Island.GetChildren()) {
			// Only direct children of Island whose name contains "Palm" are picked up, and only
			// once.
			if (ch is Node3D n && n.Name.ToString().Contains("Palm")) palms.Add((n, n.Rotation, (float)Rng.NextDouble() * 6f));
		}
		bolt = new MeshInstance3D { Visible = false, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
			MaterialOverride = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
				AlbedoColor = new Color(0.9f, 0.95f, 1f), EmissionEnabled = true, Emission = new Color(0.8f, 0.9f, 1f), EmissionEnergyMultiplier = 6f } };
		AddChild(bolt);
	}

	/// <summary>
	/// Every emitter starts with Emitting false; _Process decides when it runs. The 24-unit box
	/// extents make a 48 by 48 spawn area, and the 80-unit visibility box keeps particles from
	/// being culled with the emitter.
	/// </summary>
	GpuParticles3D Particles(int amount, Mesh mesh, Color col, float life, BaseMaterial3D.BillboardModeEnum bb) {
		var m = new StandardMaterial3D {
			AlbedoColor = col, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
			BillboardMode = bb, Transparency = col.A < 1 ? BaseMaterial3D.TransparencyEnum.Alpha : BaseMaterial3D.TransparencyEnum.Disabled,
			BillboardKeepScale = true, CullMode = BaseMaterial3D.CullModeEnum.Disabled,
			DistanceFadeMode = BaseMaterial3D.DistanceFadeModeEnum.PixelAlpha, DistanceFadeMinDistance = 3.5f, DistanceFadeMaxDistance = 9f
		};
		// Pixel-alpha distance fade needs alpha blending, so even the opaque leaf colour ends up
		// transparent.
		if (m.DistanceFadeMode != BaseMaterial3D.DistanceFadeModeEnum.Disabled) m.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
		mesh.SurfaceSetMaterial(0, m);
		var pm = new ParticleProcessMaterial {
			EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
			EmissionBoxExtents = new Vector3(24, 1, 24),
			Direction = Vector3.Down, Spread = 4f, Gravity = new Vector3(0, -9.8f, 0)
		};
		var p = new GpuParticles3D {
			Amount = amount, Lifetime = life, DrawPass1 = mesh, ProcessMaterial = pm,
			Emitting = false, VisibilityAabb = new Aabb(new Vector3(-40, -40, -40), new Vector3(80, 80, 80)),
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
		};
		p.FixedFps = 0;
		AddChild(p);
		return p;
	}

	public override void _Process(double delta) {
		using var _ = Prof.Time("Weather");
		var dT = (float)delta;
		t += dT;
		var look = Look;
		Sky.Look = look;
		// Emitters follow a point 55% of the way from camera to origin, e.g. a camera at (20,5,0)
		// gives (9,14,0) once Y is fixed.
		var anchor = Cam != null ? Cam.GlobalPosition.Lerp(Vector3.Zero, 0.55f) : Vector3.Zero;
		anchor.Y = 14;

		// --- rain ---
		rain.Emitting = look.Rain > 0.03f;
		// The 0.05 floor means rain just over 0.03 still spawns 450 of the 9000 drops.
		rain.AmountRatio = Mathf.Clamp(look.Rain, 0.05f, 1f);
		rain.GlobalPosition = anchor;
		if (rain.ProcessMaterial is ParticleProcessMaterial rm) {
			rm.InitialVelocityMin = 16f; rm.InitialVelocityMax = 20f;
			rm.Direction = (new Vector3(look.Wind * 0.8f, -1f, look.Wind * 0.3f)).Normalized();
		}
		// --- snow ---
		snow.Emitting = look.Snow > 0.03f;
		snow.AmountRatio = Mathf.Clamp(look.Snow, 0.05f, 1f);
		snow.GlobalPosition = anchor with { Y = 12 };
		if (snow.ProcessMaterial is ParticleProcessMaterial sm) {
			sm.Gravity = new Vector3(look.Wind * 2f, -1.1f, 0);
			sm.InitialVelocityMin = 0.2f; sm.InitialVelocityMax = 0.8f;
			sm.Spread = 40f;
			sm.TurbulenceEnabled = true; sm.TurbulenceNoiseStrength = 0.6f;
		}
		// --- leaves / sand in wind ---
		leaves.Emitting = look.Wind > 0.4f;
		// Wind 0.4 gives (0.05)*1.6 = 0.08; wind 1 gives 1.04, clamped to 1.
		leaves.AmountRatio = Mathf.Clamp((look.Wind - 0.35f) * 1.6f, 0.05f, 1f);
		leaves.GlobalPosition = new Vector3(-14, 3, 0);
		if (leaves.ProcessMaterial is ParticleProcessMaterial lm) {
			lm.EmissionBoxExtents = new Vector3(1f, 3f, 14f);
			lm.Direction = Vector3.Right;
			lm.Spread = 25f;
			lm.InitialVelocityMin = 6f + look.Wind * 6f; lm.InitialVelocityMax = 10f + look.Wind * 8f;
			lm.Gravity = new Vector3(0, -0.8f, 0);
			lm.AngularVelocityMin = -360; lm.AngularVelocityMax = 360;
			lm.TurbulenceEnabled = true;
		}

		// --- palms sway with wind ---
		var amp = 0.012f + look.Wind * look.Wind * 0.16f;
		var spd = 0.8f + look.Wind * 2.2f;
		foreach (var (node, baseRot, phase) in palms) {
			// The Z term swings between -0.2 and 1.0 times amp, so palms lean mostly one way.
			node.Rotation = baseRot + new Vector3(Mathf.Sin(t * spd * 0.7f + phase) * amp * 0.4f, 0,
				(Mathf.Sin(t * spd + phase) * 0.6f + 0.4f) * amp);
		}

		// --- wetness / snow cover ease ---
		wet = Mathf.MoveToward(wet, look.Rain > 0.1f ? 1f : 0f, dT * (look.Rain > 0.1f ? 0.08f : 0.01f));
		snowCover = Mathf.MoveToward(snowCover, look.Snow > 0.1f ? 0.9f : 0f, dT * (look.Snow > 0.1f ? 0.02f : 0.012f));
		Sky.Ground?.SetShaderParameter("wetness", wet);
		Sky.Ground?.SetShaderParameter("snow", snowCover);

		// --- lightning ---
		if (look.Lightning > 0.001f) {
			nextFlash -= dT;
			if (nextFlash <= 0f) {
				Strike();
				// Lightning 1 gives 1.5 to 2.4 s between strikes; 0.1 gives up to 10.5 s. The 0.02
				// floor caps the gap near 46.5 s.
				nextFlash = 1.5f + (float)Rng.NextDouble() / Mathf.Max(0.02f, look.Lightning) * 0.9f;
			}
		}
		if (boltLife > 0f) { boltLife -= dT; if (boltLife <= 0f) bolt.Visible = false; }
	}

	MeshInstance3D bolt;
	float boltLife;

	public void Strike() {
		Flashes++;
		Sky.Flash = 1.0f;
		// After 0.12 s the flash steps down to 0.8.
		GetTree().CreateTimer(0.12).Timeout += () => { Sky.Flash = 0.8f; };
		// jagged bolt descending to ground near island, seen through rain.
		var ang = (float)Rng.NextDouble() * Mathf.Tau;
		var r = 45f + (float)Rng.NextDouble() * 40f;
		// Strikes land on a ring 45 to 85 units out, with Z never positive, so all bolts fall on
		// one side.
		var groundPt = new Vector3(Mathf.Cos(ang) * r, 0, -Mathf.Abs(Mathf.Sin(ang)) * r);
		var st = new SurfaceTool();
		st.Begin(Mesh.PrimitiveType.Triangles);
		var cur = groundPt + Vector3.Up * 38;
		var wobble = new Vector3(0.18f, 0, 0);
		for (int i = 0; i < 10; i++) {
			// Each step moves a growing fraction of the remaining distance, then jitters by up to
			// 2.5 in X and 1 in Z.
			var nxt = cur.Lerp(groundPt, 0.1f * (i + 1)) + new Vector3((float)Rng.NextDouble() * 5 - 2.5f, 0, (float)Rng.NextDouble() * 2 - 1);
			// The last point is pinned to groundPt so the jitter never lifts the bolt's foot off
			// the ground.
			if (i == 9) nxt = groundPt;
			// quad strip
			st.AddVertex(cur - wobble); st.AddVertex(cur + wobble); st.AddVertex(nxt - wobble);
			st.AddVertex(cur + wobble); st.AddVertex(nxt + wobble); st.AddVertex(nxt - wobble);
			cur = nxt;
		}
		bolt.Mesh = st.Commit();
		bolt.Visible = true;
		boltLife = 0.25f;
	}
}
