// Stand-in for the Godot engine: Skeleton3D (bones, rests, poses), SkeletonModifier3D, BoneAttachment3D and Skin.
namespace Godot;

public class Skeleton3D : Node3D
{
    private sealed class Bone
    {
        internal string Name;
        internal int Parent = -1;
        internal Transform3D Rest = Transform3D.Identity;
        internal Vector3 Position;
        internal Quaternion Rotation = Quaternion.Identity;
        internal Vector3 Scale = Vector3.One;
        internal Transform3D GlobalPose = Transform3D.Identity;
    }

    private readonly List<Bone> bones = new();
    private bool dirty = true;

    // The player that last posed this skeleton; it poses it again each frame.
    internal AnimationPlayer StandInPoser;

    // The importer's way in: bones come parent first, with their rest as the starting pose.
    internal int StandInAddBone(string name, int parent, Transform3D rest)
    {
        var bone = new Bone { Name = name, Parent = parent, Rest = rest };
        ResetPose(bone);
        bones.Add(bone);
        dirty = true;
        return bones.Count - 1;
    }

    public int GetBoneCount() => bones.Count;

    public int FindBone(string name) => bones.FindIndex(b => b.Name == name);

    public string GetBoneName(int boneIdx) => Valid(boneIdx) ? bones[boneIdx].Name : "";

    public int GetBoneParent(int boneIdx) => Valid(boneIdx) ? bones[boneIdx].Parent : -1;

    public Transform3D GetBoneRest(int boneIdx) => Valid(boneIdx) ? bones[boneIdx].Rest : Transform3D.Identity;

    public Transform3D GetBoneGlobalRest(int boneIdx)
    {
        if (!Valid(boneIdx)) return Transform3D.Identity;
        var xf = bones[boneIdx].Rest;
        for (int p = bones[boneIdx].Parent; p >= 0; p = bones[p].Parent) xf = bones[p].Rest * xf;
        return xf;
    }

    public Vector3 GetBonePosePosition(int boneIdx) => Valid(boneIdx) ? bones[boneIdx].Position : Vector3.Zero;

    public Quaternion GetBonePoseRotation(int boneIdx) => Valid(boneIdx) ? bones[boneIdx].Rotation : Quaternion.Identity;

    public void SetBonePosePosition(int boneIdx, Vector3 position)
    {
        if (!Valid(boneIdx)) return;
        bones[boneIdx].Position = position;
        dirty = true;
    }

    public void SetBonePoseRotation(int boneIdx, Quaternion rotation)
    {
        if (!Valid(boneIdx)) return;
        bones[boneIdx].Rotation = rotation;
        dirty = true;
    }

    public void SetBonePoseScale(int boneIdx, Vector3 scale)
    {
        if (!Valid(boneIdx)) return;
        bones[boneIdx].Scale = scale;
        dirty = true;
    }

    public Transform3D GetBoneGlobalPose(int boneIdx)
    {
        if (!Valid(boneIdx)) return Transform3D.Identity;
        if (dirty) ForceUpdateAllBoneTransforms();
        return bones[boneIdx].GlobalPose;
    }

    public void ForceUpdateAllBoneTransforms()
    {
        // Parents come before their children, so one pass settles every global pose.
        foreach (var b in bones)
        {
            var local = new Transform3D(Compose(b.Rotation, b.Scale), b.Position);
            b.GlobalPose = b.Parent >= 0 ? bones[b.Parent].GlobalPose * local : local;
        }
        dirty = false;
    }

    // Each frame the poses return to rest, the last player poses its clip, then the modifier children run in order.
    internal override void StandInProcess(double delta)
    {
        base.StandInProcess(delta);
        foreach (var b in bones) ResetPose(b);
        dirty = true;
        if (StandInPoser != null && StandInPoser.IsInsideTree()) StandInPoser.StandInPose();
        foreach (var child in GetChildren())
            if (child is SkeletonModifier3D modifier && modifier.IsInsideTree())
                modifier._ProcessModificationWithDelta(delta);
        ForceUpdateAllBoneTransforms();
    }

    private static void ResetPose(Bone b)
    {
        b.Position = b.Rest.Origin;
        b.Rotation = b.Rest.Basis.GetRotationQuaternion();
        b.Scale = b.Rest.Basis.Scale;
    }

    // Rotation then scale along the bone's own axes.
    internal static Basis Compose(Quaternion rotation, Vector3 scale)
    {
        var r = new Basis(rotation);
        return new Basis(r * new Vector3(scale.X, 0, 0), r * new Vector3(0, scale.Y, 0), r * new Vector3(0, 0, scale.Z));
    }

    private bool Valid(int boneIdx)
    {
        if (boneIdx >= 0 && boneIdx < bones.Count) return true;
        GD.PushError($"Skeleton3D: bone index {boneIdx} out of range (0..{bones.Count - 1}).");
        return false;
    }
}

public class SkeletonModifier3D : Node3D
{
    public Skeleton3D GetSkeleton() => GetParent() as Skeleton3D;

    // Godot 4.5: called by the parent skeleton each frame after the poses are reset.
    public virtual void _ProcessModificationWithDelta(double delta) { }
}

// Follows its bone: its transform in the parent skeleton's space is the bone's global pose.
public class BoneAttachment3D : Node3D
{
    private string boneName = "";

    public string BoneName
    {
        get => boneName;
        set { boneName = value ?? ""; Follow(); }
    }

    internal override void StandInEnterTree()
    {
        base.StandInEnterTree();
        Follow();
    }

    internal override void StandInProcess(double delta)
    {
        base.StandInProcess(delta);
        Follow();
    }

    private void Follow()
    {
        if (GetParent() is not Skeleton3D skeleton || boneName.Length == 0) return;
        int bone = skeleton.FindBone(boneName);
        if (bone >= 0) Transform = skeleton.GetBoneGlobalPose(bone);
    }
}

public class Skin : Resource
{
    private readonly List<(StringName Name, int Bone, Transform3D Pose)> binds = new();

    // A bind named after its bone (its bone index stays -1, as for a named bind).
    internal void StandInAddNamedBind(string name, Transform3D pose) => binds.Add((new StringName(name), -1, pose));

    public int GetBindCount() => binds.Count;

    public int GetBindBone(int bindIndex) => Valid(bindIndex) ? binds[bindIndex].Bone : -1;

    public StringName GetBindName(int bindIndex) => Valid(bindIndex) ? binds[bindIndex].Name : new StringName("");

    public Transform3D GetBindPose(int bindIndex) => Valid(bindIndex) ? binds[bindIndex].Pose : Transform3D.Identity;

    private bool Valid(int bindIndex)
    {
        if (bindIndex >= 0 && bindIndex < binds.Count) return true;
        GD.PushError($"Skin: bind index {bindIndex} out of range (0..{binds.Count - 1}).");
        return false;
    }
}
