using Godot;
using System;
using System.Linq;
using System.Collections.Generic;
using Castaway.Sim;

namespace Castaway.Game
{
	public enum Posture { Stand, Lie, Sit, Swim, Launch }

	// An animated character that walks itself along its surface
	public partial class Actor : Node3D
	{
		public Vector3 BellySize = Vector3.One;
		public string Id;
		public Node3D Model;
		public Node3D Pivot;
		public Node3D Belly;
		public Skeleton3D Skeleton;
		public AnimationPlayer Anim;
		public Tweaks Tweaks;
		public float Height = 1.7f;
		public string FaceName = "neutral";
		public Posture Posture;
		public bool Away;
		public Node3D Hand;          // where a carried prop appears
		public Vector3 Forward = Vector3.Back;
		public Vector3 FacingWorld => Skeleton == null
			? GlobalTransform.Basis * Forward
			: (Skeleton.GlobalTransform.Basis * Forward).Normalized();
		public Vector3? Target;
		public float Speed;
		public bool Running;
		public bool ForceSwim;
		public bool Arrived => Target == null;
		public string Appearance => appearance;
		public bool Human => Kind is "frank" or "mermaid" or "visitor";

		private float bob;
		private MeshInstance3D body;
		private int skinSurf = -1, pantsSurf = -1, beltSurf = -1, shirtSurf = -1, faceSurf = -1;
		private StandardMaterial3D skinMat, pantsMat, leafMat, beltMat;
		private Color skinBase;
		private MeshInstance3D faceQuad;
		private string appearance = "normal";
		private readonly Dictionary<string, string> anims = new();
		private string currentAnim = "";
		public Node3D Riding;
		public Vector3 RideOffset;
		public bool Perched;
		public bool Seated;
		public float ModelYaw;
		public Color BeardColor = new Color(0.52f, 0.33f, 0.18f);

		// Retargeted libraries, shared between rigs with the same bones
		private static readonly Dictionary<string, (AnimationLibrary Ual, AnimationLibrary Gest)> sharedLibs = new();
		private static readonly Color[] CrabTints =
		{
			new Color(1f, 1f, 1f), new Color(1f, 0.75f, 0.55f), new Color(0.85f, 0.55f, 0.95f),
			new Color(0.6f, 0.9f, 0.7f), new Color(1f, 0.9f, 0.45f), new Color(0.7f, 0.8f, 1f)
		};

		public static Actor Make(string id)
		{
			string kind = id switch
			{
				"clive" or "crab_b" or "crab_c" or "crab_d" => "crab",
				"bruce" => "shark",
				"whale" => "whale",
				"turtle" => "turtle",
				"squawk" => "bird",
				"marina" => "mermaid",
				"frank" => "frank",
				"taxman" or "courier" or "rival" or "santa" or "tourist_a" or "tourist_b" => "visitor",
				"monster" => "monster",
				"ghost" => "ghost",
				"alien" => "alien",
				"pirate_a" or "pirate_b" => "pirate",
				_ => id.StartsWith("gull") ? "bird" : id.StartsWith("crab") ? "crab" : "crab"
			};
			var a = new Actor { Id = id, Kind = kind };
			// The id must be non-empty: its first character is upper-cased for the node name.
			a.Name = char.ToUpper(id[0]) + id[1..];
			return a;
		}

		public string Kind = "frank";
		private static readonly List<Actor> all = new();
		/// <summary>
		/// The list is shared by all actors. The Contains check keeps an actor from being listed
		/// twice when it re-enters the tree.
		/// </summary>
		public override void _EnterTree() { if (!all.Contains(this)) all.Add(this); }
		public override void _ExitTree() => all.Remove(this);
		private const float Personal = 0.75f;                 // about a torso
		// Walking beside someone is fine; walking INTO them is not.
		private Vector3 Avoid(Vector3 pos, Vector3 target, Vector3 dir)
		{
			// Only the humans who walk avoid anyone, and only other walking humans are avoided.
			if (!(Human && Kind != "mermaid")) return dir;   // nothing big to trample
			var push = Vector3.Zero;
			foreach (var other in all)
			{
				if (other == this || !other.Visible || !other.Human
					|| other.Kind == "mermaid"                 // you brush the water past a mermaid
					|| other.Riding != null                    // on a shoulder or a back
					|| other.Posture is Posture.Launch or Posture.Swim) continue;
				var d = other.GlobalPosition - pos; d.Y = 0;
				float dist = d.Length();
				// Others behind you, or further than 1.95 m away (0.75 plus 1.2), are ignored.
				if (dist < 0.01f || dist > Personal + 1.2f || d.Dot(dir) <= 0) continue;
				// only when they are in your way, not merely near
				var goal = new Vector3(target.X - pos.X, 0, target.Z - pos.Z);
				// Only someone nearer along your path than your goal plus 0.3 m counts.
				if (d.Dot(dir) > goal.Length() + 0.3f) continue;
				// Someone already on the spot is who you are going to: you go up to them, not around.
				var onTheSpot = new Vector3(target.X - other.GlobalPosition.X, 0, target.Z - other.GlobalPosition.Z);
				if (onTheSpot.Length() < Personal * 0.6f) continue;
				var side = new Vector3(-dir.Z, 0, dir.X);
				float toSide = d.Dot(side);
				if (Mathf.Abs(toSide) > Personal) continue;
				// Passing on either side is fine; it is standing in the middle that wants backing off
				float road = 1f - Mathf.Abs(toSide) / Personal;
				float near = 1f - Mathf.Clamp((dist - Personal) / 1.2f, 0f, 1f);
				// The push is toward the side away from them. For example, at 1.2 m away and 0.3 m
				// off the line: road = 0.6, near = 0.625, push = 0.6 × 0.625 × 1.6 = 0.6.
				push += side * (toSide >= 0 ? -1 : 1) * road * near * 1.6f;
				// and once you are actually there, there is nowhere to go
				if (dist < Personal) push -= d / dist * (Personal - dist) * 2.0f;
			}
			if (push == Vector3.Zero) return dir;
			var deviated = dir + push; deviated.Y = 0;
			// When the push cancels the heading almost exactly, the original heading is kept
			// rather than stopping dead.
			return deviated.LengthSquared() <= 0.0001f ? dir : deviated.Normalized();
		}

		public override void _Ready()
		{
			switch (Kind)
			{
				case "frank": BuildFrank(); break;
				case "bird": BuildBird(); break;
				case "shark": BuildShark(); break;
				case "whale": BuildWhale(); break;
				case "turtle": BuildTurtle(); break;
				case "mermaid": BuildMarina(); break;
				case "visitor": BuildVisitor(); break;
				case "pirate": case "ghost": BuildPirate(); break;
				case "alien": BuildAlien(); break;
				case "monster": BuildMonster(); break;
				default: BuildClive(); break;
			}
			PlayLogical("idle", loop: true);
		}

		// One scale to everyone from here: height IS scale.
		private void Load(string res, float height)
		{
			Model = GD.Load<PackedScene>(res).Instantiate<Node3D>();
			Pivot = new Node3D { Name = "Pivot" }; AddChild(Pivot);
			Pivot.AddChild(Model);
			Skeleton = FindChild<Skeleton3D>(Model);
			Anim = FindChild<AnimationPlayer>(Model);
			float modelHeight = Island.Bounds(Model).Size.Y;
			// Scaling by target height over the model's own height: a model 2.0 tall built to 1.95
			// gets a scale of 0.975.
			Model.Scale = Vector3.One * (height / modelHeight);
			Height = height;
			Tweaks = new Tweaks { Name = "Tweaks", Actor = this };
			Skeleton?.AddChild(Tweaks);
		}

		/// <summary>
		/// Depth-first, returns the first match in child order. The node passed in is never tested
		/// itself.
		/// </summary>
		private static T FindChild<T>(Node n) where T : Node
		{
			foreach (var c in n.GetChildren())
			{
				if (c is T t) return t;
				var f = FindChild<T>(c); if (f != null) return f;
			}
			return null;
		}

		private void BuildFrank()
		{
			BuildHuman("res://assets/characters/Frank.gltf", 1.95f,
				new Color(0.86f, 0.60f, 0.44f), new Color(0.93f, 0.90f, 0.80f),
				new Color(0.62f, 0.52f, 0.34f), new Color(0.36f, 0.22f, 0.12f), beard: true);
		}

