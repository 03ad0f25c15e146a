// Stand-in for the Godot engine: Animation (position/rotation tracks, keys, interpolation), AnimationLibrary, AnimationMixer, AnimationPlayer.
namespace Godot;

public class Animation : Resource
{
    /// <summary>
    /// Only the position and rotation track types exist here; Godot's TrackType also has value,
    /// scale, blend shape, method, bezier, audio and animation tracks.
    /// </summary>
    public enum TrackType { Position3D = 1, Rotation3D = 2 }

    /// <summary>
    /// There is no ping-pong mode here, unlike Godot's LoopModeEnum, so a clip either holds its end
    /// or wraps linearly.
    /// </summary>
    public enum LoopModeEnum { None = 0, Linear = 1 }

    private sealed class Track
    {
        internal TrackType Type;
        internal NodePath Path = new("");
        internal readonly List<double> Times = new();
        internal readonly List<Vector3> Positions = new();
        internal readonly List<Quaternion> Rotations = new();
    }

    private readonly List<Track> tracks = new();

    public float Length { get; set; } = 1f;

    public LoopModeEnum LoopMode { get; set; } = LoopModeEnum.None;

    public int AddTrack(TrackType type, int atPosition = -1)
    {
        var track = new Track { Type = type };
        if (atPosition < 0 || atPosition > tracks.Count) atPosition = tracks.Count;
        tracks.Insert(atPosition, track);
        return atPosition;
    }

    public int GetTrackCount() => tracks.Count;

    public TrackType TrackGetType(int trackIdx) => Get(trackIdx)?.Type ?? default;

    public NodePath TrackGetPath(int trackIdx) => Get(trackIdx)?.Path ?? new NodePath("");

    public void TrackSetPath(int trackIdx, NodePath path)
    {
        var track = Get(trackIdx);
        if (track != null) track.Path = path ?? new NodePath("");
    }

    public int PositionTrackInsertKey(int trackIdx, double time, Vector3 position)
    {
        var track = Get(trackIdx, TrackType.Position3D);
        if (track == null) return -1;
        int at = KeySlot(track, time, out bool replace);
        if (replace) { track.Positions[at] = position; return at; }
        track.Times.Insert(at, time);
        track.Positions.Insert(at, position);
        return at;
    }

    public int RotationTrackInsertKey(int trackIdx, double time, Quaternion rotation)
    {
        var track = Get(trackIdx, TrackType.Rotation3D);
        if (track == null) return -1;
        int at = KeySlot(track, time, out bool replace);
        if (replace) { track.Rotations[at] = rotation; return at; }
        track.Times.Insert(at, time);
        track.Rotations.Insert(at, rotation);
        return at;
    }

    public Vector3 PositionTrackInterpolate(int trackIdx, double timeSec)
    {
        var track = Get(trackIdx, TrackType.Position3D);
        if (track == null || track.Times.Count == 0) return Vector3.Zero;
        var (a, b, w) = Span(track, timeSec);
        return w <= 0f ? track.Positions[a] : track.Positions[a].Lerp(track.Positions[b], w);
    }

    public Quaternion RotationTrackInterpolate(int trackIdx, double timeSec)
    {
        var track = Get(trackIdx, TrackType.Rotation3D);
        if (track == null || track.Times.Count == 0) return Quaternion.Identity;
        var (a, b, w) = Span(track, timeSec);
        return w <= 0f ? track.Rotations[a] : track.Rotations[a].Slerp(track.Rotations[b], w).Normalized();
    }

    private Track Get(int trackIdx, TrackType? type = null)
    {
        if (trackIdx < 0 || trackIdx >= tracks.Count)
        {
            GD.PushError($"Animation: track index {trackIdx} out of range (0..{tracks.Count - 1}).");
            return null;
        }
        var track = tracks[trackIdx];
        if (type != null && track.Type != type)
        {
            GD.PushError($"Animation: track {trackIdx} is a {track.Type} track, not {type}.");
            return null;
        }
        return track;
    }

