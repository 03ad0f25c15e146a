// Stand-in for the Godot engine: the axis-aligned bounding box.
namespace Godot;

/// <summary>
/// Only a subset of Godot's Aabb members exists here; there is no HasPoint, Intersects or Abs, for
/// example.
/// </summary>
public struct Aabb
{
    public Vector3 Position { get; set; }
    public Vector3 Size { get; set; }

    public Aabb(Vector3 position, Vector3 size) { Position = position; Size = size; }

    public Vector3 End
    {
        readonly get => Position + Size;
        set => Size = value - Position;
    }

    public readonly Vector3 GetCenter() => Position + Size * 0.5f;

    public readonly float GetLongestAxisSize() => MathF.Max(Size.X, MathF.Max(Size.Y, Size.Z));

    public readonly Aabb Grow(float by) =>
        new(Position - new Vector3(by, by, by), Size + new Vector3(by, by, by) * 2f);

    public readonly Aabb Merge(Aabb with)
    {
        Vector3 min = Position.Min(with.Position);
        Vector3 max = End.Max(with.End);
        return new Aabb(min, max - min);
    }

    // Grown to contain the point.
    internal readonly Aabb Expand(Vector3 point)
    {
        Vector3 min = Position.Min(point);
        Vector3 max = End.Max(point);
        return new Aabb(min, max - min);
    }

    public override readonly string ToString() => $"[P: {Position}, S: {Size}]";
}
