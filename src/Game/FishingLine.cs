/*
 * Draws a cast fishing line in world space: a camera-facing triangle-strip ribbon from the rod tip
 * to a red sphere floater. Start sets the water target and resets the timer, and Stop hides the
 * line and clears the mesh. _Process does nothing until Out is true and Rod is set, then rebuilds
 * the whole ribbon every frame.
 */
using Godot;

namespace Castaway.Game;

/// <summary>
/// Cast fishing line: a drooping ribbon from the rod tip to a floater that bobs
/// on the water. Drawn with world-space verts (top-level node).
/// </summary>
public partial class FishingLine : Node3D
{
	public Prop Rod;
	public bool Out;

	private Vector3 end;
	private float age;
	private readonly ImmediateMesh mesh = new();
	private MeshInstance3D ribbon;
	private MeshInstance3D floater;
	private const int Segs = 24;

	public override void _Ready()
	{
		// TopLevel with an identity transform makes the ImmediateMesh vertices world coordinates,
		// whatever the parent's transform is.
		TopLevel = true;
		GlobalTransform = Transform3D.Identity;
		ribbon = new MeshInstance3D
		{
			Mesh = mesh,
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
			MaterialOverride = new StandardMaterial3D
			{
				AlbedoColor = new Color(0.93f, 0.93f, 0.9f),
				ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
				CullMode = BaseMaterial3D.CullModeEnum.Disabled,
			},
		};
		AddChild(ribbon);
		floater = new MeshInstance3D
		{
			Mesh = new SphereMesh { Radius = .06f, Height = .12f },
			MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(.9f, .15f, .1f), Roughness = .5f },
		};
		AddChild(floater);
		Visible = Out;
	}

	/// <summary>Cast the line out to a water point.</summary>
	public void Start(Vector3 at)
	{
		end = at with { Y = 0.02f };
		age = 0;
		Out = true;
		Visible = true;
	}

	public void Stop()
	{
		Out = false;
		Visible = false;
		mesh.ClearSurfaces();
	}

	public override void _Process(double delta)
	{
		if (!Out || Rod == null) return;
		age += (float)delta;
		GlobalTransform = Transform3D.Identity;
		Vector3 tip = Rod.GlobalTransform * Prop.RodTip;

		// Extension grows over ~0.35s, then a gentle floater bob.
		float extK = Mathf.Clamp(age / 0.35f, 0f, 1f);
		// After 4 seconds the line counts as bitten: the floater dips 0.06 plus up to 0.08 more on
		// a fast sine, and the sag drops to 0.05.
		bool bite = age > 4f;
		Vector3 endNow = end + Vector3.Up * (Mathf.Sin(age * 2.6f) * 0.03f - (bite ? 0.06f + Mathf.Max(0f, Mathf.Sin(age * 11f)) * 0.08f : 0f));
		// sin(extK·π) lifts the floater in an arc that peaks 0.8 up at half extension (age ≈
		// 0.175s) and is back to 0 once it is fully out.
		Vector3 fl = tip.Lerp(endNow, extK) + Vector3.Up * (Mathf.Sin(extK * Mathf.Pi) * 0.8f);
		floater.GlobalPosition = fl;

		float sag = bite ? 0.05f : Mathf.Lerp(0.15f, 0.55f, Mathf.Clamp(age / 2f, 0f, 1f));
		Node3D cam = GetViewport()?.GetCamera3D();
		Vector3 camPos = cam != null ? cam.GlobalPosition : tip + Vector3.Back * 10f;

		mesh.ClearSurfaces();
		mesh.SurfaceBegin(Mesh.PrimitiveType.TriangleStrip);
		for (int i = 0; i <= Segs; i++)
		{
			float t = (float)i / Segs;
			// 4t(1−t) is 0 at both ends and 1 at t = 0.5, so the midpoint droops by exactly sag.
			Vector3 p = tip.Lerp(fl, t) + Vector3.Down * (sag * 4f * t * (1f - t)) + (bite ? Vector3.Up * Mathf.Sin(age * 23f + t * 9f) * 0.01f * t * (1f - t) : Vector3.Zero);
			Vector3 dir = (fl - tip).Normalized();
			Vector3 toCam = p.DirectionTo(camPos);
			// Width grows with camera distance so the line stays visible; at 10 units the
			// half-width is 0.006 + 0.0018 = 0.0078.
			Vector3 side = dir.Cross(toCam).Normalized() * (0.006f + 0.0012f * p.DistanceTo(camPos) * 0.15f);
			mesh.SurfaceAddVertex(p - side);
			mesh.SurfaceAddVertex(p + side);
		}
		mesh.SurfaceEnd();
	}
}
