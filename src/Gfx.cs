/*
 * Builds, once per run, the shared materials, a seeded noise texture, the procedurally drawn
 * sprites and a particle atlas, and keeps them in static fields. Init fills every field and must
 * run before any caller reads them; a flag turns repeated calls into no-ops. Each sprite is an
 * alpha function handed to Tex, which fills a white texture sampled at pixel centres, and
 * MakeSprite wraps that texture with a centred pivot. ApplyGlow rewrites the intensity of the two
 * additive materials from settings. The remaining helpers create child SpriteRenderers, parse hex
 * colours and provide easing curves.
 */
using System;
using UnityEngine;

namespace Renrovia
{
    // One-time asset build + small reusable constructors used everywhere.
    public static class Gfx
    {
        public static Material Alpha;       // straight alpha
        public static Material Add;         // emissive (additive)
        public static Material AddHot;      // hotter emissive
        public static Material Backdrop;    // background, sampled with a noise texture
        /// <summary>
        /// Only the shader is loaded here; no material is made from it.
        /// </summary>
        public static Shader PostShader;
        public static Material Glass;
        public static Sprite Px, Glow, Disc, RingSprite, RingThin, Outline, GlowRect, GridTile,
            Saw, Diamond, Chevron, Coin, Beam, Triangle, HollowSquare, HollowTriangle,
            SpotifyArcs, InstagramGlyph;
        public static Texture2D ParticleAtlas;
        /// <summary>
        /// Sets the atlas width (8 × 64 = 512 pixels) and the cell index range used in
        /// BuildParticleAtlas.
        /// </summary>
        public const int AtlasCells = 8;  // glint, burst, spark, root, cross, pip, shard, confetti

        /// <summary>
        /// Set at the start of Init; every later call returns at once, so the fields keep their
        /// first instances.
        /// </summary>
        static bool ready;

        // Reapplies the glow intensities from the settings; safe on the cached material instance.
        public static void ApplyGlow()
        {
            // The null checks let this run before Init. Each call sets the value from the fixed
            // base times the current scale, so repeated calls do not compound: an AddScale of 1
            // gives 1.35.
            if (Add != null) Add.SetFloat("_Intensity", 1.35f * GameSettings.AddScale);
            if (AddHot != null) AddHot.SetFloat("_Intensity", 2.6f * GameSettings.AddHotScale);
        }