		private void BuildMarina()
		{
			// A mermaid standing on her tail is missing half of herself
			var tail = new Color(0.14f, 0.62f, 0.58f);
			BuildHuman("res://assets/characters/Marina.gltf", 1.75f,
				new Color(0.96f, 0.80f, 0.68f), new Color(0.93f, 0.45f, 0.55f), tail, tail, beard: false,
				hair: new Color(0.85f, 0.35f, 0.2f));
			Tweaks.FoldLegs = true;
			int hips = Skeleton.FindBone("Hips");
			var hipXf = Skeleton.GetBoneGlobalRest(hips);
			// The model itself is scaled down, and this mesh is sized in metres, so pay for it or it vanishes
			float ms = 1f / Model.Scale.X;
			var mount = new BoneAttachment3D { BoneName = "Hips", Name = "TailMount" };
			Skeleton.AddChild(mount);
			Tail = new Node3D { Name = "Tail" };
			mount.AddChild(Tail);
			Tail.Position = hipXf.AffineInverse() * hipXf.Origin;
			// A tube that narrows toward the fin and curves along its spine
			var st = new SurfaceTool();
			st.Begin(Mesh.PrimitiveType.Triangles);
			float len = 1.05f * ms;
			// A spine that swings to one side and deepens toward the fin, and the tube around it
			Vector3 Spine(float at) => new Vector3(
				0f, -at * len * 0.8f,
				Forward.Z * (Mathf.Sin(at * 2.4f) * 0.35f + at * at * 0.25f) * len);
			Vector3 P(float at, float a, float r)
			{
				var c = Spine(at);
				return c + new Vector3(Mathf.Cos(a) * r, 0, Mathf.Sin(a) * r * 0.8f);
			}
			float rh = 0.21f * ms;
			const int segs = 12, ring = 10;
			for (int i = 0; i < segs; i++)
			{
				for (int j = 0; j < ring; j++)
				{
					float a0 = i / (float)segs, a1 = (i + 1) / (float)segs;
					float th0 = j / (float)ring * Mathf.Tau, th1 = (j + 1) / (float)ring * Mathf.Tau;
					// The radius shrinks to 22% of its hip width at the fin (1 − 0.78).
					float rr0 = rh * (1f - 0.78f * a0 * a0), rr1 = rh * (1f - 0.78f * a1 * a1);
					var v00 = P(a0, th0, rr0); var v01 = P(a0, th1, rr0);
					var v10 = P(a1, th0, rr1); var v11 = P(a1, th1, rr1);
					st.AddVertex(v00); st.AddVertex(v10); st.AddVertex(v01);
					st.AddVertex(v01); st.AddVertex(v10); st.AddVertex(v11);
				}
			}
			// Two small wing-like points at the end
			var end = Spine(1f);
			foreach (float side in new[] { -1f, 1f })
			{
				var wing = end + new Vector3(side * 0.34f * ms, -0.06f * ms, Forward.Z * 0.22f * ms);
				var inner = end + new Vector3(side * 0.12f * ms, -0.1f * ms, Forward.Z * 0.02f * ms);
				st.AddVertex(end); st.AddVertex(wing); st.AddVertex(inner);
			}
			st.GenerateNormals();
			var mesh = st.Commit();
			var mat = new StandardMaterial3D
			{
				AlbedoColor = tail, Roughness = 0.35f, Metallic = 0.2f,
				CullMode = BaseMaterial3D.CullModeEnum.Disabled   // the tube is open at both ends
			};
			Tail.AddChild(new MeshInstance3D { Mesh = mesh, MaterialOverride = mat });
			// And a second one, parked out of sight, for the flick: the whole tail slaps the water
			Flick = new MeshInstance3D { Mesh = mesh, MaterialOverride = mat, Visible = false, Name = "TailFlick",
				Scale = Model.Scale };
			AddChild(Flick);
		}

		private void FlickStep(float dt)
		{
			// Tucked away on land and out of sight
			if (!(Visible && Posture == Posture.Swim)) { Flick.Visible = false; flickClock = Mathf.Min(flickClock, 1f); return; }
			flickClock -= dt;
			if (flickClock > 0) { Flick.Visible = false; return; }
			// t runs 0 to 1 over the 1.7 s of FlickTime.
			float t = -flickClock / FlickTime;
			// The next flick waits 3.5 to 6.5 s, varied by where bob happens to be.
			if (t >= 1) { Flick.Visible = false; flickClock = 3.5f + ((Mathf.Sin(bob * 7.3f) + 1f) * 1.5f); return; }
			Flick.Visible = true;
			// Up, back over the head, and down behind, the way a whale fluke hits the surface
			float arc = Mathf.Sin(t * Mathf.Pi);
			// The position is local, and the actor only turns about Y, so minus its own height
			// puts Y at world zero. The arc then runs from 1.15 below that up to 0.15 below.
			float top = -GlobalPosition.Y;
			// The arc stands off behind her so it is never inside her
			var fore = GlobalTransform.Basis.Inverse() * FacingWorld; fore.Y = 0;
			var behind = -fore.Normalized();
			// The arc stays 0.75 to 1.25 behind her as t goes 0 to 1.
			Flick.Position = behind * (Personal + t * 0.5f) + Vector3.Up * (top - 1.15f + arc * 1.0f);
			var roll = fore.Cross(Vector3.Up).Normalized();
			Flick.Basis = (new Basis(roll, Mathf.Pi - 0.5f + t * 1.0f))
				.Scaled(Model.Scale);
		}

