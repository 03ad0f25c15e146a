/*
 * Builds short-lived visual effects in a Godot scene out of procedurally drawn textures, billboard
 * sprites and labels, particle emitters and simple meshes, all parented under one EffectNode that
 * is added to the given world node. Textures are drawn on the CPU into images by the small
 * painting helpers and cached by key in a static dictionary, so each look is rasterised once and
 * then shared by every later sprite. Spawn picks a recipe by effect name, creates the matching
 * children and sets EffectNode fields such as Life, Follow, Offset, Base, Pulse and the Orbiters,
 * Risers and Delays lists. Bubble does the same for an icon speech bubble above an Actor.
 */
namespace Castaway.Game;

using System.Collections.Generic;
using Godot;

public static class Effects {
    /// <summary>
    /// Texture cache keyed by name; a key must stand for one drawing and one colour, since whatever
    /// was drawn first under a key is returned for every later request.
    /// </summary>
    static readonly Dictionary<string, Texture2D> tex = new();

    /// <summary>
    /// The draw callback runs only on a cache miss, so callers can pass a lambda cheaply on every
    /// spawn; on a hit the callback is ignored even if it would draw something different.
    /// </summary>
    static Texture2D Tex(string name, System.Func<Image> draw) {
        if (!tex.TryGetValue(name, out var t)) {
            t = ImageTexture.CreateFromImage(draw());
            tex[name] = t;
        }
        return t;
    }

    /// <summary>
    /// Square RGBA8 image with no mipmaps, cleared to fully transparent so that only painted pixels
    /// show when used as a sprite.
    /// </summary>
    static Image Canvas(int s = 128) {
        var img = Image.CreateEmpty(s, s, false, Image.Format.Rgba8);
        img.Fill(new Color(0, 0, 0, 0));
        return img;
    }

    /// <summary>
    /// The loops cover the disc's bounding box plus one pixel so the soft edge is included, and
    /// pixels outside the image are skipped. Coverage is r - d + 0.5 clamped to 0..1, where d is
    /// measured to the pixel centre: with r = 4, a pixel at d = 4 gets half coverage, d &lt;= 3.5
    /// is solid and d &gt;= 4.5 is untouched. The result is blended over the existing pixel with
    /// the "over" operator and divided by outA, which is never zero because a &gt; 0.
    /// </summary>
    static void Disc(Image img, float cx, float cy, float r, Color c) {
        for (int y = (int)(cy - r - 1); y <= cy + r + 1; y++)
            for (int x = (int)(cx - r - 1); x <= cx + r + 1; x++) {
                if (x < 0 || y < 0 || x >= img.GetWidth() || y >= img.GetHeight()) continue;
                var d = new Vector2(x + 0.5f - cx, y + 0.5f - cy).Length();
                var a = Mathf.Clamp(r - d + 0.5f, 0, 1) * c.A;
                if (a <= 0) continue;
                var dst = img.GetPixel(x, y);
                var outA = a + dst.A * (1 - a);
                img.SetPixel(x, y, new Color(
                    (c.R * a + dst.R * dst.A * (1 - a)) / outA,
                    (c.G * a + dst.G * dst.A * (1 - a)) / outA,
                    (c.B * a + dst.B * dst.A * (1 - a)) / outA, outA));
            }
    }

