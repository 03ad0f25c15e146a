// Stand-in for the Godot engine: the 3D affine transform (Basis + Origin).
namespace Godot;

public struct Transform3D
{
    public Basis Basis;
    public Vector3 Origin;

    public Transform3D(Basis basis, Vector3 origin) { Basis = basis; Origin = origin; }

    public static Transform3D Identity => new(Basis.Identity, Vector3.Zero);

    public readonly Transform3D AffineInverse()
    {
        Basis inverse = Basis.Inverse();
        return new Transform3D(inverse, inverse * -Origin);
    }

    // Translation in the parent's frame.
    public readonly Transform3D Translated(Vector3 offset) => new(Basis, Origin + offset);

    // Translation in this transform's own frame.
    public readonly Transform3D TranslatedLocal(Vector3 offset) => new(Basis, Origin + Basis * offset);

    // Same origin, rotated so that -Z (or +Z with useModelFront) points at target; scale is not kept.
    internal readonly Transform3D LookingAt(Vector3 target, Vector3? up = null, bool useModelFront = false) =>
        new(Basis.LookingAt(target - Origin, up, useModelFront), Origin);

    public static Transform3D operator *(Transform3D left, Transform3D right) =>
        new(left.Basis * right.Basis, left * right.Origin);

    public static Vector3 operator *(Transform3D transform, Vector3 vector) =>
        transform.Basis * vector + transform.Origin;

    public static Aabb operator *(Transform3D transform, Aabb aabb)
    {
        Vector3 min = transform * aabb.Position, max = min;
        for (int i = 1; i < 8; i++)
        {
            var corner = new Vector3(
                (i & 1) != 0 ? aabb.End.X : aabb.Position.X,
                (i & 2) != 0 ? aabb.End.Y : aabb.Position.Y,
                (i & 4) != 0 ? aabb.End.Z : aabb.Position.Z);
            Vector3 p = transform * corner;
            min = min.Min(p);
            max = max.Max(p);
        }
        return new Aabb(min, max - min);
    }

    public override readonly string ToString() => $"[{Basis}, O: {Origin}]";
}
