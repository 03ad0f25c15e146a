/*
 * Builds each expression as a 256×256 transparent RGBA image by layering antialiased ellipses,
 * thick line segments and sampled curves, each composited onto the pixels beneath through Blend.
 * The image is then wrapped in a texture and cached under the face name. Draw chooses the layout
 * by name; any unknown name falls back to the neutral face but still gets its own cache entry.
 * Image y grows downward, and the eyes at x 88 and 168 mirror about x 128, so the draw order
 * inside each case decides what ends up on top.
 */
using Godot;
using System;
using System.Collections.Generic;

namespace Castaway.Game;

/// <summary>
/// Procedurally drawn 2D face textures by expression name: dark eyes with highlights,
/// brows, mouths and blush. Each face is drawn once and cached.
/// </summary>
public static class Faces
{
    const int W = 256, H = 256;
    /// <summary>
    /// Keyed by the exact face string; entries are never removed.
    /// </summary>
    static readonly Dictionary<string, ImageTexture> cache = new();
    static readonly Color Ink = new(0.08f, 0.06f, 0.06f, 1);
    static readonly Color White = new(1, 1, 1, 1);
    static readonly Color Blush = new(0.95f, 0.45f, 0.45f, 0.55f);
    static readonly Color Mouth = new(0.45f, 0.1f, 0.12f, 1);
    static readonly Color Tongue = new(0.9f, 0.42f, 0.45f, 1);

    public static ImageTexture Get(string face)
    {
        if (cache.TryGetValue(face, out var t)) return t;
        var img = Image.CreateEmpty(W, H, false, Image.Format.Rgba8);
        img.Fill(new Color(0, 0, 0, 0));
        Draw(img, face);
        t = ImageTexture.CreateFromImage(img);
        cache[face] = t;
        return t;
    }

    static void Blend(Image img, int x, int y, Color c)
    {
        // Pixels outside the image are skipped, so primitives may safely run past the edges.
        if (x < 0 || y < 0 || x >= W || y >= H || c.A <= 0) return;
        var d = img.GetPixel(x, y);
        // Straight-alpha source-over compositing. For example, white at alpha 0.5 over a
        // transparent pixel stays pure white at alpha 0.5. Over opaque ink, it becomes an even mix
        // at alpha 1.
        float a = c.A + d.A * (1 - c.A);
        if (a <= 0) return;
        var (r, g, b) = (new Vector3(c.R, c.G, c.B) * c.A + new Vector3(d.R, d.G, d.B) * d.A * (1 - c.A)) / a;
        img.SetPixel(x, y, new Color(r, g, b, a));
    }

    static void Ellipse(Image img, float cx, float cy, float rx, float ry, Color c)
    {
        // Scans the bounding box padded by 2 px so the soft edge is fully covered.
        for (int y = (int)(cy - ry - 2); y <= cy + ry + 2; y++)
        for (int x = (int)(cx - rx - 2); x <= cx + rx + 2; x++)
        {
            float ex = (x + 0.5f - cx) / rx, ey = (y + 0.5f - cy) / ry;
            float d = Mathf.Sqrt(ex * ex + ey * ey);
            // The normalized radius d gives about a one-pixel soft edge. For rx = ry = 10, d = 1
            // gives alpha 0.5 and d = 1.05 gives 0. Because the smaller radius is used, a flat
            // ellipse gets a softer edge along its long axis.
            float alpha = Mathf.Clamp((1 - d) * Mathf.Min(rx, ry) + 0.5f, 0f, 1f);
            if (alpha > 0) Blend(img, x, y, c with { A = c.A * alpha });
        }
    }

    static void Line(Image img, Vector2 a, Vector2 b, float w, Color c)
    {
        var min = a.Min(b) - Vector2.One * (w + 2); var max = a.Max(b) + Vector2.One * (w + 2);
        for (int y = (int)min.Y; y <= max.Y; y++)
        for (int x = (int)min.X; x <= max.X; x++)
        {
            var p = new Vector2(x + 0.5f, y + 0.5f);
            var ab = b - a;
            // Projects the pixel center onto the segment and clamps it to the ends, which makes
            // the caps round. The 1e-4 floor keeps a zero-length segment from dividing by zero.
            float t = Mathf.Clamp((p - a).Dot(ab) / Mathf.Max(ab.LengthSquared(), 1e-4f), 0, 1);
            float d = (a + ab * t).DistanceTo(p);
            // Full coverage within half the width, fading to nothing over the next pixel.
            float alpha = Mathf.Clamp(w / 2 - d + 0.5f, 0f, 1f);
            if (alpha > 0) Blend(img, x, y, c with { A = c.A * alpha });
        }
    }

