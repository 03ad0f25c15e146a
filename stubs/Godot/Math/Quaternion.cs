// Stand-in for the Godot engine: the rotation quaternion.
namespace Godot;

public struct Quaternion
{
    internal float X;
    internal float Y;
    internal float Z;
    internal float W;

    public Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

    /// <summary>
    /// No unit-axis check; Godot's C# constructor throws for a non-normalized axis in debug builds,
    /// while here the result is simply not unit length.
    /// </summary>
    public Quaternion(Vector3 axis, float angle)
    {
        float s = MathF.Sin(angle * 0.5f);
        X = axis.X * s;
        Y = axis.Y * s;
        Z = axis.Z * s;
        W = MathF.Cos(angle * 0.5f);
    }

    // From the rotation part of a basis (expected orthonormal).
    internal Quaternion(Basis basis)
    {
        float m00 = basis.X.X, m01 = basis.Y.X, m02 = basis.Z.X;
        float m10 = basis.X.Y, m11 = basis.Y.Y, m12 = basis.Z.Y;
        float m20 = basis.X.Z, m21 = basis.Y.Z, m22 = basis.Z.Z;
        float trace = m00 + m11 + m22;
        if (trace > 0f)
        {
            float s = MathF.Sqrt(trace + 1f) * 2f;
            W = 0.25f * s; X = (m21 - m12) / s; Y = (m02 - m20) / s; Z = (m10 - m01) / s;
        }
        else if (m00 > m11 && m00 > m22)
        {
            float s = MathF.Sqrt(1f + m00 - m11 - m22) * 2f;
            W = (m21 - m12) / s; X = 0.25f * s; Y = (m01 + m10) / s; Z = (m02 + m20) / s;
        }
        else if (m11 > m22)
        {
            float s = MathF.Sqrt(1f + m11 - m00 - m22) * 2f;
            W = (m02 - m20) / s; X = (m01 + m10) / s; Y = 0.25f * s; Z = (m12 + m21) / s;
        }
        else
        {
            float s = MathF.Sqrt(1f + m22 - m00 - m11) * 2f;
            W = (m10 - m01) / s; X = (m02 + m20) / s; Y = (m12 + m21) / s; Z = 0.25f * s;
        }
    }

    public static Quaternion Identity => new(0f, 0f, 0f, 1f);

    internal readonly float Dot(Quaternion with) => X * with.X + Y * with.Y + Z * with.Z + W * with.W;
    internal readonly float Length() => MathF.Sqrt(Dot(this));

    public readonly Quaternion Normalized()
    {
        float length = Length();
        // A zero quaternion gives Identity here; Godot divides by the length, giving NaN
        // components.
        return length == 0f ? Identity : new Quaternion(X / length, Y / length, Z / length, W / length);
    }

    /// <summary>
    /// Godot throws here for a non-unit quaternion in debug builds; this stub returns the conjugate
    /// unchecked.
    /// </summary>
    public readonly Quaternion Inverse() => new(-X, -Y, -Z, W);

    // Rotates a vector by this (unit) quaternion.
    internal readonly Vector3 Xform(Vector3 v)
    {
        var u = new Vector3(X, Y, Z);
        Vector3 t = u.Cross(v) * 2f;
        return v + t * W + u.Cross(t);
    }

    // Spherical interpolation along the shorter arc.
    internal readonly Quaternion Slerp(Quaternion to, float weight)
    {
        float cos = Dot(to);
        if (cos < 0f)
        {
            cos = -cos;
            to = new Quaternion(-to.X, -to.Y, -to.Z, -to.W);
        }
        float a, b;
        if (1f - cos > 1e-6f)
        {
            float omega = MathF.Acos(MathF.Min(cos, 1f));
            float sin = MathF.Sin(omega);
            a = MathF.Sin((1f - weight) * omega) / sin;
            b = MathF.Sin(weight * omega) / sin;
        }
        else
        {
            a = 1f - weight;
            b = weight;
        }
        return new Quaternion(a * X + b * to.X, a * Y + b * to.Y, a * Z + b * to.Z, a * W + b * to.W);
    }

    public static Quaternion operator *(Quaternion left, Quaternion right) => new(
        left.W * right.X + left.X * right.W + left.Y * right.Z - left.Z * right.Y,
        left.W * right.Y + left.Y * right.W + left.Z * right.X - left.X * right.Z,
        left.W * right.Z + left.Z * right.W + left.X * right.Y - left.Y * right.X,
        left.W * right.W - left.X * right.X - left.Y * right.Y - left.Z * right.Z);

    public override readonly string ToString() => $"({X}, {Y}, {Z}, {W})";
}