		private void BuildVisitor()
		{
			// name, height, skin, shirt, pants, hair, beard
			string res; float height; Color skin, shirt, pants; Color? hair, beard;
			switch (Id)
			{
				case "tourist_a": (res, height, skin, shirt, pants, hair, beard) =
					("TouristA", 1.7f, new Color(0.95f, 0.78f, 0.65f), new Color(0.98f, 0.55f, 0.75f),
					 new Color(0.3f, 0.7f, 0.85f), new Color(0.95f, 0.85f, 0.45f), null); break;
				case "tourist_b": (res, height, skin, shirt, pants, hair, beard) =
					("TouristB", 1.8f, new Color(0.62f, 0.42f, 0.3f), new Color(0.2f, 0.65f, 0.40f),
					 new Color(0.9f, 0.85f, 0.7f), null, null); break;
				case "courier": (res, height, skin, shirt, pants, hair, beard) =
					("Courier", 1.8f, new Color(0.8f, 0.58f, 0.42f), new Color(0.95f, 0.75f, 0.15f),
					 new Color(0.35f, 0.25f, 0.15f), null, null); break;
				case "taxman": (res, height, skin, shirt, pants, hair, beard) =
					("Taxman", 1.85f, new Color(0.90f, 0.72f, 0.6f), new Color(0.22f, 0.22f, 0.25f),
					 new Color(0.22f, 0.22f, 0.25f), null, null); break;
				case "rival": (res, height, skin, shirt, pants, hair, beard) =
					("Rival", 1.85f, new Color(0.75f, 0.52f, 0.38f), new Color(0.30f, 0.45f, 0.80f),
					 new Color(0.55f, 0.48f, 0.35f), null, new Color(0.25f, 0.18f, 0.1f)); break;
				// Every id not listed above, not just santa, gets this look.
				default: (res, height, skin, shirt, pants, hair, beard) =   // santa
					("Santa", 1.9f, new Color(0.95f, 0.78f, 0.68f), new Color(0.85f, 0.10f, 0.12f),
					 new Color(0.85f, 0.10f, 0.12f), null, new Color(0.97f, 0.97f, 0.97f)); break;
			}
			// Must come before BuildHuman, whose face step reads BeardColor for the beard
			// material.
			if (beard.HasValue) BeardColor = beard.Value;
			BuildHuman($"res://assets/characters/{res}.gltf", height, skin, shirt, pants,
				new Color(0.15f, 0.1f, 0.05f), beard.HasValue, hair);
			if (Id == "santa")
			{
				// The hat goes on the HEAD, not floating in the air above the feet
				int head = Skeleton.FindBone("Head");
				var headXf = Skeleton.GetBoneGlobalRest(head);
				var mount = new BoneAttachment3D { BoneName = "Head", Name = "HatMount" };
				Skeleton.AddChild(mount);
				// measured in head-bone space so a rescale does not lose it
				float ms = 1f / Model.Scale.X;
				var holder = new Node3D();
				mount.AddChild(holder);
				// Placed in head-bone space 0.42 m above the head bone's rest origin.
				holder.Position = headXf.AffineInverse() * (headXf.Origin + new Vector3(0, 0.42f * ms, 0));
				var cone = new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = 0, BottomRadius = 0.26f * ms, Height = 0.45f * ms },
					MaterialOverride = Mat(new Color(0.85f, 0.1f, 0.12f)) };
				// Lifted by about half the cone's 0.45 height so its base sits on the holder. The
				// bobble at 0.46 sits just above the tip.
				cone.Position = new Vector3(0, 0.22f * ms, 0); holder.AddChild(cone);
				var fur = new MeshInstance3D { Mesh = new TorusMesh { InnerRadius = 0.20f * ms, OuterRadius = 0.30f * ms },
					MaterialOverride = Mat(Colors.White) };
				holder.AddChild(fur);
				var bobble = new MeshInstance3D { Mesh = new SphereMesh { Radius = 0.08f * ms, Height = 0.16f * ms },
					MaterialOverride = Mat(Colors.White) };
				bobble.Position = new Vector3(0, 0.46f * ms, 0); holder.AddChild(bobble);
			}
		}

		private void BuildPirate()
		{
			bool ghost = Kind == "ghost";
			Load(ghost ? "res://assets/characters/Ghost.gltf"
				: Id == "pirate_a" ? "res://assets/characters/PirateA.gltf" : "res://assets/characters/PirateB.gltf", 1.8f);
			// Name the handful of clips that read as life
			foreach (var (k, clip) in new[] { ("idle", "Idle"), ("walk", "Walk"), ("run", "Run"), ("wave", "Wave"),
				("yes", "Yes"), ("no", "No"), ("duck", "Duck"), ("punch", "Punch"), ("sword", "Sword"),
				("hit", "HitReact"), ("jump", "Jump"), ("dance", "Wave"), ("pickup", "Punch"), ("fix", "Punch") })
				if (Anim.HasAnimation(clip)) anims[k] = clip;
			foreach (var c in new[] { "Idle", "Walk", "Run" }) SetLoop(c, true);
			if (ghost)
			{
				var transparent = new StandardMaterial3D
				{
					AlbedoColor = new Color(0.6f, 0.9f, 1f, 0.45f),
					Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
					EmissionEnabled = true, Emission = new Color(0.4f, 0.8f, 1f), EmissionEnergyMultiplier = 1.6f,
					ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded
				};
				foreach (var mi in Model.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>())
					mi.MaterialOverride = transparent;
			}
			// A fixed point on the actor, not a bone, so it does not follow the arms.
			Hand = new Node3D { Name = "Hand", Position = new Vector3(0.3f, 1.0f, 0.3f) };
			AddChild(Hand);
		}

		private void BuildAlien()
		{
			Load("res://assets/characters/Alien.gltf", 1.0f);
			foreach (var (k, clip) in new[] { ("idle", "Idle"), ("walk", "Walk"), ("run", "Walk"),
				("dance", "Dance"), ("yes", "Yes"), ("no", "No"), ("jump", "Jump"), ("pickup", "Bite_InPlace") })
				if (Anim.HasAnimation(clip)) anims[k] = clip;
			foreach (var c in new[] { "Idle", "Walk", "Dance" }) SetLoop(c, true);
			Hand = new Node3D { Name = "Hand", Position = new Vector3(0, 0.9f, 0.3f) };
			AddChild(Hand);
		}

		private void BuildMonster()
		{
			Load("res://assets/characters/Monster.gltf", 2.6f); // no limbs and no body, only tentacles
			// Every way of moving plays the same idle.
			foreach (var (k, clip) in new[] { ("idle", "Tentacle_Idle"), ("walk", "Tentacle_Idle"),
				("swim", "Tentacle_Idle"), ("tread", "Tentacle_Idle"), ("run", "Tentacle_Idle"),
				("poke", "Tentacle_Poke"), ("attack", "Tentacle_Attack"), ("wave", "Tentacle_Attack2"),
				("yes", "Tentacle_Poke"), ("pickup", "Tentacle_Poke") })
				if (Anim.HasAnimation(clip)) anims[k] = clip;
			SetLoop("Tentacle_Idle", true);
			Hand = new Node3D { Name = "Tip", Position = new Vector3(0, 2.4f, 0.3f) };
			AddChild(Hand);
		}

		private void BuildHuman(string res, float height, Color skin, Color shirt,
			Color pants, Color belt, bool beard, Color? hair = null)
		{
			Load(res, height);
			body = FindChild<MeshInstance3D>(Model);
			var mesh = body.Mesh;
			for (int i = 0; i < mesh.GetSurfaceCount(); i++)
			{
				var mname = (mesh.SurfaceGetMaterial(i)?.ResourceName ?? "").ToLowerInvariant();
				// Matched by prefix of the material's name, ignoring case. If several surfaces
				// share a prefix, the last one wins.
				if (mname.StartsWith("skin")) skinSurf = i;
				else if (mname.StartsWith("pants")) pantsSurf = i;
				else if (mname.StartsWith("belt")) beltSurf = i;
				else if (mname.StartsWith("shirt")) shirtSurf = i;
				else if (mname.StartsWith("face")) faceSurf = i;  // a decal, not a garment
			}
			skinMat = Mat(skin); skinBase = skin;
			pantsMat = Mat(pants); beltMat = Mat(belt);
			leafMat = Mat(new Color(0.3f, 0.62f, 0.22f));
			if (skinSurf >= 0) body.SetSurfaceOverrideMaterial(skinSurf, skinMat);
			if (shirtSurf >= 0) body.SetSurfaceOverrideMaterial(shirtSurf, Mat(shirt));
			for (int i = 0; i < mesh.GetSurfaceCount(); i++)
				if ((mesh.SurfaceGetMaterial(i)?.ResourceName ?? "").ToLowerInvariant().StartsWith("hair") && hair != null)
					body.SetSurfaceOverrideMaterial(i, Mat(hair.Value));
			if (pantsSurf >= 0) body.SetSurfaceOverrideMaterial(pantsSurf, pantsMat);
			if (beltSurf >= 0) body.SetSurfaceOverrideMaterial(beltSurf, beltMat);
			// the model's own face surface is hidden; the face is built separately
			if (faceSurf >= 0) body.SetSurfaceOverrideMaterial(faceSurf,
				new StandardMaterial3D { Transparency = BaseMaterial3D.TransparencyEnum.Alpha, AlbedoColor = new Color(1, 1, 1, 0) });
			// The rig's forward is read off where PoleTarget.L rests rather than assumed
			int poleBone = Skeleton.FindBone("PoleTarget.L");
			if (poleBone >= 0)
			{
				Vector3 toPole = Skeleton.GetBoneGlobalRest(poleBone).Origin;
				// Forward has to be settled here, before the gesture library and the face are
				// built, because both read it. A pole resting at Z = 0 counts as +Z.
				Forward = new Vector3(0, 0, Mathf.Sign(toPole.Z == 0 ? 1 : toPole.Z));
			}
			// Rigs whose bone names match in the same order share one retargeted set of libraries,
			// so the costly retarget runs once per rig and not once per actor. The cached
			// libraries are the same objects in every player, so changing a clip changes it for
			// all of them.
			string boneSig = string.Join(",", Enumerable.Range(0, Skeleton.GetBoneCount()).Select(Skeleton.GetBoneName));
			if (sharedLibs.TryGetValue(boneSig, out var cached)) { Anim.AddAnimationLibrary("ual", cached.Ual); Anim.AddAnimationLibrary("gest", cached.Gest); }
			else
			{
				var ualScene = GD.Load<PackedScene>("res://assets/animations/UAL1.glb").Instantiate<Node3D>();
				var ual2Scene = GD.Load<PackedScene>("res://assets/animations/UAL2.glb").Instantiate<Node3D>();
				AnimationLibrary ual, gest;
				// The two imported scenes are only read from and are freed even when a retarget
				// throws. The gesture library is built after they are gone and reads only this
				// rig.
				try
				{
				ual = Retarget.Build(ualScene, FindChild<Skeleton3D>(ualScene), FindChild<AnimationPlayer>(ualScene),
					Model, Skeleton, Anim, new[] { "Swim_Fwd", "Swim_Idle", "Jog_Fwd", "Sitting_Idle", "Sitting_Enter",
						"Sitting_Exit", "Dance", "Hit_Head", "Push", "PickUp_Table", "Interact",
						"Idle", "Fixing_Kneeling" }, 30);
				var ual2 = Retarget.Build(ual2Scene, FindChild<Skeleton3D>(ual2Scene), FindChild<AnimationPlayer>(ual2Scene),
					Model, Skeleton, Anim, new[] { "OverhandThrow", "Consume", "LayToIdle", "Hit_Knockback",
						"Yes", "Idle_No", "Idle_FoldArms" }, 30);
				foreach (StringName c in ual2.GetAnimationList()) ual.AddAnimation(c, ual2.GetAnimation(c));
				Anim.AddAnimationLibrary("ual", ual);
				}
				finally { ualScene.Free(); ual2Scene.Free(); }
				string gestBoneRoot = Anim.GetNode(Anim.RootNode).GetPathTo(Skeleton).ToString();
				var gestIdleClip = Retarget.FindClip(Anim, "Idle");
				gest = Gestures.Build(Skeleton, gestIdleClip, gestBoneRoot, Forward, 30);
				Anim.AddAnimationLibrary("gest", gest);
				sharedLibs[boneSig] = (Anim.GetAnimationLibrary("ual"), Anim.GetAnimationLibrary("gest"));
			}
			anims["idle"] = "Idle"; anims["walk"] = "Walk"; anims["run"] = "ual/Jog_Fwd"; anims["swim"] = "ual/Swim_Fwd";
			anims["tread"] = "ual/Swim_Idle";
			anims["throw"] = "ual/OverhandThrow"; anims["consume"] = "ual/Consume"; anims["hit_head"] = "ual/Hit_Head";
			anims["knockback"] = "ual/Hit_Knockback"; anims["pickup"] = "PickUp";
			anims["sit"] = "ual/Sitting_Enter"; anims["sit_idle"] = "ual/Sitting_Idle"; anims["stand"] = "ual/Sitting_Exit";
			anims["lie"] = "ual/LayToIdle"; anims["victory"] = "Victory"; anims["dance"] = "ual/Dance";
			anims["push"] = "ual/Push"; anims["yes"] = "ual/Yes"; anims["no"] = "ual/Idle_No"; anims["fix"] = "ual/Fixing_Kneeling";
			anims["carry"] = "Walk_Carry"; anims["defeat"] = "Defeat"; anims["jump"] = "Jump";
			foreach (var g in Gestures.Names) anims[g] = "gest/" + g;
			// A logical name whose clip did not survive retargeting is dropped with a warning, so
			// HasLogical and PlayLogical only ever see playable clips.
			foreach (var (k, v) in anims.ToList())
				if (!Anim.HasAnimation(v)) { GD.PushWarning($"{Id}: no clip {v} for {k}"); anims.Remove(k); }
			SetLoop("Idle", true); SetLoop("Walk", true); SetLoop("Walk_Carry", true);
			BuildFace(beard);
			// the bearded ones get a gut as well
			if (beard) BuildBelly();
			// The carried prop follows the right fist bone.
			Hand = new BoneAttachment3D { BoneName = "Fist.R", Name = "Hand" };
			Skeleton.AddChild(Hand);
		}

		private void SetLoop(string clip, bool loop)
		{
			var a = Anim.HasAnimation(clip) ? Anim.GetAnimation(clip) : null;
			if (a != null) a.LoopMode = loop ? Animation.LoopModeEnum.Linear : Animation.LoopModeEnum.None;
		}

		private static StandardMaterial3D Mat(Color c) => new StandardMaterial3D { AlbedoColor = c, Roughness = 0.85f };

		// The face is a sheet laid over the front of the head's own triangles and carried by the
		// head bone. With a beard, a shell of straps hangs from below the mask to the chin and past it.
		private void BuildFace(bool withBeard)
		{
			int head = Skeleton.FindBone("Head");
			var headXf = Skeleton.GetBoneGlobalRest(head);
			var headVerts = new List<Vector3>();
			var triangles = new List<(Vector3 A, Vector3 B, Vector3 C)>();
			var skin = body.Skin;
			for (int s = 0; s < body.Mesh.GetSurfaceCount(); s++)
			{
				var arrays = body.Mesh.SurfaceGetArrays(s);
				var vertices = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
				var boneInfluenceArray = arrays[(int)Mesh.ArrayType.Bones].AsInt32Array();
				var weightArray = arrays[(int)Mesh.ArrayType.Weights].AsFloat32Array();
				// Surfaces with fewer bone entries than vertices carry no skinning and are
				// skipped. Otherwise influences is the per-vertex stride, for example 4 or 8.
				if (boneInfluenceArray.Length < vertices.Length) continue;
				int influences = boneInfluenceArray.Length / vertices.Length;
				var isHeadVertex = new bool[vertices.Length];
				// A vertex belongs to the head when its heaviest weight is on the head bone. A
				// bind index goes through the skin to a bone by name when it has one, by bind bone
				// when it does not, and is used as a bone index directly when there is no skin.
				for (int v = 0; v < vertices.Length; v++)
				{
					int bind = -1; float weight = 0;
					for (int k = 0; k < influences; k++)
						if (weightArray[v * influences + k] > weight)
						{ weight = weightArray[v * influences + k]; bind = boneInfluenceArray[v * influences + k]; }
					if (bind < 0) continue;
					int bone = skin != null && bind < skin.GetBindCount()
						? (skin.GetBindName(bind) != new StringName("") ? Skeleton.FindBone(skin.GetBindName(bind)) : skin.GetBindBone(bind)) : bind;
					if (bone != head) continue;
					headVerts.Add(vertices[v]); isHeadVertex[v] = true;
				}
				// The face surface still adds its head vertices to the bounds above, but none of
				// its triangles go into the ray targets.
				if (s == faceSurf) continue;   // its own UVs, which are not a sensible surface to read from
				var indexArray = arrays[(int)Mesh.ArrayType.Index].AsInt32Array();
				// Only triangles with all three corners on the head are kept, so rays cast at the
				// face cannot land on the neck or the body.
				for (int w = 0; w + 2 < indexArray.Length; w += 3)
					if (isHeadVertex[indexArray[w]] && isHeadVertex[indexArray[w + 1]] && isHeadVertex[indexArray[w + 2]])
						triangles.Add((vertices[indexArray[w]], vertices[indexArray[w + 1]], vertices[indexArray[w + 2]]));
			}
			if (headVerts.Count == 0) { GD.PushWarning("frank: no head vertices found"); return; }
			// into the rig's space
			var skinInverseBind = Transform3D.Identity;
			if (skin != null)
				for (int s = 0; s < skin.GetBindCount(); s++)
					if ((skin.GetBindName(s) != new StringName("") ? Skeleton.FindBone(skin.GetBindName(s)) : skin.GetBindBone(s)) == head)
					{ skinInverseBind = headXf * skin.GetBindPose(s); break; }
			for (int k = 0; k < headVerts.Count; k++) headVerts[k] = skinInverseBind * headVerts[k];
			for (int k = 0; k < triangles.Count; k++)
				triangles[k] = (skinInverseBind * triangles[k].A, skinInverseBind * triangles[k].B, skinInverseBind * triangles[k].C);
			var min = headVerts.Aggregate((a, b) => a.Min(b));
			var max = headVerts.Aggregate((a, b) => a.Max(b));
			float cx = (min.X + max.X) / 2, cy = (min.Y + max.Y) / 2, cz = (min.Z + max.Z) / 2;
			float sx = max.X - min.X, sy = max.Y - min.Y, sz = max.Z - min.Z;
			float front = Forward.Z > 0 ? max.Z : min.Z;
			var attach = new BoneAttachment3D { BoneName = "Head", Name = "FaceMount" };
			Skeleton.AddChild(attach);
			var toLocal = headXf.AffineInverse();
			var st = new SurfaceTool();
			st.Begin(Mesh.PrimitiveType.Triangles);
			// Everything reads the head's own mesh, in its own space: its bounds and where the skin is.
			const float maskScale = 0.92f;                 // the mask's own slack, not a cap
			// The mask is 92% of the head's width and 62% of its height. For a head 0.24 wide and
			// 0.3 tall that is 0.22 by 0.19.
			float mw = sx * maskScale, mh = sy * 0.62f;
			float maskTop = cy - sy * 0.06f;   // a little clear of the crown rather than across it
			const int seg = 12;
			// Cast toward the head and sit just off it; where the rays miss, fall back to the
			// head's box taken as an ellipsoid
			Vector3 FacePoint(int ii, int jj)
			{
				float u = ii / (float)seg - 0.5f, v = jj / (float)seg - 0.5f;
				float hx = cx + u * mw, hy = maskTop - v * mh;
				float s = Mathf.Sign(front - cz);
				var org = new Vector3(hx, hy, cz + s * sz * 2);
				// A hit counts only if it lies no deeper than 5% past the head's front extent from
				// the centre. The point is then lifted off the skin by 1.2% of the head's height
				// so the two do not fight.
				if (Hit(triangles, org, new Vector3(0, 0, -s), out var at)
					&& Mathf.Abs(at.Z - cz) <= Mathf.Abs(front - cz) * 1.05f)
					return toLocal * (at + new Vector3(0, 0, s * sy * 0.012f));
				float ku = (hx - cx) / (sx / 2 * 1.02f);
				float kv = (hy - cy) / (sy / 2 * 1.02f);
				// The floor of 0.02 keeps the mask's corners off the head's centre plane. At the
				// rim the depth is still about 0.14 of the half-depth.
				float depth = Mathf.Sqrt(Mathf.Max(0.02f, 1 - ku * ku - kv * kv)) * (Mathf.Abs(front - cz) + 0.012f);
				return toLocal * new Vector3(hx, hy, cz + s * depth);
			}
			void FaceVertex(int ii, int jj)
			{
				// v grows downward while hy falls, so the top of the face image sits at the top of
				// the mask.
				st.SetUV(new Vector2(ii / (float)seg, jj / (float)seg));
				st.AddVertex(FacePoint(ii, jj));
			}
			// 12 by 12 cells of two triangles each, 288 in all.
			for (int jy = 0; jy < seg; jy++)
			for (int jx = 0; jx < seg; jx++)
			{
				FaceVertex(jx, jy); FaceVertex(jx + 1, jy); FaceVertex(jx, jy + 1);
				FaceVertex(jx + 1, jy); FaceVertex(jx + 1, jy + 1); FaceVertex(jx, jy + 1);
			}
			st.GenerateNormals();
			var faceMat = new StandardMaterial3D
			{
				Transparency = BaseMaterial3D.TransparencyEnum.AlphaScissor,
				AlphaScissorThreshold = 0.35f,
				AlbedoTexture = Faces.Get("neutral"),
				Roughness = 0.7f, CullMode = BaseMaterial3D.CullModeEnum.Disabled
			};
			faceQuad = new MeshInstance3D { Mesh = st.Commit(), MaterialOverride = faceMat, Name = "Face", CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
			attach.AddChild(faceQuad);
			// The growth is its own surface rather than strokes in the face image, so it can
			// be longer than the head is wide and trail past where the jaw is.
			var bst = new SurfaceTool();
			bst.Begin(Mesh.PrimitiveType.Triangles);
			float sgn = Mathf.Sign(front - cz);
			// The beard's SurfaceTool is begun either way, but nothing is added to it unless there
			// is a beard.
			if (!withBeard) return;
			float ex = sx / 2 * 1.025f, ez = Mathf.Abs(front - cz) * 1.03f + 0.006f, ey = sy / 2 * 1.02f;
			float yTop = maskTop - mh * 0.24f, yJaw = cy - ey * 0.96f;
			// there is no point at the end of it, so the whole tip end is one, not a seam of them
			var tip = new Vector3(cx, yJaw - sy * 0.14f, cz + sgn * Mathf.Abs(front - cz) * 0.8f);
			const int lon = 16, lat = 9;
			// sweep is in radians, about 93° either side of the front. reach 1.3 lets the straps
			// run 30% of the hairline-to-chin distance past the chin.
			const float sweep = 1.62f, reach = 1.3f;
			// The surface blends between the hairline and the chin by how far it has gone down
			(Vector3 at, Vector3 out_) Side(float th, float ph)
			{
				float y = Mathf.Lerp(yTop, yJaw, Mathf.Min(ph, 1f));
				// The clamp keeps rx above zero, so even the top and bottom rows keep some width.
				float v = Mathf.Clamp((y - cy) / ey, -0.999f, 0.999f);
				float rx = Mathf.Sqrt(1 - v * v);
				var p = new Vector3(cx + Mathf.Sin(th) * ex * rx, y,
					cz + sgn * Mathf.Cos(th) * ez * rx);
				var axis = new Vector3(cx, y, cz);
				var o = p - axis; o.Y = 0;
				// On the head's own axis there is no outward direction, so straight ahead is used.
				if (o.LengthSquared() < 1e-8) return (p, new Vector3(0, 0, sgn));
				o = o.Normalized();
				// and onto whatever of the head lies that way, so the straps lie on it
				if (Hit(triangles, (axis + o * sx * 2), -o, out var h) && (h - axis).Length() < p.DistanceTo(axis) * 1.05f)
					return (h, o);
				return (p, o);
			}
			// it thickens toward the chin
			float rib(float ph) => sy * (0.045f + 0.075f * Mathf.Min(ph, 1f));
			Vector3 Strap(float th, float ph)
			{
				if (ph <= 1f) { var (p, o) = Side(th, ph); return toLocal * (p + o * rib(ph)); }
				// beyond the chin: swing toward the tip over an arc, so the strap comes away from the face
				var (j0, t) = Side(th, 1f);
				var a = j0 + t * rib(1f);
				// s runs 0 to 1 over the part past the chin. e = s²(3 − 2s) eases in and out, so
				// at s = 0.5 the strap is halfway to the tip, and the sine bulge is largest there.
				float s = (ph - 1f) / (reach - 1f), e = s * s * (3f - 2f * s);
				var b = a.Lerp(tip, e);
				b += new Vector3(0, 0, sgn) * sy * 0.08f * Mathf.Sin(s * Mathf.Pi) * Mathf.Cos(th * 0.8f);
				return toLocal * b;
			}
			Vector3 Flat(float th, float ph) => toLocal * Side(th, ph).at;
			void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
			{
				bst.AddVertex(a); bst.AddVertex(b); bst.AddVertex(c);
				bst.AddVertex(b); bst.AddVertex(d); bst.AddVertex(c);
			}
			for (int i = 0; i < lon; i++)
			{
				float tA = Mathf.Lerp(-sweep, sweep, i / (float)lon), tB = Mathf.Lerp(-sweep, sweep, (i + 1) / (float)lon);
				for (int j = 0; j < lat; j++)
				{
					float pA = reach * j / lat, pB = reach * (j + 1) / lat;
					Quad(Strap(tA, pA), Strap(tB, pA), Strap(tA, pB), Strap(tB, pB));
				}
				// Closes the hairline edge between the skin and the strap's outer face.
				Quad(Flat(tA, 0f), Flat(tB, 0f), Strap(tA, 0f), Strap(tB, 0f));
			}
			// Closes the two side edges, but only down to the chin. Row 7 starts at 7 × 1.3 / 9 ≈
			// 1.01, so the loop stops there.
			for (int j = 0; j < lat; j++)
			{
				float pA = Mathf.Min(1f, reach * j / lat), pB = Mathf.Min(1f, reach * (j + 1) / lat);
				if (pA >= 1f) break;
				Quad(Flat(-sweep, pA), Strap(-sweep, pA), Flat(-sweep, pB), Strap(-sweep, pB));
				Quad(Strap(sweep, pA), Flat(sweep, pA), Strap(sweep, pB), Flat(sweep, pB));
			}
			bst.GenerateNormals();
			var beardMat = new StandardMaterial3D
			{
				AlbedoColor = BeardColor, Roughness = 1f,
				CullMode = BaseMaterial3D.CullModeEnum.Disabled
			};
			var beardMesh = new MeshInstance3D { Mesh = bst.Commit(), MaterialOverride = beardMat, Name = "Beard" };
			attach.AddChild(beardMesh);
		}

		private void BuildBelly()
		{
			int abdomen = Skeleton.FindBone("Abdomen"), chest = Skeleton.FindBone("Torso");
			if (abdomen < 0) return;
			var xf = Skeleton.GetBoneGlobalRest(abdomen);
			float drop = Skeleton.GetBoneGlobalRest(chest).Origin.Y - xf.Origin.Y;    // abdomen to torso
			var mount = new BoneAttachment3D { BoneName = "Abdomen", Name = "BellyMount" };
			Skeleton.AddChild(mount);
			// The belly sits 62% of the way up from the abdomen to the torso and pushed forward by
			// 34% of that distance.
			var gut = xf.Origin + new Vector3(0, drop * 0.62f, Forward.Z * drop * 0.34f);
			// Dressed in the shirt's own material
			var cloth = shirtSurf >= 0 ? body.GetSurfaceOverrideMaterial(shirtSurf) : Mat(new Color(0.93f, 0.90f, 0.80f));
			Belly = new MeshInstance3D
			{
				Mesh = new SphereMesh { Radius = 1, Height = 2, RadialSegments = 16, Rings = 10 },
				MaterialOverride = cloth, Name = "Belly"
			};
			// A unit sphere scaled per axis. For a drop of 0.2 m the radii are 0.19, 0.17 and
			// 0.124.
			BellySize = new Vector3(drop * 0.95f, drop * 0.85f, drop * 0.62f);
			Belly.Scale = BellySize;
			mount.AddChild(Belly);
			Belly.Position = xf.AffineInverse() * gut;
		}

		public void LieDown(Vector3 at, float yaw, bool faceDown = false)
		{
			// Stopping first keeps _Process from walking her off, and Lie makes it skip her
			// altogether.
			Stop(); Posture = Posture.Lie;
			GlobalPosition = at; Rotation = new Vector3(0, yaw, 0);
			HoldPose("lie", 0);
			Pivot.Transform = Transform3D.Identity; Tweaks.Breathing = true;
			if (Skeleton == null) return;
			// The pose was just written, so refresh it before asking for it. Then turn the body along
			// the way it lies and move it so the middle of the BODY lands on `at`, not her hips.
			Skeleton.ForceUpdateAllBoneTransforms();
			int hips = Skeleton.FindBone("Hips"), head = Skeleton.FindBone("Head");
			// Measured through the nodes between the skeleton and the pivot rather than assumed
			Vector3 hipsSurface = ModelToPivot(Skeleton.GetBoneGlobalPose(hips).Origin);
			Vector3 headSurface = ModelToPivot(Skeleton.GetBoneGlobalPose(head).Origin);
			var across = headSurface - hipsSurface; across.Y = 0;
			// When head and hips line up vertically there is no direction to lie along, and the
			// plain yaw from above stands.
			if (across.LengthSquared() < 0.0001) return;
			across = across.Normalized();
			if (faceDown)
			{
				// Rolled over about the body's own line, and lifted a little so she lies on the surface
				var mid = (hipsSurface + headSurface) / 2; mid.Y = 0;
				// Rolled half a turn about the head-to-hips line through its middle, then raised
				// by 16% of her height.
				Pivot.Transform = new Transform3D(new Basis(across, Mathf.Pi), Vector3.Zero)
					.TranslatedLocal(-mid)
					.Translated(mid + Vector3.Up * Height * 0.16f);
			}
			// Turn about the vertical so the body points along the heading
			float along = Mathf.Atan2(across.X, across.Z);
			// Replaces the yaw set above so that the head-to-hips line, not the model's front,
			// points along yaw.
			Rotation = new Vector3(0, yaw - along, 0);
			// and the anatomical middle of her is what stays where the caller put her
			var mid2 = (hipsSurface + headSurface) / 2; mid2.Y = 0;
			var midWorld = GlobalTransform.Basis * mid2; midWorld.Y = 0;
			GlobalPosition = at - midWorld;
		}

		// Where a position in the skeleton's space winds up after the tweaks nested above it
		private Vector3 ModelToPivot(Vector3 skeletonSpace)
		{
			var f = Transform3D.Identity;
			// Stops short of the pivot, so the pivot's own roll is left out of the measurement.
			for (Node n = Skeleton; n != null && n != Pivot; n = n.GetParent())
				if (n is Node3D nd) f = nd.Transform * f;
			return f * skeletonSpace;
		}

		// Plays the lie clip through from the start, or idles when there is none
		public float GetUp()
		{
			Tweaks.Breathing = false;
			Pivot.Transform = Transform3D.Identity;
			Posture = Posture.Stand;
			if (!anims.ContainsKey("lie")) { PlayLogical("idle", loop: true); return 0.3f; }
			// No blend, so the getting up starts from the lying pose. The returned time is the
			// length of the clip.
			return PlayLogical("lie", loop: false, restart: true, blend: 0);
		}

		// Held partway into the lie clip, where the body is down on its knees
		public void Kneel()
		{
			Stop();
			Posture = Posture.Sit;
			Pivot.Transform = Transform3D.Identity;
			HoldPose("lie", KneelTime);
		}

		// Plays the rest of the lie clip on from the kneel
		public float StandFromKneel()
		{
			Posture = Posture.Stand;
			if (!anims.TryGetValue("lie", out var clip)) return 0.3f;
			Anim.Play(clip, 0);
			// Only what is left after the kneel point remains, and that remainder is what is
			// returned.
			Anim.Seek(KneelTime, true);
			currentAnim = clip;
			return Anim.GetAnimation(clip).Length - KneelTime;
		}

		// Möller–Trumbore: the nearest triangle hit in front of the ray's origin
		private static bool Hit(List<(Vector3 A, Vector3 B, Vector3 C)> tris, Vector3 o, Vector3 d, out Vector3 point)
		{
			float best = float.MaxValue;
			foreach (var (A, B, C) in tris)
			{
				var e1 = B - A; var e2 = C - A;
				var hCross = d.Cross(e2);
				float det = e1.Dot(hCross);
				// Rays parallel to the triangle are skipped. Both windings count, since only the
				// size of det is tested.
				if (Mathf.Abs(det) < 1e-9f) continue;
				float inv = 1 / det;
				var s = o - A;
				float u = s.Dot(hCross) * inv; if (u < 0 || u > 1) continue;
				var q = s.Cross(e1);
				float v = d.Dot(q) * inv; if (v < 0 || u + v > 1) continue;
				float t = e2.Dot(q) * inv;
				if (t < best && t > 0) best = t;
			}
			// point is meaningless when this returns false.
			point = o + d * best;
			return best < float.MaxValue;
		}

		public Node3D Tail;                       // for the merfolk actor only
		private MeshInstance3D Flick;
		private float flickClock = 1.5f;
		private const float FlickTime = 1.7f;
		private const float KneelTime = 0.62f;    // seconds into the lie clip where the kneel is held

		// Recolour the SAME model by the texture, rather than swapping in a recoloured copy of it.
		// The shader keeps the image's own shading and re-lights it in the chosen colours.
		private void Recolour(Color main, Color light, Color dark)
		{
			var shader = GD.Load<Shader>("res://shaders/recolour.gdshader");
			foreach (var m in Model.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>())
			{
				var mesh = m.Mesh;
				for (int s = 0; s < mesh.GetSurfaceCount(); s++)
				{
					// An override already on the surface wins over the mesh's own material.
					// Anything that is not a BaseMaterial3D passes no texture.
					var original = (m.GetSurfaceOverrideMaterial(s) ?? mesh.SurfaceGetMaterial(s)) as BaseMaterial3D;
					var mat = new ShaderMaterial { Shader = shader };
					mat.SetShaderParameter("tex", original?.AlbedoTexture);
					mat.SetShaderParameter("main_color", main);
					mat.SetShaderParameter("light_color", light);
					mat.SetShaderParameter("dark_color", dark);
					m.SetSurfaceOverrideMaterial(s, mat);
				}
			}
		}
		private void Tint(Color c)
		{
			foreach (var m in Model.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>())
				for (int s = 0; s < m.Mesh.GetSurfaceCount(); s++)
				{
					if (m.Mesh.SurfaceGetMaterial(s) is BaseMaterial3D mat)
					{
						// duplicate so the shared material isn't recoloured for everyone
						var d = (BaseMaterial3D)mat.Duplicate();
						// Multiplies the mesh's own colour, so any override already on the surface
						// is replaced rather than tinted again.
						d.AlbedoColor = mat.AlbedoColor * c;
						m.SetSurfaceOverrideMaterial(s, d);
					}
				}
		}

		private void BuildBird()
		{
			bool squawk = Id == "squawk";
			Load("res://assets/characters/Bird.gltf", squawk ? 0.55f : 0.45f);
			// One model in two colourings, not two models
			if (squawk) Recolour(new Color(1.0f, 0.78f, 0.1f), new Color(1f, 1f, 0.9f), new Color(0.88f, 0.12f, 0.1f));
			else Recolour(new Color(0.62f, 0.66f, 0.72f), new Color(1f, 0.85f, 0.3f), new Color(0.97f, 0.97f, 0.98f));
			anims["idle"] = "Flying_Idle"; anims["walk"] = "Flying_Idle"; anims["run"] = "Fast_Flying";
			anims["yes"] = "Yes"; anims["no"] = "No"; anims["peck"] = "Headbutt"; anims["pickup"] = "Headbutt";
			anims["dance"] = "Yes"; anims["hit"] = "HitReact";
			foreach (var c in new[] { "Flying_Idle", "Fast_Flying" }) SetLoop(c, true);
			// Uses the Height that Load has just set.
			Hand = new Node3D { Name = "Beak", Position = new Vector3(0, Height * 0.35f, Height * 0.4f) };
			AddChild(Hand);
		}

		private void BuildShark()
		{
			Load("res://assets/characters/Bruce.gltf", 0.95f);
			anims["idle"] = "Swim"; anims["swim"] = "Swim"; anims["walk"] = "Swim"; anims["run"] = "Swim_Fast";
			anims["bite"] = "Swim_Bite"; anims["tread"] = "Swim"; anims["dance"] = "Swim_Bite"; anims["yes"] = "Swim_Bite";
			foreach (var c in new[] { "Swim", "Swim_Fast" }) SetLoop(c, true);
			Hand = new Node3D { Name = "Mouth", Position = new Vector3(0, Height * 0.3f, Height * 0.9f) };
			AddChild(Hand);
		}

		private void BuildWhale()
		{
			Load("res://assets/characters/Whale.fbx", 1.1f);
			// Whichever clip the model has first drives every movement
			string swim = Anim.GetAnimationList().FirstOrDefault() ?? "";
			anims["idle"] = swim; anims["swim"] = swim; anims["walk"] = swim; anims["run"] = swim; anims["tread"] = swim;
			if (swim != "") SetLoop(swim, true);
			Hand = new Node3D { Name = "Blowhole", Position = new Vector3(0, Height * 0.9f, Height * 0.6f) };
			AddChild(Hand);
		}

		private void BuildTurtle()
		{
			Model = GD.Load<PackedScene>("res://assets/characters/Turtle.glb").Instantiate<Node3D>();
			Pivot = new Node3D { Name = "Pivot" }; AddChild(Pivot);	Pivot.AddChild(Model);
			var b0 = Island.Bounds(Model);
			// Sized by its longer horizontal side, and turned so that side runs along its heading
			float scale = 1.1f / Mathf.Max(b0.Size.X, b0.Size.Z);
			Model.Scale = Vector3.One * scale;
			ModelYaw = b0.Size.X > b0.Size.Z ? Mathf.Pi / 2 : 0;
			Model.Rotation = new Vector3(0, ModelYaw, 0);
			Height = b0.Size.Y * scale;
			// No animation of its own or in the shared library, so give her a do-nothing player.
			Anim = new AnimationPlayer { Name = "NoAnim" };
			AddChild(Anim);
			Tweaks = new Tweaks { Actor = this };
			Hand = new Node3D { Name = "Shell", Position = new Vector3(0, Height * 0.95f, 0) }; AddChild(Hand);
		}

		private void BuildClive()
		{
			bool crabB = Id == "crab_b" || Id == "crab_d";   // these two use the other crab model
			Load(crabB ? "res://assets/characters/CrabB.gltf" : "res://assets/characters/Clive.gltf",
				Id == "clive" ? 0.42f : 0.34f);
			// The tint follows from the id's character codes summed, mod 6, so the same id always
			// gets the same colour.
			if (Id != "clive") Tint(CrabTints[Id.Sum(c => c) % CrabTints.Length]);
			anims["idle"] = "Idle"; anims["walk"] = "Walk"; anims["run"] = "Walk"; anims["bite"] = "Bite_InPlace";
			anims["dance"] = "Dance"; anims["yes"] = "Yes"; anims["no"] = "No"; anims["jump"] = "Jump";
			anims["hit"] = "HitRecieve"; anims["pickup"] = "Bite_Front"; anims["tread"] = "Idle"; anims["swim"] = "Walk";
			SetLoop("Idle", true); SetLoop("Walk", true); SetLoop("Dance", true);
			// a fixed point to carry things from
			Hand = new Node3D { Name = "Carry", Position = new Vector3(0, 0.38f, 0) }; AddChild(Hand);
		}

		public bool HasLogical(string name) => anims.ContainsKey(name);

		// Plays a clip by its logical name and returns how long it lasts at that speed
		public float PlayLogical(string name, bool loop = false, float speed = 1f, bool restart = false, double blend = 0.2)
		{
			// An actor with no clips registered, such as the turtle, plays nothing and reports no
			// time.
			if (anims.Count == 0) return 0f;
			if (!anims.TryGetValue(name, out var clip)) { GD.PushWarning($"{Id}: no animation {name}"); return 0f; }
			// When the same clip is already playing it is not restarted, and its plain length is
			// returned without dividing by speed.
			if (!restart && currentAnim == clip && Anim.IsPlaying()) return Anim.GetAnimation(clip).Length;
			var a = Anim.GetAnimation(clip);
			// Looping is switched on for good here and never switched back off.
			if (loop && a.LoopMode == Animation.LoopModeEnum.None) a.LoopMode = Animation.LoopModeEnum.Linear;
			Anim.Play(clip, blend, speed);
			if (restart) Anim.Seek(0, true);
			currentAnim = clip;
			// A 2 s clip at speed 0.5 lasts 4 s. Speed is floored at 0.01, and a negative speed
			// counts by its size.
			return a.Length / Math.Max(0.01f, Math.Abs(speed));
		}

		public void HoldPose(string name, double time)
		{
			if (!anims.TryGetValue(name, out var clip)) return;
			Anim.Play(clip, 0);
			Anim.Seek(time, true);
			Anim.Pause();
			currentAnim = clip;
		}

		public void SetFace(string face)
		{
			FaceName = face;
			if (faceQuad?.MaterialOverride is StandardMaterial3D mat)
				mat.AlbedoTexture = Faces.Get(face);
			Tweaks?.SetBrows(face);
		}

		public bool Sunburnt { get; private set; }

		public void SetSunburn(bool on)
		{
			Sunburnt = on;
			// skinMat is also what no_shorts puts on the pants and belt, so the burn shows there
			// too.
			if (skinMat != null) skinMat.AlbedoColor = on ? new Color(0.95f, 0.45f, 0.35f) : skinBase;
		}

		public void SetAppearance(string look)
		{
			// Sunburn is kept apart from the look and does not replace it.
			if (look == "sunburn") { SetSunburn(true); return; }
			appearance = look;
			// The look is stored for every kind, but only frank with a pants surface gets the
			// materials changed.
			if (Kind != "frank" || pantsSurf < 0) return;
			switch (look)
			{
				case "no_shorts":
					body.SetSurfaceOverrideMaterial(pantsSurf, skinMat);
					if (beltSurf >= 0) body.SetSurfaceOverrideMaterial(beltSurf, skinMat);
					break;
				case "leaf_skirt":
					body.SetSurfaceOverrideMaterial(pantsSurf, leafMat);
					if (beltSurf >= 0) body.SetSurfaceOverrideMaterial(beltSurf, leafMat);
					break;
				default:
					body.SetSurfaceOverrideMaterial(pantsSurf, pantsMat);
					if (beltSurf >= 0) body.SetSurfaceOverrideMaterial(beltSurf, beltMat);
					break;
			}
		}

		// Out in the open with nothing on: put the leaf skirt on. True when it did.
		public bool EnforceModesty(Vector3 rockHide, bool otherCover = false)
		{
			if (appearance != "no_shorts" || !Visible) return false;
			if (otherCover || Posture == Posture.Swim || GlobalPosition.Y < -0.5f
				|| GlobalPosition.DistanceTo(rockHide) < 1.4f) return false;
			SetAppearance("leaf_skirt");
			return true;
		}

		public void MoveTo(Vector3 p, bool run = false, bool swim = false)
		{
			Target = p;
			Running = run;
			ForceSwim = swim;
			Speed = Kind switch
			{
				"frank" or "mermaid" => run ? 3.4f : 1.35f,
				"bird" => run ? 6f : 3.5f,
				"shark" => run ? 5f : 2.4f,
				"whale" => 1.6f,
				"turtle" => run ? 1.6f : 0.8f,
				_ => run ? 1.9f : 0.75f
			};
			Perched = false;
			// Getting up from sitting or lying happens at once, with no getting-up clip.
			if (Posture is Posture.Sit or Posture.Lie) Posture = Posture.Stand;
		}

		public void Stop() => Target = null;

		public bool JustStanding => Target == null && Posture == Posture.Stand && Riding == null
			&& currentAnim == (anims.TryGetValue("idle", out var idle) ? idle : "Idle");

		public void FaceTowards(Vector3 p, float t = 1f)
		{
			var d = p - GlobalPosition; d.Y = 0;
			if (d.LengthSquared() < 0.0001) return;
			// Yaw 0 faces +Z. Crabs are turned a quarter so they go sideways.
			float yaw = Mathf.Atan2(d.X, d.Z) + (Kind == "crab" ? Mathf.Pi / 2 : 0f);
			var r = Rotation;
			r.Y = Mathf.LerpAngle(Rotation.Y, yaw, t);
			Rotation = r;
		}

		// How far below the surface each kind sits when swimming
		public float SwimDepth => Kind switch
		{
			"shark" => -Height * 0.22f,
			"whale" => -Height * 0.28f,
			"turtle" => -Height * 0.35f,
			"monster" => -Height * 0.15f,
			"mermaid" => -Height * 0.5f,
			_ => -Height * 0.74f
		};

		public override void _Process(double delta)
		{
			using var prof = Prof.Time("Actor");
			float dt = (float)delta;
			bob += dt;
			if (Tail != null)
				Tail.Rotation = new Vector3(Mathf.Sin(bob * (Posture == Posture.Swim ? 3.5f : 1.2f)) * 0.22f, 0, 0);
			if (Flick != null) FlickStep(dt);
			if (Riding != null)
			{
				// A carrier that has been freed lets the rider go, and normal movement carries on
				// from the same frame.
				if (!IsInstanceValid(Riding)) Riding = null;
				else
				{
					GlobalPosition = Riding.GlobalTransform * RideOffset;
					// The rider takes only the carrier's yaw, and nothing below runs while riding.
					var r = Rotation; r.Y = Riding.GlobalRotation.Y; Rotation = r;
					return;
				}
			}
			if (Posture is Posture.Launch or Posture.Lie or Posture.Sit) return;
			var pos = GlobalPosition;
			if (Kind == "bird") { FlyStep(dt, pos); return; }
			if (Target is Vector3 target)
			{
				var to = target - pos; to.Y = 0;
				float dist = to.Length();
				// out of your depth, people only paddle
				float speed = Island.InWater(pos) && Island.Height(pos.X, pos.Z) < -0.45f && Human ? 1.1f : Speed;
				if (dist < 0.08f) Target = null;
				else
				{
					// The step never exceeds what is left of the distance, so the actor does not
					// overshoot.
					var step = Avoid(pos, target, to / dist) * Mathf.Min(dist, speed * dt);
					pos += step;
					// Faces a point ten steps ahead. Whales turn at 1.5 per second against 8 for
					// the rest.
					FaceTowards(pos + step * 10f, Mathf.Min(1f, dt * (Kind == "whale" ? 1.5f : 8f)));
				}
			}
			float ground = Island.Height(pos.X, pos.Z);
			if (Kind is "shark" or "whale" or "monster")
			{
				// Sea creatures are held at their swim depth whatever the ground does.
				pos.Y = SwimDepth + Mathf.Sin(bob * 1.6f) * 0.05f;
				PlayLogical(Target != null ? (Running ? "run" : "swim") : "swim", loop: true);
				GlobalPosition = pos;
				return;
			}
			// −0.45 is the same swim line that Settle uses.
			if (ground < -0.45f && (Kind is "frank" or "mermaid" or "turtle" or "visitor"))
			{
				Posture = Posture.Swim;
				pos.Y = SwimDepth + Mathf.Sin(bob * 2.2f) * 0.04f;
				PlayLogical(Target != null ? "swim" : "tread", loop: true);
			}
			else
			{
				if (Posture == Posture.Swim) Posture = Posture.Stand;
				pos.Y = ground + (Kind == "ghost" ? 0.35f + Mathf.Sin(bob * 1.5f) * 0.12f : 0f);
				if (Target != null)
					PlayLogical(Running ? "run" : "walk", loop: true, speed: Kind == "crab" && Running ? 2.2f : 1f);
				else if (currentAnim == anims.GetValueOrDefault("walk") || currentAnim == anims.GetValueOrDefault("run")
					|| currentAnim == anims.GetValueOrDefault("swim") || currentAnim == anims.GetValueOrDefault("tread"))
					PlayLogical("idle", loop: true);
			}
			// a waddle while she moves
			if (Kind == "turtle")
				Model.Rotation = new Vector3(0, ModelYaw, Target != null ? Mathf.Sin(bob * 6f) * 0.08f : 0f);
			GlobalPosition = pos;
		}

		// Birds fly straight to where they are going, and hover or perch when they get there
		private void FlyStep(float dt, Vector3 pos)
		{
			if (Target is Vector3 target)
			{
				var to = target - pos;
				float dist = to.Length();
				// Birds move in all three axes and snap onto the target on arrival.
				if (dist < 0.1f) { Target = null; GlobalPosition = target; }
				else
				{
					var step = to / dist * Mathf.Min(dist, Speed * dt);
					pos += step;
					GlobalPosition = pos;
					FaceTowards(pos + new Vector3(step.X, 0, step.Z) * 10f, Mathf.Min(1f, dt * 6f));
				}
				PlayLogical(Running ? "run" : "walk", loop: true);
				return;
			}
			float ground = Island.Height(pos.X, pos.Z);
			// A bird within 0.3 of the ground, or of sea level where the ground is below it, is
			// perched, and then idles slowly.
			Perched = pos.Y - Mathf.Max(ground, 0f) < 0.3f;
			if (!Perched) GlobalPosition = pos + Vector3.Up * Mathf.Sin(bob * 2f) * 0.004f;
			PlayLogical("idle", loop: true, speed: Perched ? 0.35f : 1f);
		}

		public void RideOn(Node3D carrier, Vector3 offset)
		{
			// Stopping first keeps the walk from resuming once the ride ends.
			Stop();
			Riding = carrier;
			RideOffset = offset;
		}

		public void GetOff()
		{
			Riding = null;
			Pivot.Transform = Transform3D.Identity;
			Posture = Posture.Stand;
			Settle();
			PlayLogical("idle", loop: true);
		}

		// Puts the actor at the right height for where it stands: on the ground, afloat or hovering
		public void Settle()
		{
			var pos = GlobalPosition;
			float ground = Island.Height(pos.X, pos.Z);
			// Settle puts the actor at the same heights as _Process, without the bobbing.
			if (Kind is "shark" or "whale" or "monster") { pos.Y = SwimDepth; GlobalPosition = pos; return; }
			if (Kind == "ghost") { pos.Y = ground + 0.35f; GlobalPosition = pos; return; }
			if (Kind == "bird") return;
			if (ground < -0.45f && (Kind is "frank" or "mermaid" or "turtle" or "visitor"))
			{
				Posture = Posture.Swim;
				pos.Y = SwimDepth;
			}
			else
			{
				if (Posture == Posture.Swim) Posture = Posture.Stand;
				pos.Y = ground;
			}
			GlobalPosition = pos;
		}

		public Vector3 HeadTop => GlobalPosition + Vector3.Up * (Height + 0.05f);
	}
}