    /// <summary>
    /// Approximates f over t from 0 to 1 as steps straight segments, using steps + 1 samples; the
    /// round caps from Line hide the joins.
    /// </summary>
    static void Curve(Image img, Func<float, Vector2> f, float w, Color c, int steps = 24)
    {
        var prev = f(0);
        for (int i = 1; i <= steps; i++)
        {
            var p = f(i / (float)steps);
            Line(img, prev, p, w, c);
            prev = p;
        }
    }

    // ============================================================
    // Eye primitives (each centered at (x,y)).
    // ============================================================

    static void EyeOpen(Image img, float x, float y, float h = 26, float look = 0)
    {
        // Adds a larger highlight in the upper left and a smaller, fainter one lower right, both
        // shifted sideways by look.
        Ellipse(img, x, y, 15, h, Ink);
        Ellipse(img, x - 4 + look, y - h * 0.35f, 5.5f, 7, White);
        Ellipse(img, x + 4 + look, y + h * 0.25f, 2.5f, 3, White with { A = 0.8f });
    }

    static void EyeClosedDown(Image img, float x, float y)
    {
        // Image y grows downward, so this arc sags 6 px at its middle, whereas EyeClosedUp bulges
        // 8 px upward.
        Curve(img, t => new Vector2(x - 17 + 34 * t, y + 6 * Mathf.Sin(t * Mathf.Pi)), 6, Ink);
    }

    static void EyeClosedUp(Image img, float x, float y)
    {
        Curve(img, t => new Vector2(x - 17 + 34 * t, y - 8 * Mathf.Sin(t * Mathf.Pi)), 6, Ink);
    }

    static void EyeX(Image img, float x, float y)
    {
        Line(img, new(x - 13, y - 13), new(x + 13, y + 13), 7, Ink);
        Line(img, new(x - 13, y + 13), new(x + 13, y - 13), 7, Ink);
    }

    static void EyeSpiral(Image img, float x, float y)
    {
        // Draws 2.2 turns whose radius widens from 3 to 19 px; 48 steps keep the tight inner loop
        // smooth.
        Curve(img, t => new Vector2(x, y) + Vector2.FromAngle(t * Mathf.Tau * 2.2f) * (3 + 16 * t), 5, Ink, 48);
    }

    // ============================================================
    // Feature primitives: brows, mouths, cheeks.
    // ============================================================

    // Mirrored for the right eye; positive tilt lowers the inner end, lift raises the whole brow.
    static void Brow(Image img, float x, float y, float tilt, float lift = 0, float w = 7)
    {
        // sign is 1 for the left-eye brow and −1 for the right one, so the end at x + 18·sign is
        // always the inner end. Example: Brow(88, 86, 14) runs from (68, 80.4) to (106, 100),
        // slanting down toward the middle.
        float sign = x < 128 ? 1 : -1;
        var left = new Vector2(x - 20 * sign, y - lift - tilt * 0.4f);
        var right = new Vector2(x + 18 * sign, y - lift + tilt);
        Line(img, left, right, w, Ink);
    }

    // Arc from 128-width/2 to 128+width/2. curve>0 smile (bows down), curve<0 frown (bows up).
    static void MouthArc(Image img, float width, float curve, float y = 182, float w = 7)
    {
        Curve(img, t => new Vector2(128 - width / 2 + width * t, y + curve * Mathf.Sin(t * Mathf.Pi)), w, Ink);
    }

    static void MouthOpen(Image img, float rx, float ry, float y = 184, bool tongue = false)
    {
        // Leaves a 4 px ink rim around the inner color. The tongue sits in the lower half and is
        // drawn last so it covers that inner color.
        Ellipse(img, 128, y, rx, ry, Ink);
        Ellipse(img, 128, y, rx - 4, ry - 4, Mouth);
        if (tongue) Ellipse(img, 128, y + ry * 0.45f, rx * 0.6f, ry * 0.35f, Tongue);
    }

    static void Cheeks(Image img)
    {
        Ellipse(img, 62, 150, 18, 9, Blush);
        Ellipse(img, 194, 150, 18, 9, Blush);
    }

    // ============================================================
    // The faces.
    // ============================================================

