// Stand-in for the Godot engine: the 3x3 basis, column-major (columns X, Y, Z are the axes).
namespace Godot;

public struct Basis
{
    internal Vector3 X;
    internal Vector3 Y;
    internal Vector3 Z;

    public Basis(Vector3 column0, Vector3 column1, Vector3 column2) { X = column0; Y = column1; Z = column2; }

    public Basis(Quaternion quaternion)
    {
        float d = quaternion.Dot(quaternion);
        float s = d == 0f ? 0f : 2f / d;
        float x = quaternion.X, y = quaternion.Y, z = quaternion.Z, w = quaternion.W;
        float xs = x * s, ys = y * s, zs = z * s;
        float wx = w * xs, wy = w * ys, wz = w * zs;
        float xx = x * xs, xy = x * ys, xz = x * zs;
        float yy = y * ys, yz = y * zs, zz = z * zs;
        X = new Vector3(1f - (yy + zz), xy + wz, xz - wy);
        Y = new Vector3(xy - wz, 1f - (xx + zz), yz + wx);
        Z = new Vector3(xz + wy, yz - wx, 1f - (xx + yy));
    }

    // Rotation of angle radians about a unit axis (right-handed).
    public Basis(Vector3 axis, float angle)
    {
        float c = MathF.Cos(angle), s = MathF.Sin(angle), t = 1f - c;
        float x = axis.X, y = axis.Y, z = axis.Z;
        X = new Vector3(t * x * x + c, t * x * y + s * z, t * x * z - s * y);
        Y = new Vector3(t * x * y - s * z, t * y * y + c, t * y * z + s * x);
        Z = new Vector3(t * x * z + s * y, t * y * z - s * x, t * z * z + c);
    }

    internal static Basis Identity => new(Vector3.Right, Vector3.Up, Vector3.Back);

    internal Vector3 Column0 { readonly get => X; set => X = value; }
    internal Vector3 Column1 { readonly get => Y; set => Y = value; }
    internal Vector3 Column2 { readonly get => Z; set => Z = value; }

    internal static Basis FromScale(Vector3 scale) =>
        new(new Vector3(scale.X, 0f, 0f), new Vector3(0f, scale.Y, 0f), new Vector3(0f, 0f, scale.Z));

    // Euler angles in radians; YXZ means the basis is Y(yaw) * X(pitch) * Z(roll).
    public static Basis FromEuler(Vector3 euler, EulerOrder order = EulerOrder.Yxz)
    {
        if (order != EulerOrder.Yxz) throw new NotSupportedException("Euler order " + order);
        return new Basis(Vector3.Up, euler.Y) * new Basis(Vector3.Right, euler.X) * new Basis(Vector3.Back, euler.Z);
    }

    // Inverse of FromEuler for the rotation part (expects an orthonormal basis).
    internal readonly Vector3 GetEuler(EulerOrder order = EulerOrder.Yxz)
    {
        if (order != EulerOrder.Yxz) throw new NotSupportedException("Euler order " + order);
        float m12 = Z.Y;
        if (m12 < 1f - 1e-6f && m12 > -1f + 1e-6f)
        {
            float x = MathF.Asin(-m12);
            float y = MathF.Atan2(Z.X, Z.Z);
            float z = MathF.Atan2(X.Y, Y.Y);
            return new Vector3(x, y, z);
        }
        // Gimbal lock: pitch is +-90 degrees; put all the remaining turn into yaw.
        float pitch = m12 <= 0f ? Mathf.Pi / 2f : -Mathf.Pi / 2f;
        return new Vector3(pitch, MathF.Atan2(-X.Z, X.X), 0f);
    }

    internal readonly float Determinant() => X.Dot(Y.Cross(Z));

    internal readonly Basis Transposed() =>
        new(new Vector3(X.X, Y.X, Z.X), new Vector3(X.Y, Y.Y, Z.Y), new Vector3(X.Z, Y.Z, Z.Z));

    public readonly Basis Inverse()
    {
        Vector3 r0 = Y.Cross(Z), r1 = Z.Cross(X), r2 = X.Cross(Y);
        float det = X.Dot(r0);
        if (det == 0f) throw new InvalidOperationException("Basis is not invertible (determinant 0).");
        // r0, r1, r2 divided by det are the rows of the inverse.
        return new Basis(r0 / det, r1 / det, r2 / det).Transposed();
    }

    public readonly Basis Orthonormalized()
    {
        Vector3 x = X.Normalized();
        Vector3 y = (Y - x * x.Dot(Y)).Normalized();
        Vector3 z = (Z - x * x.Dot(Z) - y * y.Dot(Z)).Normalized();
        return new Basis(x, y, z);
    }

    // Global scale: the basis' rows are multiplied by the scale's components.
    public readonly Basis Scaled(Vector3 scale) => new(X.Multiply(scale), Y.Multiply(scale), Z.Multiply(scale));

    // Local scale: the basis' columns (axes) are multiplied by the scale's components.
    internal readonly Basis ScaledLocal(Vector3 scale) => new(X * scale.X, Y * scale.Y, Z * scale.Z);

    // Rotation about a global axis (applied after this basis).
    internal readonly Basis Rotated(Vector3 axis, float angle) => new Basis(axis, angle) * this;

    public readonly Vector3 Scale
    {
        get
        {
            float sign = Determinant() < 0f ? -1f : 1f;
            return new Vector3(X.Length(), Y.Length(), Z.Length()) * sign;
        }
    }

    public readonly Quaternion GetRotationQuaternion()
    {
        Basis m = Orthonormalized();
        if (m.Determinant() < 0f) m = new Basis(-m.X, -m.Y, -m.Z);
        return new Quaternion(m);
    }

    // A rotation whose -Z (or +Z with useModelFront) points along direction, with Y towards up.
    internal static Basis LookingAt(Vector3 direction, Vector3? up = null, bool useModelFront = false)
    {
        Vector3 z = (-direction).Normalized();
        if (useModelFront) z = -z;
        Vector3 x = (up ?? Vector3.Up).Cross(z).Normalized();
        Vector3 y = z.Cross(x);
        return new Basis(x, y, z);
    }

    public static Basis operator *(Basis left, Basis right) => new(left * right.X, left * right.Y, left * right.Z);

    public static Vector3 operator *(Basis basis, Vector3 vector) =>
        basis.X * vector.X + basis.Y * vector.Y + basis.Z * vector.Z;

    public override readonly string ToString() => $"[X: {X}, Y: {Y}, Z: {Z}]";
}
