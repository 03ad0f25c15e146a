// Stand-in for the Godot engine: the RGBA float colour.
namespace Godot;

/// <summary>
/// Only part of Godot's Color, with no ToHtml or HTML constructor; as in Godot, == is exact and a
/// float factor scales alpha too.
/// </summary>
public struct Color : IEquatable<Color>
{
    public float R;
    public float G;
    public float B;
    public float A;

    public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }

    public readonly Color Lerp(Color to, float weight) => new(
        R + (to.R - R) * weight,
        G + (to.G - G) * weight,
        B + (to.B - B) * weight,
        A + (to.A - A) * weight);

    // One channel as an 8-bit value (clamped, rounded).
    internal static byte ToByte(float channel) => (byte)MathF.Round(Math.Clamp(channel, 0f, 1f) * 255f);

    public static Color operator *(Color color, float scale) =>
        new(color.R * scale, color.G * scale, color.B * scale, color.A * scale);

    public static Color operator *(Color left, Color right) =>
        new(left.R * right.R, left.G * right.G, left.B * right.B, left.A * right.A);

    public static bool operator ==(Color left, Color right) => left.Equals(right);
    public static bool operator !=(Color left, Color right) => !left.Equals(right);

    public readonly bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
    public override readonly bool Equals(object obj) => obj is Color other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
    public override readonly string ToString() => $"({R}, {G}, {B}, {A})";
}
