// Stand-in for the Godot engine: the 3D float vector (Y up, forward is -Z).
namespace Godot;

/// <summary>
/// Only part of Godot's Vector3: there is no float * Vector3 or Vector3 * Vector3 operator, so such
/// code does not compile here; == is exact, as in Godot.
/// </summary>
public struct Vector3 : IEquatable<Vector3>
{
    public float X;
    public float Y;
    public float Z;

    public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

    public static Vector3 Zero => new(0f, 0f, 0f);
    public static Vector3 One => new(1f, 1f, 1f);
    public static Vector3 Up => new(0f, 1f, 0f);
    public static Vector3 Down => new(0f, -1f, 0f);
    public static Vector3 Right => new(1f, 0f, 0f);
    public static Vector3 Left => new(-1f, 0f, 0f);
    public static Vector3 Forward => new(0f, 0f, -1f);
    public static Vector3 Back => new(0f, 0f, 1f);

    public readonly void Deconstruct(out float x, out float y, out float z) { x = X; y = Y; z = Z; }

    public readonly float Dot(Vector3 with) => X * with.X + Y * with.Y + Z * with.Z;
    public readonly Vector3 Cross(Vector3 with) =>
        new(Y * with.Z - Z * with.Y, Z * with.X - X * with.Z, X * with.Y - Y * with.X);
    public readonly float LengthSquared() => X * X + Y * Y + Z * Z;
    public readonly float Length() => MathF.Sqrt(LengthSquared());
    public readonly float DistanceTo(Vector3 to) => (to - this).Length();
    public readonly Vector3 DirectionTo(Vector3 to) => (to - this).Normalized();
    public readonly Vector3 Lerp(Vector3 to, float weight) => this + (to - this) * weight;
    public readonly Vector3 Max(Vector3 with) => new(MathF.Max(X, with.X), MathF.Max(Y, with.Y), MathF.Max(Z, with.Z));
    public readonly Vector3 Min(Vector3 with) => new(MathF.Min(X, with.X), MathF.Min(Y, with.Y), MathF.Min(Z, with.Z));

    public readonly Vector3 Normalized()
    {
        float length = Length();
        return length == 0f ? Zero : new Vector3(X / length, Y / length, Z / length);
    }

    /// <summary>
    /// Abs is internal here, while Godot's is public.
    /// </summary>
    internal readonly Vector3 Abs() => new(MathF.Abs(X), MathF.Abs(Y), MathF.Abs(Z));
    /// <summary>
    /// Component-wise product, which Godot writes as Vector3 * Vector3; that operator is absent
    /// here.
    /// </summary>
    internal readonly Vector3 Multiply(Vector3 with) => new(X * with.X, Y * with.Y, Z * with.Z);
    internal readonly bool IsEqualApprox(Vector3 other) =>
        Mathf.IsEqualApprox(X, other.X) && Mathf.IsEqualApprox(Y, other.Y) && Mathf.IsEqualApprox(Z, other.Z);

    public static Vector3 operator +(Vector3 left, Vector3 right) => new(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
    public static Vector3 operator -(Vector3 left, Vector3 right) => new(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
    public static Vector3 operator -(Vector3 vec) => new(-vec.X, -vec.Y, -vec.Z);
    public static Vector3 operator *(Vector3 vec, float scale) => new(vec.X * scale, vec.Y * scale, vec.Z * scale);
    public static Vector3 operator /(Vector3 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor, vec.Z / divisor);
    public static bool operator ==(Vector3 left, Vector3 right) => left.Equals(right);
    public static bool operator !=(Vector3 left, Vector3 right) => !left.Equals(right);

    public readonly bool Equals(Vector3 other) => X == other.X && Y == other.Y && Z == other.Z;
    public override readonly bool Equals(object obj) => obj is Vector3 other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override readonly string ToString() => $"({X}, {Y}, {Z})";
}