        public static void Init()
        {
            if (ready) return;
            ready = true;

            Alpha = new Material(Resources.Load<Shader>("Shaders/RenroviaAlpha")) { name = "Renrovia Alpha" };
            Add = new Material(Resources.Load<Shader>("Shaders/RenroviaAdditive")) { name = "Renrovia Add" };
            Add.SetFloat("_Intensity", 1.35f * GameSettings.AddScale);
            // Copying Add carries over its shader and intensity, which the next line replaces with
            // the hotter value.
            AddHot = new Material(Add) { name = "Renrovia Add Hot" };
            AddHot.SetFloat("_Intensity", 2.6f * GameSettings.AddHotScale);
            Backdrop = new Material(Resources.Load<Shader>("Shaders/RenroviaBackdrop")) { name = "Renrovia Backdrop" };
            Glass = new Material(Resources.Load<Shader>("Shaders/RenroviaGlass")) { name = "Renrovia Glass" };

            // Backdrop noise texture (single channel).
            var noise = new Texture2D(256, 256, TextureFormat.R8, false, true) { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear, name = "Renrovia noise" };
            // The fixed seed gives the same noise bytes on every run.
            var rng = new System.Random(1234);
            // One byte per texel matches R8 at 256×256; LoadRawTextureData needs the array size to
            // fit the format exactly.
            var bytes = new byte[256 * 256];
            rng.NextBytes(bytes);
            noise.LoadRawTextureData(bytes);
            // Uploads without mipmaps and drops the CPU copy, so the texture can no longer be read
            // from script.
            noise.Apply(false, true);
            Backdrop.SetTexture("_Noise", noise);
            PostShader = Resources.Load<Shader>("Shaders/RenroviaPost");

            // Opaque everywhere: 8 pixels at 8 pixels per unit make a one-unit white square.
            Px = MakeSprite(Tex(8, 8, (u, v) => 1f, false), 8, Vector4.zero);
            Glow = MakeSprite(Tex(128, 128, (u, v) =>
            {
                // d is 0 at the centre, 1 at the middle of each edge and about 1.41 in the
                // corners, so corners fall outside.
                float d = Vector2.Distance(new Vector2(u, v), new Vector2(.5f, .5f)) * 2f;
                float a = Mathf.Clamp01(1 - d);
                // At the centre a = 1 gives 1; at d = .5, a = .5 gives .25 × .8 = .2, a soft
                // falloff.
                return a * a * (.6f + .4f * a);
            }), 128, Vector4.zero);
            Disc = MakeSprite(Tex(128, 128, (u, v) =>
            {
                float d = Vector2.Distance(new Vector2(u, v), new Vector2(.5f, .5f)) * 2f;
                // The ×40 makes a hard edge: alpha is full up to d = .975 and zero from d = 1.
                return Mathf.Clamp01((1 - d) * 40f);
            }), 128, Vector4.zero);
            RingSprite = MakeSprite(Tex(128, 128, (u, v) =>
            {
                float d = Vector2.Distance(new Vector2(u, v), new Vector2(.5f, .5f)) * 2f;
                // A band centred at d = .88: full alpha where |d − .88| ≤ .065, fading to zero at
                // .79 and .97.
                return Mathf.Clamp01((.09f - Mathf.Abs(d - .88f)) * 40f);
            }), 128, Vector4.zero);
            RingThin = MakeSprite(Tex(128, 128, (u, v) =>
            {
                float d = Vector2.Distance(new Vector2(u, v), new Vector2(.5f, .5f)) * 2f;
                // Narrower band at d = .93, with full alpha only within about .018 of the centre
                // line.
                return Mathf.Clamp01((.035f - Mathf.Abs(d - .93f)) * 60f);
            }), 128, Vector4.zero);
            SpotifyArcs = MakeSprite(Tex(128, 128, (u, v) =>
            {
                float x = (u - .5f) * 2f, y = (v - .5f) * 2f;
                float a = 0f;
                for (int i = 0; i < 3; i++)
                {
                    // Three stacked arcs, each lower, shorter and thinner than the last. The first
                    // runs at y = .4 with half-thickness .1 and half-length .74; the third runs at
                    // y = −.18 with half-thickness .07 and half-length .5.
                    float baseY = .4f - i * .29f;
                    float len = .74f - i * .12f;
                    float half = (.2f - i * .03f) * .5f;
                    float xx = x + .03f * i;
                    // A downward parabola with a slight tilt, shifted right by .03 per arc.
                    float cy = baseY - .42f * xx * xx + .05f * xx;
                    float bar = Mathf.Clamp01((half - Mathf.Abs(y - cy)) * 50f);
                    float cap = Mathf.Clamp01((len - Mathf.Abs(xx)) * 30f);
                    // Max rather than sum keeps overlapping arcs at full alpha instead of
                    // exceeding it.
                    a = Mathf.Max(a, bar * cap);
                }
                return a;
            }), 128, Vector4.zero);
            InstagramGlyph = MakeSprite(Tex(128, 128, (u, v) =>
            {
                float x = (u - .5f) * 2f, y = (v - .5f) * 2f;
                // rounded square, stroke ~6%
                float dxh = Mathf.Max(Mathf.Abs(x) - .52f, 0), dyv = Mathf.Max(Mathf.Abs(y) - .52f, 0);
                // Signed distance to a rounded square with half-size .52 and corner radius .3, so
                // the outer edge sits at .82 from the centre.
                float sq = Mathf.Sqrt(dxh * dxh + dyv * dyv) + Mathf.Min(Mathf.Max(Mathf.Abs(x) - .52f, Mathf.Abs(y) - .52f), 0) - .3f;
                // Shifting by .065 places the stroke just inside that edge, spanning sq from −.13
                // to 0.
                float squareStroke = Mathf.Clamp01((.065f - Mathf.Abs(sq + .065f)) * 60f);
                // lens ring + dot
                float d = Mathf.Sqrt(x * x + y * y);
                float lens = Mathf.Max(squareStroke, Mathf.Clamp01((.065f - Mathf.Abs(d - .36f)) * 60f));
                // A solid dot of radius .08 centred at (.45, .45), in the upper-right quadrant.
                float dot = Mathf.Clamp01((.08f - Mathf.Sqrt((x - .45f) * (x - .45f) + (y - .45f) * (y - .45f))) * 60f);
                return Mathf.Max(lens, dot);
            }), 128, Vector4.zero);
            Outline = MakeSprite(Tex(32, 32, (u, v) =>
            {
                // Each x is a pixel centre plus a half, running from .5 to 31.5.
                float x = u * 32, y = v * 32;
                float d = Mathf.Min(Mathf.Min(x, 32 - x), Mathf.Min(y, 32 - y));
                // Full alpha up to 2.2 pixels from the border, zero from 3.2, giving a frame about
                // three pixels wide. The 8-pixel slice border keeps that frame unstretched when
                // Sliced resizes it.
                return Mathf.Clamp01(3.2f - d);
            }, false), 56, new Vector4(8, 8, 8, 8));
            GlowRect = MakeSprite(Tex(64, 64, (u, v) =>
            {
                float x = u * 64, y = v * 64;
                // The distance into a 24-pixel falloff margin, so the central 16×16 pixels stay
                // fully opaque.
                float dx = Mathf.Max(0, 24 - Mathf.Min(x, 64 - x));
                float dy = Mathf.Max(0, 24 - Mathf.Min(y, 64 - y));
                float d = Mathf.Sqrt(dx * dx + dy * dy) / 24f;
                float a = Mathf.Clamp01(1 - d);
                return a * a;
            }), 64, new Vector4(26, 26, 26, 26));
            GridTile = MakeSprite(Tex(32, 32, (u, v) =>
            {
                float x = u * 32, y = v * 32;
                float edge = Mathf.Min(Mathf.Min(x, 32 - x), Mathf.Min(y, 32 - y));
                // Only the outermost pixel row and column pass (edge .5 gives .7 alpha), so two
                // adjacent tiles draw a two-pixel line.
                float line = Mathf.Clamp01(1.2f - edge);
                // Only pixel centres 15.5 and 16.5 satisfy the test, giving a 2×2 dot at half
                // alpha.
                float dot = (Mathf.Abs(x - 16) < 1.5f && Mathf.Abs(y - 16) < 1.5f) ? .5f : 0;
                return Mathf.Max(line, dot);
            }, false), 64, Vector4.zero);
            Saw = MakeSprite(Tex(192, 192, (u, v) =>
            {
                var p = new Vector2(u - .5f, v - .5f) * 2f;
                float r = p.magnitude;
                // ang runs 0..1 around the circle; saw rises from 0 to 1 across each of the 12
                // teeth, pushing the rim from r = .8 out to .98.
                float ang = Mathf.Atan2(p.y, p.x) / (Mathf.PI * 2) + .5f;
                float teeth = 12f;
                float saw = ang * teeth % 1f;
                float tooth = Mathf.Clamp01((.8f + .18f * saw - r) * 60f);
                // Cuts a hole below r = .22.
                float hub = Mathf.Clamp01((r - .22f) * 60f);
                // Darkens a band around r = .55 by up to 75% instead of cutting it out.
                float ring = 1 - Mathf.Clamp01((.05f - Mathf.Abs(r - .55f)) * 50f) * .75f;
                return tooth * hub * ring;
            }), 192, Vector4.zero);
            Diamond = MakeSprite(Tex(64, 64, (u, v) =>
            {
                // L1 distance, whose level sets are diamonds; the edge sits at .48.
                float d = Mathf.Abs(u - .5f) + Mathf.Abs(v - .5f);
                return Mathf.Clamp01((.48f - d) * 50f);
            }), 64, Vector4.zero);
            Chevron = MakeSprite(Tex(96, 96, (u, v) =>
            {
                // arrow pointing right
                float d = Mathf.Abs(v - .5f);
                // The stroke's centre moves left as the row leaves the middle: .72 at v = .5 and
                // about .31 at the tips.
                float edge = .72f - d * .9f;
                return Mathf.Clamp01((.11f - Mathf.Abs(u - edge)) * 50f) * Mathf.Clamp01((.46f - d) * 50f);
            }), 96, Vector4.zero);
            Coin = MakeSprite(Tex(128, 128, (u, v) =>
            {
                float d = Vector2.Distance(new Vector2(u, v), new Vector2(.5f, .5f)) * 2f;
                // Solid disc out to d = .95.
                float ring = Mathf.Clamp01((.95f - d) * 40f);
                // A groove at d = .74 is dimmed by 60%.
                float inner = 1 - Mathf.Clamp01((.04f - Mathf.Abs(d - .74f)) * 40f) * .6f;
                // diamond emblem
                float m = Mathf.Abs(u - .5f) + Mathf.Abs(v - .5f);
                // The diamond emblem is dimmed by 45% rather than removed.
                float e = 1 - Mathf.Clamp01((.24f - m) * 40f) * .45f;
                return ring * inner * e;
            }), 128, Vector4.zero);
            Beam = MakeSprite(Tex(64, 64, (u, v) =>
            {
                // The falloff is horizontal only, so the sprite can be stretched vertically into a
                // beam.
                float d = Mathf.Abs(u - .5f) * 2;
                float a = Mathf.Clamp01(1 - d);
                return a * a;
            }), 64, Vector4.zero);
            Triangle = MakeSprite(Tex(96, 96, (u, v) =>
            {
                // upright triangular point
                float half = (1 - v) * .5f;
                // The half-width shrinks from .5 at v = 0 to 0 at v = 1; the v factors trim the
                // bottom row and the tip.
                return Mathf.Clamp01((half - Mathf.Abs(u - .5f)) * 80f) * Mathf.Clamp01(v * 80f) * Mathf.Clamp01((.98f - v) * 80f);
            }), 96, Vector4.zero);
            HollowSquare = MakeSprite(Tex(128, 128, (u, v) =>
            {
                float dx = Mathf.Abs(u - .5f), dy = Mathf.Abs(v - .5f);
                float box = Mathf.Max(dx, dy);
                // An outline of the max-norm square at .45 with half-width .03.
                return Mathf.Clamp01((.03f - Mathf.Abs(box - .45f)) * 60f);
            }), 128, Vector4.zero);
            HollowTriangle = MakeSprite(Tex(128, 128, (u, v) =>
            {
                var p = new Vector2(u - .5f, v - .38f);
                float k = Mathf.Sqrt(3f);
                // Folds x by symmetry and shifts y, so that one edge test covers the triangle,
                // whose side is 2 × .42.
                p.x = Mathf.Abs(p.x) - .42f; p.y = p.y + .42f / k;
                // Points past the slanted edge are reflected onto it.
                if (p.x + k * p.y > 0) p = new Vector2(p.x - k * p.y, -k * p.x - p.y) / 2f;
                p.x -= Mathf.Clamp(p.x, -.84f, 0f);
                // Distance to the clamped edge point, with the sign taken from the side; the
                // return keeps only a thin stroke around zero.
                float sd = -p.magnitude * Mathf.Sign(p.y);
                return Mathf.Clamp01((.025f - Mathf.Abs(sd)) * 60f);
            }), 128, Vector4.zero);

            BuildParticleAtlas();
        }

