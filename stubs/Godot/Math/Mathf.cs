// Stand-in for the Godot engine: Mathf, the float maths helpers.
namespace Godot;

/// <summary>
/// Only part of Godot's Mathf, with float overloads (and an int Abs) but no double ones; Epsilon is
/// internal here, while Godot's is public.
/// </summary>
public static class Mathf
{
    public const float Pi = MathF.PI;
    public const float Tau = MathF.PI * 2f;
    internal const float Epsilon = 1e-6f;

    public static bool IsEqualApprox(float a, float b)
    {
        if (a == b) return true;
        float tolerance = MathF.Max(Epsilon * MathF.Abs(a), Epsilon);
        return MathF.Abs(a - b) < tolerance;
    }

    internal static bool IsZeroApprox(float s) => MathF.Abs(s) < Epsilon;

    public static float Abs(float s) => MathF.Abs(s);
    public static int Abs(int s) => Math.Abs(s);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static float Cos(float s) => MathF.Cos(s);
    public static float Sin(float s) => MathF.Sin(s);
    public static float Tan(float s) => MathF.Tan(s);
    public static float Sqrt(float s) => MathF.Sqrt(s);
    public static float Exp(float s) => MathF.Exp(s);
    public static float Pow(float x, float y) => MathF.Pow(x, y);
    public static float DegToRad(float deg) => deg * (Pi / 180f);
    public static float RadToDeg(float rad) => rad * (180f / Pi);
    public static float Max(float a, float b) => a > b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static int Sign(float s) => s > 0f ? 1 : s < 0f ? -1 : 0;
    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;

    public static float LerpAngle(float from, float to, float weight)
    {
        float difference = (to - from) % Tau;
        float distance = (2f * difference) % Tau - difference;
        return from + distance * weight;
    }

    public static float MoveToward(float from, float to, float delta)
    {
        if (MathF.Abs(to - from) <= delta) return to;
        return from + Sign(to - from) * delta;
    }
}