    /// <summary>
    /// Five-pointed star: |cos(2.5 * angle)| peaks five times around the circle, and cubing it
    /// sharpens the points. The radius runs from 14 between points to 28 at a point, for example 28
    /// at angle 0. Pixels are set directly, so unlike Disc the edge has no anti-aliasing.
    /// </summary>
    static Image Star(Color c) {
        var img = Canvas(64);
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++) {
                var p = new Vector2(x - 32, y - 32);
                var ang = Mathf.Atan2(p.Y, p.X);
                var r = 14 + 14 * Mathf.Pow(Mathf.Abs(Mathf.Cos(ang * 2.5f)), 3);
                if (p.Length() < r) img.SetPixel(x, y, c);
            }
        return img;
    }

    static Image Drop(Color c) {
        var img = Canvas(64);
        Disc(img, 32, 40, 16, c);
        // Narrowing triangle on top of the round body: half-width grows from 0 at y = 8 to about
        // 14.5 at y = 39, meeting the disc of radius 16 centred at y = 40.
        for (int y = 8; y < 40; y++) {
            var w = (y - 8) / 32f * 15;
            for (int x = (int)(32 - w); x <= (int)(32 + w); x++) img.SetPixel(x, y, c);
        }
        // Small translucent white disc drawn last so it sits on top of the body.
        Disc(img, 27, 38, 4, new Color(1, 1, 1, 0.8f));
        return img;
    }

    static Image Anger() {
        var img = Canvas(96);
        var red = new Color(0.9f, 0.12f, 0.12f, 1f);
        // One stroke per quadrant: (dx, dy) flips the same shape into each corner of the 96-pixel
        // canvas.
        foreach (var (dx, dy) in new[] { (-1, -1), (1, -1), (-1, 1), (1, 1) }) {
            // Linear interpolation makes a straight segment from 8/30 pixels off centre to 30/8
            // pixels off centre; for dx = 1, dy = -1 it runs from (56, 18) towards (78, 40). Each
            // of the 26 sample points gets a 9-pixel plus stamp, which gives the stroke its
            // thickness.
            for (int t = 0; t < 26; t++) {
                float k = t / 26f;
                int cx = (int)(48 + dx * Mathf.Lerp(8, 30, k));
                int cy = (int)(48 + dy * Mathf.Lerp(30, 8, k));
                for (int a = -4; a <= 4; a++) {
                    // Bounds checks keep every stamp pixel inside the canvas, because SetPixel
                    // outside the image is not skipped the way it is in Disc.
                    if (cx + a >= 0 && cx + a < 96 && cy < 96 && cy >= 0) img.SetPixel(cx + a, cy, red);
                    if (cx >= 0 && cx < 96 && cy + a >= 0 && cy + a < 96) img.SetPixel(cx, cy + a, red);
                }
            }
        }
        return img;
    }

    static Image Bubble(string icon) {
        var img = Canvas(128);
        var white = new Color(1, 1, 1, 0.97f);
        var ink = new Color(0.1f, 0.1f, 0.12f, 1f);
        // Outline comes from drawing an ink disc and then a white disc 3 pixels smaller over it;
        // the tail circles below use the same two-layer trick.
        Disc(img, 64, 54, 47, ink);
        Disc(img, 64, 54, 44, white);
        // tail
        Disc(img, 34, 108, 9, ink); Disc(img, 34, 108, 7, white);
        Disc(img, 22, 122, 5, ink); Disc(img, 22, 122, 3.5f, white);

        // Icon drawn inside the bubble; any icon string not matched here falls through to the
        // default drawing.
        switch (icon) {
            case "fish":
                for (int y = 0; y < 128; y++)
                    for (int x = 0; x < 128; x++) {
                        // Ellipse test with semi-axes 24 and 12 around (60, 54) for the body; the
                        // fin is a triangle whose half-height grows by 0.8 per pixel from x = 81
                        // to 97.
                        float ex = (x - 60) / 24f, ey = (y - 54) / 12f;
                        if (ex * ex + ey * ey < 1)
                            img.SetPixel(x, y, new Color(0.25f, 0.55f, 0.85f, 1));
                        // tail fin
                        if (x > 80 && x < 98 && Mathf.Abs(y - 54) < (x - 80) * 0.8f)
                            img.SetPixel(x, y, new Color(0.25f, 0.55f, 0.85f, 1));
                    }
                Disc(img, 46, 51, 3, ink);
                break;
            case "coconut":
                Disc(img, 64, 56, 22, new Color(0.45f, 0.28f, 0.13f, 1));
                Disc(img, 58, 48, 3, ink); Disc(img, 68, 48, 3, ink);
                Disc(img, 63, 56, 3, ink);
                break;
            case "heart":
                Disc(img, 54, 48, 13, new Color(0.9f, 0.2f, 0.3f, 1));
                Disc(img, 74, 48, 13, new Color(0.9f, 0.2f, 0.3f, 1));
                // Two lobes plus a triangle that narrows to a point at (64, 80): half-width is
                // 27.2 at y = 48 and 0.85 at y = 79.
                for (int y = 48; y < 80; y++) {
                    var w = (80 - y) * 0.85f;
                    for (int x = (int)(64 - w); x <= 64 + w; x++) img.SetPixel(x, y, new Color(0.9f, 0.2f, 0.3f, 1));
                }
                break;
            default:
                // Hook-shaped stroke built from overlapping 4-pixel discs stepped every 0.02
                // radians along a radius-14 arc, followed by two separate dots below.
                for (float a = -2.8f; a < 1.2f; a += 0.02f)
                    Disc(img, 64 + Mathf.Cos(a) * 14, 42 + Mathf.Sin(a) * 14, 4, ink);
                Disc(img, 64, 66, 4, ink); Disc(img, 64, 80, 5, ink);
                break;
        }
        return img;
    }

    /// <summary>
    /// PixelSize is the world width divided by the texture width, so the sprite is `size` units
    /// wide whatever the texture resolution; a 64-pixel star at 0.22 gives 0.0034375 per pixel.
    /// Disabled depth testing and priority 10 draw it over scene geometry.
    /// </summary>
    static Sprite3D Sprite(Texture2D t, float size) =>
        new() {
            Texture = t,
            PixelSize = size / t.GetWidth(),
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            NoDepthTest = true, RenderPriority = 10,
            Shaded = false,
            AlphaCut = SpriteBase3D.AlphaCutMode.Discard,
            TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps,
        };

    /// <summary>
    /// FixedSize is false, so the label scales with distance like scene geometry; it shares the
    /// same overlay depth and priority settings as Sprite.
    /// </summary>
    static Label3D Text(string s, Color c, int size = 96) =>
        new() {
            Text = s, Modulate = c, FontSize = size, OutlineSize = 18,
            OutlineModulate = new Color(0.1f, 0.1f, 0.15f, 1f),
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            PixelSize = 0.006f, FixedSize = false,
            NoDepthTest = true, RenderPriority = 10,
        };

    /// <summary>
    /// Unknown names match no case and return a node with only Life, Follow, Offset and position
    /// set.
    /// </summary>
    public static Node3D Spawn(Node world, string name, Vector3 at, float duration,
            Node3D follow = null, float headHeight = 1.8f, string text = null) {
        // Default offset places the effect 0.25 above headHeight; several recipes below replace
        // Offset after the position has already been computed from this default.
        var fx = new EffectNode {
            Life = duration, Follow = follow, Offset = Vector3.Up * (headHeight + 0.25f),
            Name = "fx_" + name,
        };
        // The node is added to the world first so that its global position can be written and then
        // read back into Base.
        world.AddChild(fx);
        fx.GlobalPosition = follow != null ? follow.GlobalPosition + fx.Offset : at;
        fx.Base = fx.GlobalPosition;

        switch (name) {
            case "stars":
                for (int i = 0; i < 4; i++) {
                    // All four sprites share the single cached "star" texture; the lambda runs
                    // only for the first star ever created.
                    var s = Sprite(Tex("star", () => Star(new Color(1, 0.85f, 0.15f))), 0.22f);
                    fx.AddChild(s);
                    fx.Orbiters.Add(s);
                }
                fx.Offset = Vector3.Up * (headHeight + 0.1f);
                break;

            case "zzz":
                for (int i = 0; i < 3; i++) {
                    // Font sizes 70, 92 and 114 make each successive letter larger.
                    var l = Text("z", new Color(0.85f, 0.9f, 1f), 70 + i * 22);
                    fx.AddChild(l);
                    fx.Risers.Add(l);
                }
                fx.Offset = Vector3.Up * 0.6f;
                break;

            case "anger":
                fx.AddChild(Sprite(Tex("anger", Anger), 0.4f));
                fx.Pulse = true;
                break;

            case "sweat":
                var drop = Sprite(Tex("drop", () => Drop(new Color(0.45f, 0.75f, 1f))), 0.2f);
                drop.Position = new Vector3(0.28f, 0, 0);
                fx.AddChild(drop);
                fx.Slide = true;
                break;

            case "exclaim":
                fx.AddChild(Text("!", new Color(1f, 0.85f, 0.1f), 160));
                fx.Pulse = true;
                break;

            case "question":
                fx.AddChild(Text("?", new Color(1f, 1f, 1f), 150));
                fx.Pulse = true;
                break;

            case "splash":
            case "leaves":
            case "dust":
                // Three particle looks from one emitter: leaves use 26 quads for 2.2 s falling
                // downward with light sideways gravity, splash fires 40 spheres upward at 3 to
                // 5.5, and dust fires 40 larger spheres upward at 0.6 to 1.5.
                bool leaves = name == "leaves", splash = name == "splash", dust = name == "dust";
                var tint = splash ? new Color(0.92f, 0.97f, 1f) : dust ? new Color(0.85f, 0.75f, 0.55f)
                    : new Color(0.35f, 0.65f, 0.2f);
                var burst = new CpuParticles3D {
                    Emitting = true, OneShot = true,
                    Amount = leaves ? 26 : 40,
                    Lifetime = leaves ? 2.2f : 1f,
                    Explosiveness = 0.85f,
                    Direction = leaves ? Vector3.Down : Vector3.Up,
                    Spread = leaves ? 60 : 35,
                    InitialVelocityMin = splash ? 3f : 0.6f,
                    InitialVelocityMax = splash ? 5.5f : 1.5f,
                    Gravity = leaves ? new Vector3(0.4f, -1.6f, 0) : new Vector3(0, -9, 0),
                    ScaleAmountMin = 0.6f, ScaleAmountMax = 1.4f,
                    Mesh = leaves
                        ? new QuadMesh { Size = new Vector2(0.14f, 0.07f) }
                        : new SphereMesh {
                            Radius = dust ? 0.09f : 0.05f,
                            Height = dust ? 0.18f : 0.1f,
                            RadialSegments = 6, Rings = 3,
                        },
                    MaterialOverride = new StandardMaterial3D {
                        AlbedoColor = tint, Roughness = 0.6f,
                        CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                    },
                    EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
                    EmissionSphereRadius = leaves ? 1.2f : 0.25f,
                };
                fx.AddChild(burst);
                // Follow is cleared, so this effect keeps no reference to a passed target.
                fx.Follow = null;
                if (splash) {
                    var ring = new MeshInstance3D {
                        Mesh = new TorusMesh { InnerRadius = 0.3f, OuterRadius = 0.42f },
                        MaterialOverride = new StandardMaterial3D {
                            AlbedoColor = new Color(1, 1, 1, 0.9f),
                            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                        },
                    };
                    fx.AddChild(ring);
                    fx.Ring = ring;
                }
                break;

            case "hearts":
                for (int i = 0; i < 4; i++) {
                    var h = Text("♥", new Color(1f, 0.3f, 0.45f), 90);
                    fx.AddChild(h);
                    fx.Risers.Add(h);
                }
                break;

            case "text":
                var t = Text(text ?? "!", new Color(1f, 0.92f, 0.3f), 110);
                t.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                // Word wrapping needs a width; text wraps at 1100 label pixels, and a null text
                // shows "!".
                t.Width = 1100;
                fx.AddChild(t);
                fx.Pulse = true;
                fx.Speech = t;
                break;

            case "flash":
                var s2 = Sprite(Tex("star_w", () => Star(new Color(1, 1, 1))), 0.9f);
                fx.AddChild(s2);
                fx.Pulse = true;
                // The label sits 0.6 above the white star and defaults to "CLICK!" when no text is
                // given.
                var txt = Text(text ?? "CLICK!", new Color(1, 1, 1), 80);
                txt.Position = new Vector3(0, 0.6f, 0);
                fx.AddChild(txt);
                fx.Speech = txt;
                break;

            case "notes":
                for (int i = 0; i < 5; i++) {
                    var n = Text(i % 2 == 0 ? "♪" : "♫",
                        new Color(0.3f, 0.3f, 0.9f).Lerp(new Color(0.9f, 0.3f, 0.6f), i / 4f), 90);
                    fx.AddChild(n);
                    fx.Risers.Add(n);
                }
                break;

            case "beam":
                var cyl = new MeshInstance3D {
                    Mesh = new CylinderMesh { TopRadius = 0.4f, BottomRadius = 1.4f, Height = 6, RadialSegments = 20 },
                    MaterialOverride = new StandardMaterial3D {
                        AlbedoColor = new Color(0.5f, 1f, 0.6f, 0.35f),
                        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                        CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                    },
                };
                // A 6-unit cylinder is centred on its origin, so raising it by 3 puts its wide
                // base at the node's origin.
                cyl.Position = new Vector3(0, 3, 0);
                fx.AddChild(cyl);
                fx.Follow = null;
                // The beam is moved to ground height y = 0 below the requested point; Base still
                // holds the position computed earlier.
                fx.GlobalPosition = at with { Y = 0 };
                break;

            case "firework":
                var cols = new[] {
                    new Color(1, 0.3f, 0.3f), new Color(0.3f, 0.6f, 1f),
                    new Color(1, 0.9f, 0.3f), new Color(0.6f, 1f, 0.4f),
                };
                for (int i = 0; i < 4; i++) {
                    var p = new CpuParticles3D {
                        Emitting = true, OneShot = true, Amount = 70,
                        Lifetime = 1.8f, Explosiveness = 1, Spread = 180,
                        InitialVelocityMin = 3, InitialVelocityMax = 5,
                        Gravity = new Vector3(0, -2f, 0),
                        Mesh = new SphereMesh { Radius = 0.06f, Height = 0.12f, RadialSegments = 6, Rings = 3 },
                        MaterialOverride = new StandardMaterial3D {
                            AlbedoColor = cols[i], EmissionEnabled = true,
                            Emission = cols[i], EmissionEnergyMultiplier = 4,
                            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                        },
                        Position = new Vector3((i - 1.5f) * 3, (i % 2) * 1.5f, 0),
                    };
                    fx.AddChild(p);
                    // Each burst is registered with a delay of 0, 0.5, 1.0 and 1.5 seconds.
                    fx.Delays.Add((p, i * 0.5f));
                }
                fx.Follow = null;
                break;

            case "boom":
                var ball = new MeshInstance3D {
                    Mesh = new SphereMesh { Radius = 1, Height = 2 },
                    MaterialOverride = new StandardMaterial3D {
                        AlbedoColor = new Color(1, 1, 0.92f, 0.9f),
                        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    },
                };
                fx.AddChild(ball);
                // The radius-1 sphere is stored as Grower and the thin torus as Ring.
                fx.Grower = ball;
                var shock = new MeshInstance3D {
                    Mesh = new TorusMesh { InnerRadius = 0.95f, OuterRadius = 1 },
                    MaterialOverride = new StandardMaterial3D {
                        AlbedoColor = new Color(1, 1, 1, 0.8f),
                        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                    },
                };
                fx.AddChild(shock);
                fx.Ring = shock;
                fx.Follow = null;
                break;

            case "steam":
                // OneShot is not set, so this emitter keeps emitting for as long as the node
                // exists.
                var mist = new CpuParticles3D {
                    Emitting = true, Amount = 80, Lifetime = 2.5,
                    Direction = Vector3.Up, Spread = 50,
                    InitialVelocityMin = 0.3f, InitialVelocityMax = 0.8f,
                    Gravity = new Vector3(0, 0.3f, 0),
                    ScaleAmountMin = 1.5f, ScaleAmountMax = 3.5f,
                    Mesh = new SphereMesh { Radius = 0.18f, Height = 0.36f, RadialSegments = 6, Rings = 3 },
                    MaterialOverride = new StandardMaterial3D {
                        AlbedoColor = new Color(1, 1, 1, 0.85f),
                        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                    },
                    EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
                    EmissionSphereRadius = 0.45f,
                };
                fx.AddChild(mist);
                fx.Offset = Vector3.Up * (headHeight * 0.45f);
                break;

            case "sparkle":
                for (int i = 0; i < 6; i++) {
                    var s3 = Sprite(Tex("star_pale", () => Star(new Color(1, 1, 0.8f))), 0.15f);
                    fx.AddChild(s3);
                    fx.Orbiters.Add(s3);
                }
                fx.Offset = Vector3.Up * (headHeight * 0.6f);
                break;

            case "smoke":
            case "spout":
            case "drench":
            case "fire":
                // Four variants share one emitter. Fire is short-lived, emissive and rises on
                // positive gravity; smoke is slow, large, drifts sideways and is translucent;
                // spout shoots 140 fast particles upward; drench is a one-shot downward burst of
                // 120. Spout and drench share the pale blue colour and gravity of -9.
                bool fire = name == "fire", smoke = name == "smoke", spout = name == "spout";
                var col = fire ? new Color(1f, 0.55f, 0.1f) : smoke ? new Color(0.35f, 0.35f, 0.38f)
                    : new Color(0.85f, 0.95f, 1f);
                var cp = new CpuParticles3D {
                    Emitting = true,
                    OneShot = name == "drench",
                    Amount = fire ? 60 : smoke ? 40 : spout ? 140 : 120,
                    Lifetime = fire ? 0.7f : smoke ? 2.2f : spout ? 1.6f : 1.1f,
                    Explosiveness = name == "drench" ? 0.9f : 0.05f,
                    Direction = name == "drench" ? Vector3.Down : Vector3.Up,
                    Spread = fire ? 18 : smoke ? 25 : spout ? 10 : 40,
                    InitialVelocityMin = fire ? 0.6f : smoke ? 0.4f : spout ? 7 : 1.5f,
                    InitialVelocityMax = fire ? 1.4f : smoke ? 0.9f : spout ? 10 : 3,
                    Gravity = fire ? new Vector3(0, 1.5f, 0) : smoke ? new Vector3(0.3f, 0.6f, 0) : new Vector3(0, -9, 0),
                    ScaleAmountMin = 0.6f, ScaleAmountMax = smoke ? 2.4f : 1.3f,
                    Mesh = new SphereMesh {
                        Radius = fire ? 0.08f : smoke ? 0.14f : 0.06f,
                        Height = fire ? 0.16f : smoke ? 0.28f : 0.12f,
                        RadialSegments = 6, Rings = 3,
                    },
                    MaterialOverride = new StandardMaterial3D {
                        AlbedoColor = col, Roughness = 0.6f,
                        EmissionEnabled = fire, Emission = col,
                        EmissionEnergyMultiplier = 2.5f,
                        Transparency = smoke
                            ? BaseMaterial3D.TransparencyEnum.Alpha : BaseMaterial3D.TransparencyEnum.Disabled,
                    },
                    EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
                    EmissionSphereRadius = fire ? 0.15f : spout ? 0.2f : 0.35f,
                };
                // Smoke's alpha is lowered after construction; only smoke has alpha transparency
                // enabled, so the other variants ignore alpha.
                if (smoke) ((StandardMaterial3D)cp.MaterialOverride).AlbedoColor = col with { A = 0.7f };
                if (name == "drench") {
                    // Drench starts 1.2 above head height, and Follow stays as set at
                    // construction.
                    fx.Offset = Vector3.Up * (headHeight + 1.2f);
                } else {
                    fx.Follow = follow;
                    // While following, fire sits 0.2 above the target and the other variants sit
                    // at 60% of headHeight. Without a target the offset is zero.
                    fx.Offset = follow != null ? Vector3.Up * (fire ? 0.2f : headHeight * 0.6f) : Vector3.Zero;
                }
                fx.AddChild(cp);
                break;

            case "fish_jump":
                // The returned node is parented here and stored as Jumper, with Follow cleared.
                var fish = PropFactory.Make("fish");
                fx.AddChild(fish);
                fx.Jumper = fish;
                fx.Follow = null;
                break;
        }
        return fx;
    }

    /// <summary>
    /// Unlike Spawn, this does not set Base. The cache key is "bubble_" plus the icon, so every
    /// distinct icon string gets its own texture, even strings that fall back to the default
    /// drawing.
    /// </summary>
    public static Node3D Bubble(Node world, Actor who, string icon, float duration) {
        var fx = new EffectNode {
            Life = duration, Follow = who,
            Offset = Vector3.Up * (who.Height + 0.55f) + Vector3.Right * 0.35f,
            Name = "bubble",
        };
        world.AddChild(fx);
        fx.GlobalPosition = who.GlobalPosition + fx.Offset;
        var s = Sprite(Tex("bubble_" + icon, () => Bubble(icon)), 0.75f);
        fx.AddChild(s);
        fx.Pulse = true;
        return fx;
    }
}
