/*
 * Builds a Godot AnimationLibrary for a target skeleton by sampling named clips of a source
 * skeleton at a fixed rate and re-posing the target from them. Rig precomputes each skeleton's
 * scene-to-skeleton transform and model-space rest poses. Build then matches bone names, derives
 * per-bone rest-direction corrections with ShortestArc, and, for each frame, rebuilds source
 * global poses from the clip tracks. It then derives target global poses in bone index order and
 * converts them back to parent-local keys. FindClip resolves each clip name, with an "_Loop"
 * fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Castaway.Game;

/// Retarget animations from an animation pack onto the characters' bodies.
///
/// No assumption about skeleton realization: every rig is walked collecting each
/// Node3D's transform on the way to the Skeleton3D, per-bone rest models are kept
/// separately from the mesh node, and the target is re-posed in its own
/// bone-local space.
public static class Retarget
{
    /// <summary>
    /// Keys are target bone names and values are source bone names; Build keeps only the pairs
    /// whose bones exist in both rigs.
    /// </summary>
    public static readonly Dictionary<string, string> CharacterPackToUal = new()
    {
        ["Hips"] = "pelvis", ["Abdomen"] = "spine_01", ["Torso"] = "spine_03",
        ["Neck"] = "neck_01", ["Head"] = "Head",
        ["Shoulder.L"] = "clavicle_l", ["UpperArm.L"] = "upperarm_l",
        ["LowerArm.L"] = "lowerarm_l", ["Fist.L"] = "hand_l",
        ["Shoulder.R"] = "clavicle_r", ["UpperArm.R"] = "upperarm_r",
        ["LowerArm.R"] = "lowerarm_r", ["Fist.R"] = "hand_r",
        ["UpperLeg.L"] = "thigh_l", ["LowerLeg.L"] = "calf_l", ["Foot.L"] = "foot_l",
        ["UpperLeg.R"] = "thigh_r", ["LowerLeg.R"] = "calf_r", ["Foot.R"] = "foot_r"
    };

    // Bones whose parent is taken from this table instead of the skeleton.
    private static readonly Dictionary<string, string> VirtualParent = new()
    {
        ["Foot.L"] = "LowerLeg.L", ["Foot.R"] = "LowerLeg.R"
    };

    // The bone that carries the root translation.
    private const string TargetMover = "Body";

    /// <summary>
    /// Orthonormalizing first drops scale and shear, so only the rotation part of a scaled model
    /// transform is returned.
    /// </summary>
    private static Quaternion Rot(Transform3D t) =>
        t.Basis.Orthonormalized().GetRotationQuaternion();

    /// Walk from skeleton to scene root collecting Node3D transforms (the Model)
    /// and per-bone rest models (any ancestor bone transforms baked in).
    private sealed class Rig
    {
        public Skeleton3D Sk;
        public Transform3D Model;
        /// <summary>
        /// Filled in bone index order, so a bone's parent entry must already be computed when a
        /// child reads RestGlobal[p].
        /// </summary>
        public Transform3D[] RestGlobal;          // model space, with ancestor rests
        public Dictionary<string, int> Idx = new();

        public Rig(Skeleton3D sk, Node root)
        {
            Sk = sk;
            Model = Transform3D.Identity;
            // Composing n3.Transform on the left means the ancestor nearest the root ends up
            // outermost; the root itself is excluded, giving the skeleton's transform relative to
            // the root.
            for (Node n = sk; n != null && n != root; n = n.GetParent())
                if (n is Node3D n3) Model = n3.Transform * Model;
            int n0 = sk.GetBoneCount();
            RestGlobal = new Transform3D[n0];
            for (int i = 0; i < n0; i++)
            {
                Idx[sk.GetBoneName(i)] = i;
                int p = sk.GetBoneParent(i);
                var rest = sk.GetBoneRest(i);
                RestGlobal[i] = p < 0 ? Model * rest : RestGlobal[p] * rest;
            }
        }
        /// <summary>
        /// A missing name yields -1, which callers such as the map filter test against.
        /// </summary>
        public int this[string name] => Idx.TryGetValue(name, out var i) ? i : -1;
    }

    /// <param name="clips">Source animation names (UAL1).</param>
    public static AnimationLibrary Build(
        Node sourceRoot, Skeleton3D source, AnimationPlayer sourcePlayer,
        Node targetRoot, Skeleton3D target, AnimationPlayer targetPlayer,
        IEnumerable<string> clips, double fps = 30.0)
    {
        var S = new Rig(source, sourceRoot);
        var T = new Rig(target, targetRoot);
        var map = CharacterPackToUal
            .Where(kv => T[kv.Key] >= 0 && S[kv.Value] >= 0)
            .ToDictionary(kv => kv.Key, kv => kv.Value);

        // Rest correction: the shortest rotation from each source bone's rest
        // direction (towards its mapped child) to the target's.
        var corr = new Dictionary<string, Quaternion>();
        foreach (var (tb, sb) in map)
        {
            // The first mapped bone whose parent (skeleton or virtual) is tb serves as the
            // direction reference; leaf bones have none and fall through to inheritance below.
            var childT = map.Keys.FirstOrDefault(k => ParentOf(T, k) == tb && k != tb);
            if (childT == null) continue;
            var childS = map[childT];
            var td = (T.RestGlobal[T[childT]].Origin - T.RestGlobal[T[tb]].Origin).Normalized();
            var sd = (S.RestGlobal[S[childS]].Origin - S.RestGlobal[S[sb]].Origin).Normalized();
            // Normalizing a zero-length offset (child at the same origin as the bone) gives a zero
            // vector, and this length test skips it.
            if (td.LengthSquared() < 0.5f || sd.LengthSquared() < 0.5f) continue;
            corr[tb] = ShortestArc(sd, td);
        }
        foreach (var k in map.Keys.ToList())
            if (!corr.ContainsKey(k))
            {
                // Bones without their own correction copy their parent's, so a hand can reuse its
                // forearm's. This only works if the parent's correction is already in corr at that
                // point; otherwise the bone gets identity.
                string par = VirtualParent.TryGetValue(k, out var vp) ? vp : ParentOf(T, k);
                corr[k] = par != null && corr.TryGetValue(par, out var c) ? c : Quaternion.Identity;
            }
        // The spine chain is forced to identity correction, overriding anything computed above.
        string[] spine = { "Hips", "Abdomen", "Torso", "Neck", "Head" };
        foreach (var k in spine) corr[k] = Quaternion.Identity;

        double srcLeg = S.RestGlobal[S["pelvis"]].Origin.Y;
        double tgtLeg = T.RestGlobal[T["Hips"]].Origin.Y;
        // Scales root motion by relative hip height. For example, a target hip height of 0.9
        // against a source pelvis height of 1.0 gives 0.9. A near-zero source height falls back to
        // 1.
        float legRatio = (float)(Math.Abs(srcLeg) > 1e-4 ? tgtLeg / srcLeg : 1);

        // Tracks address bones as "path:bone", with the path taken relative to the target player's
        // root node.
        string objectPath = targetPlayer.GetNode(targetPlayer.RootNode).GetPathTo(target).ToString();

        var lib = new AnimationLibrary();
        var allBones = Enumerable.Range(0, target.GetBoneCount()).ToArray();

        foreach (var clipName in clips)
        {
            var src = FindClip(sourcePlayer, clipName);
            if (src == null) { GD.PushWarning($"retarget: no clip {clipName}"); continue; }

            var rotTracks = new Dictionary<string, int>();
            var posTracks = new Dictionary<string, int>();
            for (int i = 0; i < src.GetTrackCount(); i++)
            {
                // Source tracks are indexed by subname, the bone name, so the sampling loop can
                // look them up per bone.
                var p = src.TrackGetPath(i).GetConcatenatedSubNames();
                if (src.TrackGetType(i) == Animation.TrackType.Rotation3D) rotTracks[p] = i;
                else if (src.TrackGetType(i) == Animation.TrackType.Position3D) posTracks[p] = i;
            }

            var clip = new Animation { Length = src.Length, LoopMode = src.LoopMode };
            var outRot = new Dictionary<string, int>();
            // Body always gets a rotation track, even though it has no source bone; Distinct
            // prevents a duplicate if it were ever mapped.
            foreach (var bone in map.Keys.Append(TargetMover).Distinct())
            {
                int ti = clip.AddTrack(Animation.TrackType.Rotation3D);
                clip.TrackSetPath(ti, objectPath + ":" + bone);
                outRot[bone] = ti;
            }
            int outRootPos = clip.AddTrack(Animation.TrackType.Position3D);
            clip.TrackSetPath(outRootPos, objectPath + ":" + TargetMover);

            // Virtual children (Foot.L/R) also get position tracks.
            var outPos = new Dictionary<string, int>();
            foreach (var bone in VirtualParent.Keys)
            {
                int ti = clip.AddTrack(Animation.TrackType.Position3D);
                clip.TrackSetPath(ti, objectPath + ":" + bone);
                outPos[bone] = ti;
            }

            // One frame per 1/fps plus a closing frame. A 1.0 s clip at 30 fps gives 31 frames at
            // t = 0 through 1.0, with at least 2 for a zero-length clip.
            int frames = Math.Max(2, (int)Math.Ceiling(src.Length * fps) + 1);
            var sg = new Transform3D[source.GetBoneCount()];
            var tgBone = new Transform3D[target.GetBoneCount()];

            for (int f = 0; f < frames; f++)
            {
                // Clamping keeps the last sample on the clip end when the length is not a whole
                // number of frames. For example, a 1.01 s clip has 32 frames, and the last one
                // maps 1.033 s down to 1.01 s.
                double t = Math.Min(src.Length, f / fps);
                for (int i = 0; i < source.GetBoneCount(); i++)
                {
                    var rest = source.GetBoneRest(i);
                    string name = source.GetBoneName(i);
                    var rot = rotTracks.TryGetValue(name, out var ri) ? src.RotationTrackInterpolate(ri, t) : rest.Basis.GetRotationQuaternion();
                    var pos = posTracks.TryGetValue(name, out var pi) ? src.PositionTrackInterpolate(pi, t) : rest.Origin;
                    // Untracked channels fall back to the rest pose, and rest scale is kept so the
                    // source global poses match its rest models.
                    var loc = new Transform3D(new Basis(rot).Scaled(rest.Basis.Scale), pos);
                    int p = source.GetBoneParent(i);
                    sg[i] = p < 0 ? S.Model * loc : sg[p] * loc;
                }
                foreach (int b in allBones)
                {
                    string name = target.GetBoneName(b);
                    int pi = target.GetBoneParent(b);
                    // Feet take their position from the lower leg's animated pose rather than
                    // their skeleton parent, using the rest offset between the two bones.
                    if (VirtualParent.TryGetValue(name, out string vp)) pi = T[vp];
                    var localRest = pi < 0 ? T.Model.AffineInverse() * T.RestGlobal[b] : T.RestGlobal[pi].AffineInverse() * T.RestGlobal[b];
                    var parGlob = pi < 0 ? T.Model : tgBone[pi];
                    // Position comes from the parent's current pose times the target's own rest
                    // offset, so target bone lengths are preserved.
                    var pos = (parGlob * localRest).Origin;

                    Quaternion q;
                    if (name == TargetMover)
                    {
                        var srcOffset = sg[S["pelvis"]].Origin - S.RestGlobal[S["pelvis"]].Origin;
                        // Only the pelvis displacement from its rest position is transferred,
                        // scaled by legRatio, and added to Body's own rest origin.
                        pos = T.RestGlobal[b].Origin + srcOffset * legRatio;
                    }
                    if (map.TryGetValue(name, out string src0))
                    {
                        int si = S[src0];
                        // The source bone's model-space rotation relative to its rest, undone by
                        // the rest correction, is applied on top of the target's model-space rest
                        // rotation.
                        q = Rot(sg[si]) * Rot(S.RestGlobal[si]).Inverse() * corr[name].Inverse() * Rot(T.RestGlobal[b]);
                    }
                    else q = Rot(parGlob) * Rot(localRest);
                    tgBone[b] = new Transform3D(new Basis(q.Normalized()), pos);
                }
                foreach (int b in allBones)
                {
                    string name = target.GetBoneName(b);
                    bool hasRot = outRot.ContainsKey(name);
                    bool hasPos = outPos.ContainsKey(name);
                    bool isMover = name == TargetMover;
                    // Keys go only to bones that own an output track.
                    if (!hasRot && !hasPos && !isMover) continue;
                    int pi = target.GetBoneParent(b);
                    var parGlob = pi < 0 ? T.Model : tgBone[pi];
                    // Local values use the real skeleton parent even for feet, because the
                    // skeleton applies them against that parent.
                    var local = parGlob.AffineInverse() * tgBone[b];
                    if (hasRot) clip.RotationTrackInsertKey(outRot[name], t, Rot(local));
                    if (hasPos) clip.PositionTrackInsertKey(outPos[name], t, local.Origin);
                    // Body's position key goes to the root position track, so the root translation
                    // becomes part of the animation.
                    if (isMover) clip.PositionTrackInsertKey(outRootPos, t, local.Origin);
                }
            }

            lib.AddAnimation(clipName, clip);
        }
        return lib;
    }

    /// <summary>
    /// VirtualParent entries take precedence; a bone with no parent returns null.
    /// </summary>
    private static string ParentOf(Rig r, string bone) =>
        VirtualParent.TryGetValue(bone, out var vp) ? vp
        : r.Sk.GetBoneParent(r[bone]) is { } p && p >= 0 ? r.Sk.GetBoneName(p) : null;

    private static Quaternion ShortestArc(Vector3 from, Vector3 to)
    {
        var cross = from.Cross(to);
        float dot = from.Dot(to);
        // For nearly opposite vectors the half-way formula degenerates. A 180° turn about any
        // perpendicular axis is used instead, switching to Up when the vector lies along Right.
        if (dot < -0.9999f)
        {
            var perp = from.Cross(Vector3.Right);
            if (perp.LengthSquared() < 1e-6f) perp = from.Cross(Vector3.Up);
            return new Quaternion(perp.Normalized(), Mathf.Pi);
        }
        // For unit vectors, (cross, 1 + dot) normalized is the half-angle quaternion that rotates
        // from onto to.
        return new Quaternion(cross.X, cross.Y, cross.Z, 1f + dot).Normalized();
    }
    /// <summary>
    /// Libraries are searched in list order, and the exact name is preferred over its "_Loop"
    /// variant within each library; null means neither was found.
    /// </summary>
    public static Animation FindClip(AnimationPlayer ap, string name)
    {
        foreach (var libName in ap.GetAnimationLibraryList())
        {
            var lib = ap.GetAnimationLibrary(libName);
            if (lib.HasAnimation(name)) return lib.GetAnimation(name);
            if (lib.HasAnimation(name + "_Loop")) return lib.GetAnimation(name + "_Loop");
        }
        return null;
    }
}