    // Where a key at `time` goes in the sorted key list; a key at the same time is replaced.
    private static int KeySlot(Track track, double time, out bool replace)
    {
        replace = false;
        int i = 0;
        while (i < track.Times.Count && track.Times[i] < time - 1e-6) i++;
        if (i < track.Times.Count && Math.Abs(track.Times[i] - time) <= 1e-6) replace = true;
        return i;
    }

    // The two keys around `time` and the weight between them. Outside the keys a looping
    // animation wraps from the last key round to the first; otherwise the end key holds.
    private (int A, int B, float W) Span(Track track, double time)
    {
        var t = track.Times;
        int n = t.Count;
        if (n == 1) return (0, 0, 0f);
        bool wrap = LoopMode != LoopModeEnum.None && Length > 0;
        if (time < t[0] || time > t[n - 1])
        {
            if (!wrap) return time < t[0] ? (0, 0, 0f) : (n - 1, n - 1, 0f);
            double from = t[n - 1], to = t[0] + Length;
            double at = time < t[0] ? time + Length : time;
            double gap = to - from;
            float w = gap > 1e-9 ? (float)Math.Clamp((at - from) / gap, 0, 1) : 0f;
            return (n - 1, 0, w);
        }
        int i = 0;
        while (i < n - 2 && t[i + 1] <= time) i++;
        double span = t[i + 1] - t[i];
        float weight = span > 1e-9 ? (float)Math.Clamp((time - t[i]) / span, 0, 1) : 1f;
        return weight >= 1f ? (i + 1, i + 1, 0f) : (i, i + 1, weight);
    }
}

public class AnimationLibrary : Resource
{
    private readonly Dictionary<string, Animation> animations = new();

    public Error AddAnimation(StringName name, Animation animation)
    {
        string key = name?.ToString() ?? "";
        if (key.Length == 0 || key.IndexOfAny(new[] { '/', ':', ',', '[' }) >= 0)
        {
            GD.PushError($"AnimationLibrary: invalid animation name '{key}'.");
            return Error.InvalidParameter;
        }
        if (animation == null) { GD.PushError("AnimationLibrary: null animation."); return Error.InvalidParameter; }
        animations[key] = animation;
        return Error.Ok;
    }

    public bool HasAnimation(StringName name) => animations.ContainsKey(name?.ToString() ?? "");

    public Animation GetAnimation(StringName name)
    {
        if (animations.TryGetValue(name?.ToString() ?? "", out var a)) return a;
        GD.PushError($"Animation not found: \"{name}\".");
        return null;
    }

    public Godot.Collections.Array<StringName> GetAnimationList()
    {
        var list = new Godot.Collections.Array<StringName>();
        foreach (var key in SortedNames()) list.Add(new StringName(key));
        return list;
    }

    internal IEnumerable<string> SortedNames() => animations.Keys.OrderBy(k => k, StringComparer.Ordinal);
}

public class AnimationMixer : Node
{
    // Kept sorted by name, so the unnamed library "" comes first.
    private readonly SortedDictionary<string, AnimationLibrary> libraries = new(StringComparer.Ordinal);

    public NodePath RootNode { get; set; } = new NodePath("..");

    public Error AddAnimationLibrary(StringName name, AnimationLibrary library)
    {
        string key = name?.ToString() ?? "";
        if (library == null) { GD.PushError("AnimationMixer: null animation library."); return Error.InvalidParameter; }
        if (key.IndexOfAny(new[] { '/', ':', ',', '[' }) >= 0)
        {
            GD.PushError($"AnimationMixer: invalid animation library name '{key}'.");
            return Error.InvalidParameter;
        }
        if (libraries.ContainsKey(key))
        {
            GD.PushError($"Can't add animation library twice with name: {key}");
            return Error.AlreadyExists;
        }
        libraries[key] = library;
        return Error.Ok;
    }

    public AnimationLibrary GetAnimationLibrary(StringName name)
    {
        if (libraries.TryGetValue(name?.ToString() ?? "", out var lib)) return lib;
        GD.PushError($"Animation library not found: \"{name}\".");
        return null;
    }

    public Godot.Collections.Array<StringName> GetAnimationLibraryList()
    {
        var list = new Godot.Collections.Array<StringName>();
        foreach (var key in libraries.Keys) list.Add(new StringName(key));
        return list;
    }

