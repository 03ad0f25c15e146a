using Godot;

namespace Castaway.Game;

/// <summary>
/// Bone-level tweaks on top of the animation, applied through a SkeletonModifier3D
/// attached to the GLB's Skeleton via `_ProcessModificationWithDelta`.
///
/// Covers idle "breathing" (belly scale), a head-look toward a target, animal eyebrow
/// expressions and folding the legs away.
/// </summary>
public partial class Tweaks : SkeletonModifier3D
{
	public Actor Actor;

	/// <summary>World position to make the face look at (null = no look target).</summary>
	public Vector3? LookTarget;

	public bool Breathing = false;

	/// <summary>Flatten the legs away, so the mermaid's tail stands in for them.</summary>
	public bool FoldLegs = false;

	/// <summary>
	/// These are the smoothed look angles in radians and the time driving the breathing sine.
	/// </summary>
	float lookYaw, lookPitch, t;

	public void SetBrows(string face)
	{
		switch (face)
		{
			// Angles are degrees, with opposite signs on L and R to mirror the brows. The lift is
			// doubled when applied. Unknown faces reset all three to zero.
			case "angry": (browL, browR, browLift) = (-28, 28, -0.02f); break;
			case "smug":  (browL, browR, browLift) = (-15, 0, 0.04f); break;
			case "surprised": (browL, browR, browLift) = (10, -10, 0.08f); break;
			case "scared": (browL, browR, browLift) = (18, -18, 0.06f); break;
			case "sleepy": (browL, browR, browLift) = (8, -8, -0.04f); break;
			case "happy": (browL, browR, browLift) = (0, 0, 0.04f); break;
			default: (browL, browR, browLift) = (0, 0, 0); break;
		}
	}

	float browL, browR, browLift;

	public override void _ProcessModificationWithDelta(double delta)
	{
		using var bones = Prof.Time("Bones");
		var skel = GetSkeleton();
		// Without a skeleton or Actor nothing runs, and t stops advancing.
		if (skel == null || Actor == null) return;
		float dt = (float)delta;
		t += dt;
		if (FoldLegs)
			foreach (var b in new[] { "UpperLeg.L", "UpperLeg.R", "Foot.L", "Foot.R" })
			{
				var idx = skel.FindBone(b);
				// Both thighs and both feet shrink to 2% scale; the lower legs are left unscaled.
				if (idx >= 0) skel.SetBonePoseScale(idx, Vector3.One * 0.02f);
			}
		if (Actor.Human)
		{
			int abd = skel.FindBone("Abdomen"), chest = skel.FindBone("Torso"), head = skel.FindBone("Head");
			// Breathing — driven on the Belly, not the base scale.
			if (Actor.Belly != null) Actor.Belly.Scale = Actor.BellySize * (Breathing ? 1f + 0.05f * Mathf.Sin(t * 1.6f) : 1f);
			// look-at: rotate the head toward the look target.
			float tyaw = 0, tpitch = 0;
			if (LookTarget is Vector3 lt && head >= 0)
			{
				var hg = Actor.Skeleton.GlobalTransform * skel.GetBoneGlobalPose(head);
				var local = Actor.GlobalTransform.Basis.Inverse() * (lt - hg.Origin);
				// When Forward.Z is -1, both the Z term and the result flip, so yaw is measured
				// from the actor's facing. Yaw is clamped to ±1.1 rad and pitch to -0.7..0.5 rad.
				tyaw = Mathf.Clamp(Mathf.Atan2(local.X, local.Z * Actor.Forward.Z) * Actor.Forward.Z, -1.1f, 1.1f);
				tpitch = Mathf.Clamp(-Mathf.Atan2(local.Y, new Vector2(local.X, local.Z).Length()), -0.7f, 0.5f);
			}
			// The angles approach the target at rate 4 per second. Min(1) stops a long frame from
			// overshooting.
			lookYaw = Mathf.Lerp(lookYaw, tyaw, Mathf.Min(1, dt * 4));
			lookPitch = Mathf.Lerp(lookPitch, tpitch, Mathf.Min(1, dt * 4));
			if (head >= 0 && (Mathf.Abs(lookYaw) > 0.01f || Mathf.Abs(lookPitch) > 0.01f))
			{
				var qA = skel.GetBonePoseRotation(head);
				var pg = skel.GetBoneGlobalPose(skel.GetBoneParent(head));
				var parentRot = pg.Basis.GetRotationQuaternion();
				var want = new Quaternion(Vector3.Up, lookYaw) * new Quaternion(Vector3.Right, lookPitch);
				// Conjugating by the parent rotation applies the yaw and pitch about the
				// parent-pose axes. The result is put on top of the animated head rotation.
				var rot = parentRot.Inverse() * want * parentRot;
				skel.SetBonePoseRotation(head, (rot * qA).Normalized());
			}
		}
		else
		{
			// Animal face bones (mirrored L/R): eyebrows rotate and lift.
			int browBoneL = skel.FindBone("Eyebrow.L"), browBoneR = skel.FindBone("Eyebrow.R");
			// This is added to the current pose each pass, so it stacks on whatever pose the bone
			// has when the modifier runs.
			if (browBoneL >= 0) { skel.SetBonePoseRotation(browBoneL, skel.GetBonePoseRotation(browBoneL) * new Quaternion(Vector3.Forward, Mathf.DegToRad(browL))); skel.SetBonePosePosition(browBoneL, skel.GetBonePosePosition(browBoneL) + Vector3.Up * browLift * 2f); }
			if (browBoneR >= 0) { skel.SetBonePoseRotation(browBoneR, skel.GetBonePoseRotation(browBoneR) * new Quaternion(Vector3.Forward, Mathf.DegToRad(browR))); skel.SetBonePosePosition(browBoneR, skel.GetBonePosePosition(browBoneR) + Vector3.Up * browLift * 2f); }
		}
	}
}