    static void Draw(Image img, string face)
    {
        // Each case draws back to front, since later shapes composite over earlier ones.
        switch (face)
        {
            case "happy":
                EyeClosedUp(img, 88, 112); EyeClosedUp(img, 168, 112);
                Brow(img, 88, 76, -2, 6); Brow(img, 168, 76, -2, 6);
                MouthOpen(img, 30, 16, 180, true);
                Cheeks(img);
                break;
            case "angry":
                EyeOpen(img, 88, 116, 20); EyeOpen(img, 168, 116, 20);
                Brow(img, 88, 86, 14, 0, 9); Brow(img, 168, 86, 14, 0, 9);
                MouthArc(img, 46, -10, 192, 8);
                break;
            case "embarrassed":
                EyeOpen(img, 88, 112, 22, -5); EyeOpen(img, 168, 112, 22, -5);
                Brow(img, 88, 76, -10, 4); Brow(img, 168, 76, -10, 4);
                Curve(img, t => new Vector2(100 + 56 * t, 186 + 5 * Mathf.Sin(t * Mathf.Tau * 2)), 6, Ink, 32);
                Ellipse(img, 62, 150, 24, 12, Blush with { A = 0.85f });
                Ellipse(img, 194, 150, 24, 12, Blush with { A = 0.85f });
                break;
            case "scared":
                EyeOpen(img, 88, 112, 30, 0); EyeOpen(img, 168, 112, 30, 0);
                Brow(img, 88, 68, -12, 8); Brow(img, 168, 68, -12, 8);
                Curve(img, t => new Vector2(96 + 64 * t, 186 + 6 * Mathf.Sin(t * Mathf.Tau * 3)), 7, Ink, 40);
                break;
            case "sleepy":
                EyeClosedDown(img, 88, 118); EyeClosedDown(img, 168, 118);
                Brow(img, 88, 84, -2); Brow(img, 168, 84, -2);
                MouthOpen(img, 9, 11, 184, false);
                break;
            case "surprised":
                EyeOpen(img, 88, 110, 30); EyeOpen(img, 168, 110, 30);
                Brow(img, 88, 62, -4, 6); Brow(img, 168, 62, -4, 6);
                MouthOpen(img, 14, 18, 186, false);
                break;
            case "dizzy":
                EyeSpiral(img, 88, 112); EyeSpiral(img, 168, 112);
                Curve(img, t => new Vector2(100 + 56 * t, 186 + 7 * Mathf.Sin(t * Mathf.Tau * 1.5f)), 7, Ink, 32);
                break;
            case "smug":
                EyeClosedDown(img, 88, 114); EyeOpen(img, 168, 112, 18, 4);
                Brow(img, 88, 80, 4); Brow(img, 168, 68, -6, 4);
                Curve(img, t => new Vector2(104 + 52 * t, 184 - 10 * t * t), 7, Ink);
                break;
            case "drunk":
                EyeClosedDown(img, 88, 116); EyeOpen(img, 168, 118, 14, 3);
                Brow(img, 88, 82, -6, 2); Brow(img, 168, 72, 6, 6);
                Curve(img, t => new Vector2(100 + 56 * t, 182 + 10 * Mathf.Sin(t * Mathf.Pi) - 6 * t), 7, Ink);
                Ellipse(img, 62, 150, 26, 13, Blush with { A = 0.95f });
                Ellipse(img, 194, 150, 26, 13, Blush with { A = 0.95f });
                break;
            case "panda":
                // Pale patches go first so the eyes land on top of them; the line bridges the gap
                // between the two patches.
                Ellipse(img, 88, 112, 34, 30, new Color(1, 0.92f, 0.82f));
                Ellipse(img, 168, 112, 34, 30, new Color(1, 0.92f, 0.82f));
                Line(img, new(118, 108), new(138, 108), 8, new Color(1, 0.92f, 0.82f));
                EyeOpen(img, 88, 112, 20); EyeOpen(img, 168, 112, 20);
                Brow(img, 88, 68, -8, 4); Brow(img, 168, 68, -8, 4);
                MouthArc(img, 30, -6, 188, 7);
                break;
            case "love":
                // Hearts drawn first, then normal expression features on top.
                foreach (float hx in new[] { 88f, 168f })
                {
                    var red = new Color(0.9f, 0.15f, 0.3f);
                    Ellipse(img, hx - 9, 106, 12, 12, red);
                    Ellipse(img, hx + 9, 106, 12, 12, red);
                    for (int i = 0; i < 22; i++)
                    {
                        // Stacks 22 lines, each 2 px wide, from y 110 to 131, with the half-width
                        // shrinking from about 21 to 1 px. This triangle meets the two circles to
                        // make a heart.
                        float halfw = (22 - i) * 0.95f;
                        Line(img, new(hx - halfw, 112 + i - 2), new(hx + halfw, 112 + i - 2), 2, red);
                    }
                }
                Brow(img, 88, 72, -4, 4); Brow(img, 168, 72, -4, 4);
                MouthOpen(img, 22, 14, 182, true);
                Cheeks(img);
                break;
            // Any name not matched above, including a misspelled one, draws this face.
            default: // neutral
                EyeOpen(img, 88, 112); EyeOpen(img, 168, 112);
                Brow(img, 88, 76, 0); Brow(img, 168, 76, 0);
                MouthArc(img, 34, 7, 182);
                break;
        }
    }
}