    // Every clip as `lib/clip`, or plain `clip` for the unnamed library.
    public string[] GetAnimationList() =>
        libraries.SelectMany(l => l.Value.SortedNames().Select(c => l.Key.Length == 0 ? c : l.Key + "/" + c)).ToArray();

    public bool HasAnimation(StringName name) => Find(name) != null;

    public Animation GetAnimation(StringName name)
    {
        var a = Find(name);
        if (a == null) GD.PushError($"Animation not found: \"{name}\".");
        return a;
    }

    internal Animation Find(StringName name)
    {
        string full = name?.ToString() ?? "";
        int slash = full.IndexOf('/');
        string lib = slash < 0 ? "" : full[..slash], clip = slash < 0 ? full : full[(slash + 1)..];
        return libraries.TryGetValue(lib, out var l) && l.HasAnimation(clip) ? l.GetAnimation(clip) : null;
    }
}

// Keeps the current clip and its time running, and poses the skeleton bones the clip tracks.
public class AnimationPlayer : AnimationMixer
{
    private string assigned = "";
    private double position;
    private float speed = 1f;
    private bool playing;
    private bool ended;

    /// <summary>
    /// customBlend is ignored, so a new clip cuts in at once, where Godot crossfades from the
    /// previous clip over that many seconds; there is also no fromEnd flag, and a negative speed
    /// alone makes a new clip start at its end.
    /// </summary>
    public void Play(StringName name, double customBlend, float customSpeed = 1)
    {
        string clip = name?.ToString() ?? "";
        if (clip.Length == 0) clip = assigned;
        var anim = Find(clip);
        if (anim == null) { GD.PushError($"Animation not found: \"{clip}\"."); return; }
        speed = customSpeed;
        // The same clip resumes where it is (a paused one carries on); a new or finished one starts over.
        if (clip != assigned || ended)
        {
            assigned = clip;
            position = speed < 0 ? anim.Length : 0;
        }
        playing = true;
        ended = false;
        StandInPose();
    }

    public void Seek(double seconds, bool update)
    {
        var anim = Find(assigned);
        if (anim == null) return;
        position = Math.Clamp(seconds, 0, anim.Length);
        ended = false;
        if (update) StandInPose();
    }

    public void Pause() => playing = false;

    // Sets each tracked `<path from RootNode>:<bone>` to the clip's value at the current time.
    internal void StandInPose()
    {
        var anim = Find(assigned);
        var root = anim == null ? null : GetNodeOrNull<Node>(RootNode);
        if (root == null) return;
        for (int i = 0; i < anim.GetTrackCount(); i++)
        {
            var path = anim.TrackGetPath(i);
            var skeleton = root.GetNodeOrNull<Skeleton3D>(path);
            int bone = skeleton?.FindBone(path.GetConcatenatedSubNames()) ?? -1;
            // Only tracks that name a bone of a Skeleton3D pose anything; a track aimed at a plain
            // node is skipped, whereas Godot would move that node.
            if (bone < 0) continue;
            skeleton.StandInPoser = this;
            if (anim.TrackGetType(i) == Animation.TrackType.Position3D) skeleton.SetBonePosePosition(bone, anim.PositionTrackInterpolate(i, position));
            else skeleton.SetBonePoseRotation(bone, anim.RotationTrackInterpolate(i, position));
        }
    }

    public bool IsPlaying() => playing;

    internal override void StandInProcess(double delta)
    {
        base.StandInProcess(delta);
        if (!playing) return;
        var anim = Find(assigned);
        if (anim == null) { playing = false; return; }
        double length = anim.Length;
        position += delta * speed;
        if (anim.LoopMode == Animation.LoopModeEnum.Linear && length > 0)
        {
            position %= length;
            if (position < 0) position += length;
        }
        else if (position >= length || position < 0)
        {
            // A non-looping clip that runs out just stops here, and no animation_finished signal
            // is emitted, which Godot's player does.
            position = Math.Clamp(position, 0, length);
            playing = false;
            ended = true;
        }
    }
}
