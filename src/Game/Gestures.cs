/*
 * Defines a fixed set of named upper-body gesture clips as sparse keyframes of per-bone euler
 * offsets in degrees, and bakes them into a Godot AnimationLibrary for one skeleton. Build reads
 * each bone's base rotation from a base-pose animation or the rest pose. For every clip it samples
 * Sample at a fixed frame rate, and Sample smoothsteps between neighbouring keys. Each sampled
 * offset becomes a rotation about the character's right, up and forward axes, is accumulated down
 * the bone hierarchy, and is converted back to a parent-relative rotation key. All rebuilds the
 * clip definitions on every enumeration, so Names and Build each get fresh objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Castaway.Game;

/// <summary>
/// Procedural gesture clips authored in EDITOR bone space. Keys are per-bone
/// euler degree overrides; unmentioned bones stay at the base pose. stretch is
/// hand-tapped; the rest are the Higgsfield cycles. stretch, yawn and
/// scratch_head play once; the others loop.
/// </summary>
public static class Gestures
{
    /// <summary>
    /// One keyframe: a time in seconds and the degree offsets of the bones it mentions. A key with
    /// no bones, such as new Key(0f), acts as a neutral key, because Sample reads absent bones as
    /// zero.
    /// </summary>
    public sealed class Key
    {
        public float T; public Dictionary<string, Vector3> Rot = new();
        /// <summary>
        /// If a bone name appears twice in the arguments, the later entry overwrites the earlier
        /// one.
        /// </summary>
        public Key(float t, params (string b, float x, float y, float z)[] r) { T = t; foreach (var v in r) Rot[v.b] = new Vector3(v.x, v.y, v.z); }
    }
    /// <summary>
    /// Keys must be in ascending T order for Sample's segment search to pick the right pair. Length
    /// becomes the baked Animation length.
    /// </summary>
    public sealed class Def { public string Name; public bool Loop; public float Length; public List<Key> Keys = []; }

    private static Def G(string name, bool loop, float len, params Key[] keys) => new() { Name = name, Loop = loop, Length = len, Keys = keys.ToList() };
    private static (string, float, float, float) B(string b, float x, float y, float z) => (b, x, y, z);

    /// <summary>
    /// Runs All afresh on each enumeration, so names come in its yield order.
    /// </summary>
    public static IEnumerable<string> Names => All().Select(d => d.Name);

    /// <summary>Build an AnimationLibrary: full-bone rotation tracks at
    /// `trackPrefix:bone`, authored relative to the bone's base-pose orientation.</summary>
    public static AnimationLibrary Build(Skeleton3D sk, Animation basePose, string trackPrefix, Vector3 forward, double fps = 30.0)
    {
        // rotation mapping gesture space onto the character's horizontal facing
        Vector3 ff = new Vector3(forward.X, 0, forward.Z).Normalized();
        // ff is forward with its vertical part dropped, so a tilted facing gives the same frame as
        // a level one.
        Vector3 right = Vector3.Up.Cross(ff).Normalized();
        Basis M = new(right, Vector3.Up, ff);       // M.X=right, M.Y=up, M.Z=forward
        int n = sk.GetBoneCount();
        Quaternion[] baseLocal = new Quaternion[n];
        var baseBone = new Dictionary<string, int>();
        // Maps bone names to base-pose Rotation3D tracks. The name is the subname after the colon
        // in the track path, and for duplicate names the later track wins.
        for (int ti = 0; ti < basePose.GetTrackCount(); ti++)
            if (basePose.TrackGetType(ti) == Animation.TrackType.Rotation3D)
                baseBone[basePose.TrackGetPath(ti).GetConcatenatedSubNames()] = ti;
        for (int b = 0; b < n; b++)
        {
            string nm = sk.GetBoneName(b);
            // A bone's base local rotation is the base-pose value at time 0 when that animation
            // has a track for it, otherwise the skeleton rest rotation.
            baseLocal[b] = baseBone.TryGetValue(nm, out int ti)
                ? basePose.RotationTrackInterpolate(ti, 0.0)
                : sk.GetBoneRest(b).Basis.GetRotationQuaternion();
        }

        var lib = new AnimationLibrary();
        foreach (var def in All())
        {
            // Linear loop mode interpolates from the last key back to the first.
            var anim = new Animation { Length = def.Length, LoopMode = def.Loop ? Animation.LoopModeEnum.Linear : Animation.LoopModeEnum.None };
            // one track per bone (not just keyed ones) so the transport's
            // per-track crossfade cleanly holds unkeyed bones at the base pose
            var track = new Dictionary<int, int>();
            for (int b = 0; b < n; b++)
            {
                int ti = anim.AddTrack(Animation.TrackType.Rotation3D);
                anim.TrackSetPath(ti, new NodePath(trackPrefix + ":" + sk.GetBoneName(b)));
                track[b] = ti;
            }
            // sample the smoothstepped keys at a fixed rate into dense keyframes
            int frames = Math.Max(2, (int)Math.Ceiling(def.Length * fps) + 1);
            for (int f = 0; f < frames; f++)
            {
            // Clamping puts the final key exactly at Length, where each clip's closing key sits.
            float t = Math.Min(def.Length, f / (float)fps);
                var s = Sample(def, t);
                var wLocal = new Quaternion[n]; var wChain = new Quaternion[n]; var wModel = new Quaternion[n];
                // Bones are handled in index order, and each one reads wChain[p] and wModel[p], so
                // a parent must have a lower index than its children.
                for (int b = 0; b < n; b++)
                {
                    int p = sk.GetBoneParent(b);
                    // wChain is the base-pose rotation in skeleton space: the parent's chain times
                    // this bone's base local rotation.
                    wChain[b] = p < 0 ? baseLocal[b] : wChain[p] * baseLocal[b];
                    var delta = Quaternion.Identity;
                    if (s.TryGetValue(sk.GetBoneName(b), out var e))
                    {
                        // Degrees are applied in YXZ order. Conjugating by M then makes X pitch
                        // about the character's right axis, Y turn about up and Z roll about
                        // forward.
                        var er = Basis.FromEuler(new Vector3(Mathf.DegToRad(e.X), Mathf.DegToRad(e.Y), Mathf.DegToRad(e.Z)), EulerOrder.Yxz);
                        delta = (M * er * M.Inverse()).GetRotationQuaternion(); // gesture in character forward space
                    }
                    // Parent deltas pre-multiply down the chain, so a Torso offset carries the
                    // arms and head with it. Their own offsets are added on top in the same
                    // skeleton-space axes.
                    wModel[b] = p < 0 ? delta : delta * wModel[p];     // model-wide world delta
                    wLocal[b] = wModel[b] * wChain[b];     // posed world
                    // A bone with no offset gets exactly its base local rotation:
                    // inverse(wModel[p]*wChain[p]) * wModel[p]*wChain[b] = inverse(wChain[p]) *
                    // wChain[b] = baseLocal[b].
                    var loc = p < 0 ? wLocal[b] : wLocal[p].Inverse() * wLocal[b];
                    // Normalizing strips the length drift built up over the quaternion products.
                    anim.RotationTrackInsertKey(track[b], t, loc.Normalized());
                }
            }
            // Clips are stored under their Def names, so the names from Names are the keys into
            // this library.
            lib.AddAnimation(def.Name, anim);
        }
        return lib;
    }

    /// <summary>
    /// Returns an interpolated offset for every bone mentioned in any key. A bone keyed in only
    /// some keys reads zero in the others, so it eases in from and out to the base pose. Example,
    /// look_around at t = 0.3: the segment is 0 to 0.6, u = 0.5 stays 0.5 after smoothstep, Head Y
    /// = 27.5, and Torso Y = 7.5 because key 0 has no Torso.
    /// </summary>
    private static Dictionary<string, Vector3> Sample(Def d, float t)
    {
        var outp = new Dictionary<string, Vector3>();
        foreach (string b in d.Keys.SelectMany(k => k.Rot.Keys).Distinct())
        {
            Vector3 V(Key k) => k.Rot.TryGetValue(b, out var v) ? v : Vector3.Zero;
            // The first and last keys are the fallback when t lies in no segment. The first
            // segment containing t wins, so at a shared key time the earlier segment is used with
            // u = 1, which gives the same value.
            Key a = d.Keys[0], c = d.Keys[^1];
            for (int i = 0; i < d.Keys.Count - 1; i++)
                if (t >= d.Keys[i].T && t <= d.Keys[i + 1].T) { a = d.Keys[i]; c = d.Keys[i + 1]; break; }
            // Coincident key times give u = 0 instead of dividing by zero.
            float u = c.T > a.T ? (t - a.T) / (c.T - a.T) : 0f;
            u = u * u * (3 - 2 * u);                              // smoothstep within segment
            // Interpolation is componentwise on euler degrees, not on rotations.
            outp[b] = V(a).Lerp(V(c), u);
        }
        return outp;
    }

    /// <summary>
    /// Clips are yielded lazily with fresh Key objects. Looping clips repeat their first key as
    /// their last, so the wrap from Length back to 0 has no jump. The one-shot clips open and close
    /// on empty keys, so they start and end at the base pose.
    /// </summary>
    private static IEnumerable<Def> All() {
        // ---------- 1 stretch (hand-tapped) ----------
        yield return G("stretch", false, 3f,
            new Key(0f), new Key(.7f, B("UpperArm.R",0,0,-165),B("UpperArm.L",0,0,165),B("Torso",-12,0,0),B("Head",-15,0,0)),
            new Key(1.6f, B("UpperArm.R",0,0,-172),B("UpperArm.L",0,0,172),B("Torso",-16,0,6),B("Head",-18,0,4)),
            new Key(2.3f, B("UpperArm.R",0,0,-165),B("UpperArm.L",0,0,165),B("Torso",-12,0,-6),B("Head",-15,0,-4)),
            new Key(3f));
        // ---------- 2 yawn ----------
        yield return G("yawn", false, 2.5f,
            new Key(0f), new Key(.5f, B("UpperArm.R",-70,0,-10),B("LowerArm.R",-95,0,0),B("Head",-22,0,0),B("Torso",-6,0,0)),
            new Key(1.9f, B("UpperArm.R",-72,0,-12),B("LowerArm.R",-100,0,0),B("Head",-26,0,0),B("Torso",-8,0,0)), new Key(2.5f));
        // ---------- 3 scratch head ----------
        { var ks=new List<Key>{new Key(0f)};
          // Eight keys run from 0.45 s to 2.2 s in 0.25 s steps, alternating the forearm between
          // 118 and 100 degrees. The neutral keys at 0 and 3 s raise the arm and lower it again.
          for(int i=0;i<8;i++) ks.Add(new Key(.45f+i*.25f,B("UpperArm.R",0,0,-150),B("LowerArm.R",0,0,i%2==0?118:100),B("Head",0,0,-8)));
          ks.Add(new Key(3f));   yield return G("scratch_head", false, 3f, ks.ToArray()); }
        // ---------- 4 shake fist ----------
        yield return G("shake_fist", true, .6f,
            new Key(0f, B("UpperArm.R",-150,0,-15),B("LowerArm.R",-25,0,0),B("Torso",4,0,0)), new Key(.3f, B("UpperArm.R",-130,0,-15),B("LowerArm.R",-50,0,0),B("Torso",8,0,0)), new Key(.6f, B("UpperArm.R",-150,0,-15),B("LowerArm.R",-25,0,0),B("Torso",4,0,0)));
        // ---------- 5 look around ----------
        yield return G("look_around", true, 2.4f,
            new Key(0f, B("Head",0,0,0)), new Key(.6f, B("Head",0,55,0),B("Torso",0,15,0)), new Key(1.2f, B("Head",0,0,0)),
            new Key(1.8f, B("Head",0,-55,0),B("Torso",0,-15,0)), new Key(2.4f, B("Head",0,0,0)));
        // ---------- 6 shiver ----------
        { var ks=new List<Key>();
          // Nine keys 0.05 s apart span 0 to 0.4 s. The torso roll alternates +3 and -3, and keys
          // 0 and 8 are both even, so the loop seam matches.
          for(int i=0;i<=8;i++) ks.Add(new Key(i*.05f,B("UpperArm.R",-55,0,25),B("LowerArm.R",0,95,0),B("UpperArm.L",-55,0,-25),B("LowerArm.L",0,-95,0),B("Torso",6,0,i%2==0?3:-3),B("Head",8,0,0)));
          yield return G("shiver",true, .4f,ks.ToArray()); }
        // ---------- 7 tug ----------
        yield return G("tug", true, .8f,
            new Key(0f, B("UpperArm.R",-70,0,8),B("UpperArm.L",-70,0,-8),B("LowerArm.R",-25,0,0),B("LowerArm.L",-25,0,0),B("Torso",-18,0,0),B("Hips",-6,0,0)),
            new Key(.4f, B("UpperArm.R",-55,0,8),B("UpperArm.L",-55,0,-8),B("LowerArm.R",-45,0,0),B("LowerArm.L",-45,0,0),B("Torso",-28,0,0),B("Hips",-10,0,0)),
            new Key(.8f, B("UpperArm.R",-70,0,8),B("UpperArm.L",-70,0,-8),B("LowerArm.R",-25,0,0),B("LowerArm.L",-25,0,0),B("Torso",-18,0,0),B("Hips",-6,0,0)));
        // ---------- 8 nod ----------
        yield return G("nod", true, .7f, new Key(0f, B("Head",0,0,0)), new Key(.35f, B("Head",22,0,0)), new Key(.7f, B("Head",0,0,0)));
        // ---------- 9 shake head ----------
        yield return G("shake_head", true, .6f, new Key(0f, B("Head",0,0,0)), new Key(.15f, B("Head",0,30,0)), new Key(.45f, B("Head",0,-30,0)), new Key(.6f, B("Head",0,0,0)));
        // ---------- 10 wobble ----------
        yield return G("wobble", true, 1.4f,
            new Key(0f, B("Torso",0,0,0),B("Head",0,0,0)), new Key(.35f, B("Torso",0,0,12),B("Head",5,0,-10),B("UpperArm.R",0,0,-30),B("UpperArm.L",0,0,20)),
            new Key(.7f, B("Torso",0,0,0),B("Head",0,0,0)), new Key(1.05f, B("Torso",0,0,-12),B("Head",5,0,10),B("UpperArm.R",0,0,-20),B("UpperArm.L",0,0,30)),
            new Key(1.4f, B("Torso",0,0,0),B("Head",0,0,0)));
        // ---------- 11 shake tree ----------
        yield return G("shake_tree", true, .5f, new Key(0f, B("UpperArm.R",-105,0,12),B("UpperArm.L",-105,0,-12),B("LowerArm.R",-20,0,0),B("LowerArm.L",-20,0,0),B("Torso",10,0,0)),
            new Key(.25f, B("UpperArm.R",-95,0,12),B("UpperArm.L",-95,0,-12),B("LowerArm.R",-35,0,0),B("LowerArm.L",-35,0,0),B("Torso",-6,0,0)), new Key(.5f, B("UpperArm.R",-105,0,12),B("UpperArm.L",-105,0,-12),B("LowerArm.R",-20,0,0),B("LowerArm.L",-20,0,0),B("Torso",10,0,0)));
        // ---------- 12 wave ----------
        yield return G("wave", true, .8f, new Key(0f, B("UpperArm.R",0,0,-150),B("LowerArm.R",0,0,25)), new Key(.4f, B("UpperArm.R",0,0,-150),B("LowerArm.R",0,0,-25)), new Key(.8f, B("UpperArm.R",0,0,-150),B("LowerArm.R",0,0,25)));
        // ---------- 13 leaf umbrella ----------
        yield return G("leaf_umbrella", true, 2f, new Key(0f, B("UpperArm.R",0,0,-168),B("LowerArm.R",0,0,20),B("Head",-10,0,0)), new Key(1f, B("UpperArm.R",0,0,-164),B("LowerArm.R",0,0,24),B("Head",-14,8,0)),
            new Key(2f, B("UpperArm.R",0,0,-168),B("LowerArm.R",0,0,20),B("Head",-10,0,0)));
        // ---------- 14 fan ----------
        { var ks=new List<Key>();
          // Seven keys 0.12 s apart cover the full 0.72 s. Keys i = 0 and i = 6 both give Y = 35,
          // so the loop closes.
          for(int i=0;i<=6;i++) ks.Add(new Key(i*.12f,B("UpperArm.R",-75,0,-20),B("LowerArm.R",-60,i%2==0?35:-10,0),B("Head",-8,0,0)));
          yield return G("fan", true, .72f, ks.ToArray()); }
        // ---------- 15 hold rod ----------
        yield return G("hold_rod", true, 1f, new Key(0f, B("UpperArm.R",-45,0,0),B("LowerArm.R",-40,0,0)), new Key(1f, B("UpperArm.R",-45,0,0),B("LowerArm.R",-40,0,0)));
    }
}