        // 8 cells of 64x64 in a 512x64 texture: glint, burst, spark, root, cross, pip, shard, confetti
        static void BuildParticleAtlas()
        {
            // Mipmapped, so small particles sample softer levels.
            var tex = new Texture2D(AtlasCells * 64, 64, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "Particle atlas" };
            var pixels = new Color32[AtlasCells * 64 * 64];
            for (int c = 0; c < AtlasCells; c++)
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 64; x++)
                    {
                        // Samples at pixel centres, as Tex does.
                        float u = (x + .5f) / 64, v = (y + .5f) / 64;
                        float r = Vector2.Distance(new Vector2(u, v), new Vector2(.5f, .5f)) * 2f;
                        float a;
                        switch (c)
                        {
                            case 0: { float g = Mathf.Clamp01(1 - r); a = g * g; break; } // soft dot
                            case 1: a = Mathf.Clamp01((.9f - r) * 12f); break;            // hard dot
                            case 2: a = Mathf.Clamp01((.42f - Mathf.Max(Mathf.Abs(u - .5f), Mathf.Abs(v - .5f))) * 40f); break; // square spark
                            case 3: a = Mathf.Clamp01((.07f - Mathf.Abs(r - .86f)) * 30f); break; // root ring
                            case 4: a = Mathf.Clamp01((.46f - (Mathf.Abs(u - .5f) + Mathf.Abs(v - .5f))) * 30f); break; // diamond
                            case 5: // vertical rounded pip
                                {
                                    // Horizontal falloff reaches zero at the cell edges; vertical
                                    // falloff reaches zero at |v − .5| = 1/6 and is squared,
                                    // giving a short, tall pip.
                                    float horiz = Mathf.Clamp01(1 - Mathf.Abs(u - .5f) * 2), vert = Mathf.Clamp01(1 - Mathf.Abs(v - .5f) * 6);
                                    a = horiz * vert * vert;
                                    break;
                                }
                            case 6: a = Mathf.Clamp01(((1 - v) * .5f - Mathf.Abs(u - .5f)) * 40f) * Mathf.Clamp01(v * 40f) * Mathf.Clamp01((.95f - v) * 40f); break; // point
                            default: // small plus
                                {
                                    float dx = Mathf.Abs(u - .5f), dy = Mathf.Abs(v - .5f);
                                    // The min term keeps the arms thin and the max term makes them
                                    // long; the squared hub fills the centre.
                                    float arms = Mathf.Clamp01(1 - (Mathf.Min(dx, dy) * 14f + Mathf.Max(dx, dy) * 2)), hub = Mathf.Clamp01(1 - r * 2.5f);
                                    a = Mathf.Max(arms, hub * hub); break;
                                }
                        }
                        // Row-major over the full 512-pixel width: cell 2, x = 3, y = 1 lands at
                        // 512 + 128 + 3 = 643.
                        pixels[y * (AtlasCells * 64) + c * 64 + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(a) * 255));
                    }
            tex.SetPixels32(pixels);
            // Generates the mipmaps from level 0 and drops the CPU copy.
            tex.Apply(true, true);
            ParticleAtlas = tex;
        }

        public static Texture2D Tex(int w, int h, Func<float, float, float> alpha, bool mips = true)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, mips) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Pixel-centre sampling keeps u inside (0, 1): for w = 8 it runs from .0625 to
                    // .9375. The result is clamped, so alpha functions may return values outside
                    // that range.
                    float a = Mathf.Clamp01(alpha((x + .5f) / w, (y + .5f) / h));
                    // The cast truncates, so .999 becomes 254; white RGB lets the renderer colour
                    // tint the shape.
                    px[y * w + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            t.SetPixels32(px);
            // The mip flag matches the constructor's; the texture becomes unreadable from script
            // afterwards.
            t.Apply(mips, true);
            return t;
        }

        public static Sprite MakeSprite(Texture2D tex, float pixelsPerUnit, Vector4 border)
        {
            // Uses the whole texture with a centred pivot and a FullRect mesh, which the Sliced
            // and Tiled draw modes below work with; border is used only by sliced drawing.
            return UnityEngine.Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(.5f, .5f), pixelsPerUnit, 0, SpriteMeshType.FullRect, border);
        }

        public static SpriteRenderer Sprite(Transform parent, string name, Sprite sprite, Material material, int order, Color color)
        {
            var go = new GameObject(name);
            // Passing false keeps the child's local position at the parent's origin.
            go.transform.SetParent(parent, false);
            var s = go.AddComponent<SpriteRenderer>();
            s.sprite = sprite;
            // Shared, so every renderer uses the same material and picks up ApplyGlow changes.
            s.sharedMaterial = material;
            s.sortingOrder = order;
            s.color = color;
            return s;
        }

        public static SpriteRenderer Sliced(Transform parent, string name, Sprite sprite, Material material, int order, Color color, Vector2 size)
        {
            var r = Sprite(parent, name, sprite, material, order, color);
            // Relies on the sprite's border, which only Outline and GlowRect define here.
            r.drawMode = SpriteDrawMode.Sliced;
            r.size = size;
            return r;
        }

        public static SpriteRenderer Tiled(Transform parent, string name, Sprite sprite, Material material, int order, Color color, Vector2 size)
        {
            var r = Sprite(parent, name, sprite, material, order, color);
            r.drawMode = SpriteDrawMode.Tiled;
            r.tileMode = SpriteTileMode.Continuous;
            r.size = size;
            return r;
        }

        public static Color Hex(string hex)
        {
            // Adds a missing '#', so "ff8800" and "#ff8800" parse the same; the success flag is
            // discarded.
            ColorUtility.TryParseHtmlString(hex.StartsWith("#") ? hex : "#" + hex, out var c);
            return c;
        }

        /// <summary>
        /// Color is a struct, so the caller's value is left unchanged.
        /// </summary>
        public static Color WithA(this Color c, float a) { c.a = a; return c; }

        /// <summary>
        /// At t = .5 this gives 1 − .125 = .875.
        /// </summary>
        public static float EaseOutCubic(float t) { t = Mathf.Clamp01(t); float i = 1 - t; return 1 - i * i * i; }
        public static float EaseOutBack(float t)
        {
            t = Mathf.Clamp01(t);
            const float s = 1.70158f;
            float i = t - 1;
            // Starts at 0, ends at 1 and overshoots in between: t = .6 gives about 1.099.
            return 1 + (s + 1) * i * i * i + s * i * i;
        }
        public static float EaseOutElastic(float t)
        {
            t = Mathf.Clamp01(t);
            // Returns the endpoints exactly; in between the value swings around 1 with shrinking
            // amplitude, so t = .1 gives .5 × sin(π/6) + 1 = 1.25.
            if (t <= 0 || t >= 1) return t;
            return Mathf.Pow(2, -10 * t) * Mathf.Sin((t * 10f - .75f) * 2 * Mathf.PI / 3f) + 1;
        }
    }
}
