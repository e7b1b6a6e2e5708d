using UnityEngine;

namespace Renrovia
{
    /// <summary>
    /// Theme colors. The hexes are sRGB renderings of OKLCH swatches.
    ///
    /// OKLCH -> OKLab -> linear sRGB -> gamma. <c>Oklch()</c> builds a color
    /// from perceptual coordinates directly, binary-searching chroma down to
    /// fit gamut at fixed L and hue.
    /// </summary>
    public struct Palette
    {
        public Color Top;        // background top
        public Color Bottom;     // background bottom
        public Color Primary;    // run trail, doves, music UI
        public Color Secondary;  // rings, portals, accents
        public Color Grid;       // grid flood, combo ticks
        public Color Block;      // solid terrain (darker Top)

        // Block is derived from the background top, so palettes only list five colors.
        public static Palette Make(string top, string bottom, string primary, string secondary, string grid)
        {
            Palette p = new Palette
            {
                Top = Gfx.Hex(top), Bottom = Gfx.Hex(bottom),
                Primary = Gfx.Hex(primary), Secondary = Gfx.Hex(secondary),
                Grid = Gfx.Hex(grid),
            };
            // Block is 45% of Top toward black, e.g. Top (0.2, 0.1, 0.4) gives Block (0.09, 0.045,
            // 0.18); alpha is lerped too.
            p.Block = Color.Lerp(p.Top, Color.black, 0.55f);
            return p;
        }

        /// <summary>
        /// Channel-by-channel blend of every color in the two palettes.
        /// </summary>
        public static Palette Lerp(Palette a, Palette b, float t)
        {
            return new Palette
            {
                Top = Color.Lerp(a.Top, b.Top, t),
                Bottom = Color.Lerp(a.Bottom, b.Bottom, t),
                Primary = Color.Lerp(a.Primary, b.Primary, t),
                Secondary = Color.Lerp(a.Secondary, b.Secondary, t),
                Grid = Color.Lerp(a.Grid, b.Grid, t),
                Block = Color.Lerp(a.Block, b.Block, t),
            };
        }

        // ---- OKLCH construction ----

        /// <summary>
        /// Builds an sRGB color from Oklab L/C/h. If the requested chroma is
        /// outside the sRGB gamut at that L/h, chroma is reduced (preserve
        /// lightness and hue; chroma is the free variable). Binary search over chroma.
        /// </summary>
        public static Color Oklch(float l, float c, float hDeg)
        {
            float hr = hDeg * Mathf.Deg2Rad;
            float ca = Mathf.Cos(hr), sb = Mathf.Sin(hr);
            Color c1;
            // Fast path: the requested chroma already fits, so no search is run and c is used as
            // given.
            if (OklabToSrgb(l, c * ca, c * sb, out c1)) return c1;
            // Chroma 0 lies on the gray axis; lo always stays a fitting chroma and hi one that
            // does not.
            float lo = 0f, hi = c;
            // Twelve halvings narrow the gap to c/4096, e.g. under 0.0001 for c = 0.37.
            for (int i = 0; i < 12; ++i)
            {
                float m = 0.5f * (lo + hi);
                Color cm;
                if (OklabToSrgb(l, m * ca, m * sb, out cm)) lo = m; else hi = m;
            }
            // Rebuilds from lo, the largest chroma known to fit; c1 was overwritten by the failed
            // first try.
            OklabToSrgb(l, lo * ca, lo * sb, out c1);
            return c1;
        }

        // Oklab -> linear sRGB -> gamma, with an in-gamut flag. Channels are
        // clamped before gamma; the flag allows a small tolerance.
        static bool OklabToSrgb(float L, float a, float b, out Color col)
        {
            // Oklab to cube-rooted LMS; the cube on the next line undoes the root before the
            // linear sRGB matrix.
            float l_ = L + 0.3963377774f * a + 0.2158037573f * b;
            float m_ = L - 0.1055613458f * a - 0.0638541728f * b;
            float s_ = L - 0.0894841775f * a - 1.2914855480f * b;
            float l3 = l_ * l_ * l_, m3 = m_ * m_ * m_, s3 = s_ * s_ * s_;
            float r = +4.0767416621f * l3 - 3.3077115913f * m3 + 0.2309699292f * s3;
            float g = -1.2684380046f * l3 + 2.6097574011f * m3 - 0.3413193965f * s3;
            float bl = -0.0041960863f * l3 - 0.7034186147f * m3 + 1.7076147010f * s3;
            // The 1e-4 tolerance keeps float noise from rejecting colors on the gamut boundary.
            bool inGamut = r >= -1e-4f && r <= 1.0001f && g >= -1e-4f && g <= 1.0001f && bl >= -1e-4f && bl <= 1.0001f;
            col = new Color(Gamma(r), Gamma(g), Gamma(bl), 1f);
            return inGamut;
        }

        static float Gamma(float x)
        {
            // Clamping first keeps Pow off negative inputs, so an out-of-gamut color still yields
            // a valid Color.
            x = Mathf.Clamp01(x);
            // Standard sRGB transfer: linear segment below 0.0031308, power 1/2.4 curve above it.
            return x <= 0.0031308f ? 12.92f * x : 1.055f * Mathf.Pow(x, 1f / 2.4f) - 0.055f;
        }

        /// <summary>Resolves a level style to its palette; unknown styles fall back to intro.</summary>
        public static Palette ForStyle(string style)
        {
            // Each call parses hex and builds a new palette; the default repeats intro so unknown
            // or null styles look the same.
            switch (style)
            {
                case "intro":    return Make("0b0a24", "1d1450", "3ef2ff", "ff4fd8", "3ef2ff");
                case "verse":    return Make("06142a", "0f3b52", "5cffb0", "3ef2ff", "2bd9ff");
                case "drop":     return Make("12041c", "3a0a3e", "ff4fb0", "ffd23e", "ff5fc8");
                case "breakdown":return Make("070a26", "241a5e", "9d7bff", "6ff7ff", "8f7bff");
                case "build":    return Make("1a0a06", "4a2108", "ffa23d", "ffe066", "ff8a3d");
                case "groove":   return Make("031618", "07463f", "2affd5", "5c8cff", "2affd5");
                case "drop2":    return Make("14031a", "45064f", "ff2fd1", "3ef2ff", "ff2fd1");
                case "bridge":   return Make("04140a", "0c3a24", "7dff6b", "b18cff", "6bff8a");
                case "riser":    return Make("1c1c2e", "4a4a6e", "ffffff", "ffd23e", "dfe6ff");
                case "final":    return Make("10041a", "3c0a40", "00f0ff", "ffd23e", "00d8ff");
                case "final2":   return Make("120a02", "3e2a05", "ffd23e", "ff3dff", "ffb03e");
                case "outro":    return Make("0c0a20", "3a2350", "ffb3d9", "8ae8ff", "ff9ccc");
                default:         return Make("0b0a24", "1d1450", "3ef2ff", "ff4fd8", "3ef2ff");
            }
        }
    }
}
