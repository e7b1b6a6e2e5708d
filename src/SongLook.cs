using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Renrovia
{
    /// <summary>
    /// A song's look: palettes, backdrop scene and weather. Hand-made plans and the BIT RUSH songs
    /// keep the classic look (the built-in backdrop and Palette.ForStyle, as they keep the classic
    /// generator rules); generated songs get colours of their own from their title and a drive,
    /// lanes and weather from their drum and sustain bands.
    /// </summary>
    public sealed class SongLook
    {
        public enum WeatherKind { None, Motes, Embers, Rain, Sparks, Pollen }

        // One look per map instance, so every caller shares it and its lanes texture.
        private static readonly ConditionalWeakTable<SongMap, SongLook> cache
            = new ConditionalWeakTable<SongMap, SongLook>();
        private static readonly SongLook classic = new SongLook(null, false);

        // Lanes texels at most; longer songs put more sixteenths in each texel.
        private const int MaxTexels = 512;

        public readonly bool Classic, Calm;
        public readonly string SceneKeyword;
        /// <summary>One row, a texel per LaneStep sixteenths: kick, snare, hat, sustain in RGBA.</summary>
        public readonly Texture2D Lanes;
        public readonly float LaneTexels, LaneStep;
        public readonly Vector4 SeedVec;
        /// <summary>How much of the beat the kick, backbeat snare, off-beat hats and held notes fill (0..1).</summary>
        public readonly float Pump, Bounce, Stutter, Glide;
        public readonly WeatherKind Weather;
        /// <summary>Gate and glass material: 0 the classic glass, 1 a song look's.</summary>
        public readonly float GateMat;
        private readonly float hue;

        /// <summary>The map's look, made once per map; a null map gets the classic look.</summary>
        public static SongLook For(SongMap map)
        {
            return map == null ? classic : cache.GetValue(map, m => new SongLook(m, true));
        }

        /// <summary>Another song's look for its colours: the shared one if made, else one that is
        /// neither kept nor given a texture.</summary>
        public static SongLook Peek(SongMap map)
        {
            return cache.TryGetValue(map, out var look) ? look : new SongLook(map, false);
        }

        /// <summary>Backdrop heat for a section style: 1 for peaks, 0.1 for quiet stretches.</summary>
        public static float HeatFor(string style)
        {
            switch (style)
            {
                case "drop": case "drop2": case "final": case "final2": return 1f;
                case "build": case "riser": return 0.6f;
                case "verse": case "groove": case "bridge": return 0.3f;
                default: return 0.1f;   // intro, breakdown, outro
            }
        }

        private SongLook(SongMap map, bool lanes)
        {
            // Songs on LevelGen's classic rules keep the classic look.
            Classic = map == null || LevelGen.ClassicRisers(map);
            if (Classic) return;
            Calm = MusicShape.IsCalm(map);

            // FNV-1a of the title, as LevelGen hashes it: the song's hue and backdrop seed.
            uint h = 2166136261u;
            foreach (char ch in map.title ?? "") { h ^= ch; h *= 16777619u; }
            hue = h % 360;
            SeedVec = new Vector4((h & 255) / 255f, (h >> 8 & 255) / 255f, (h >> 16 & 255) / 255f, (h >> 24) / 255f);

            // Hits are the game's > 0.45 (a held note > 0.6), counted where each part sits on the
            // grid: kicks on beats, snares on backbeats, hats off the beat.
            int n = (int)Math.Max(0.0, (map.duration - map.offset) / map.Sixteenth);
            int beats = 0, backs = 0, offs = 0, kicks = 0, snares = 0, hats = 0, held = 0;
            for (int i = 0; i < n; i++)
            {
                if ((i & 3) == 0) { beats++; if (map.Kick16(i) > 0.45f) kicks++; }
                if ((i & 7) == 4) { backs++; if (map.Snare16(i) > 0.45f) snares++; }
                if ((i & 1) == 1) { offs++; if (map.Hat16(i) > 0.45f) hats++; }
                if (Sustain(map, i) > 0.6f) held++;
            }
            Pump = kicks / (float)Math.Max(1, beats);
            Bounce = snares / (float)Math.Max(1, backs);
            Stutter = hats / (float)Math.Max(1, offs);
            Glide = held / (float)Math.Max(1, n);

            // Weather follows the part that leads; calm songs and gentle plays get drifting motes.
            float top = Mathf.Max(Mathf.Max(Pump, Bounce), Mathf.Max(Stutter, Glide));
            Weather = Calm || top < 0.2f ? WeatherKind.Motes
                : top == Pump ? WeatherKind.Embers : top == Bounce ? WeatherKind.Sparks
                : top == Stutter ? WeatherKind.Rain : WeatherKind.Pollen;
            SceneKeyword = "SCENE_" + Weather.ToString().ToUpperInvariant();
            GateMat = 1f;

            if (!lanes) return;
            int step = Math.Max(1, (n + MaxTexels - 1) / MaxTexels), texels = Math.Max(1, (n + step - 1) / step);
            LaneStep = step; LaneTexels = texels;
            var px = new Color32[texels];
            for (int t = 0; t < texels; t++)
            {
                float k = 0, s = 0, ht = 0, su = 0;
                for (int i = t * step; i < t * step + step; i++)
                {
                    k = Mathf.Max(k, map.Kick16(i)); s = Mathf.Max(s, map.Snare16(i));
                    ht = Mathf.Max(ht, map.Hat16(i)); su = Mathf.Max(su, Sustain(map, i));
                }
                px[t] = new Color32(Byte(k), Byte(s), Byte(ht), Byte(su));
            }
            Lanes = new Texture2D(texels, 1, TextureFormat.RGBA32, false, true)
                { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "Renrovia lanes " + map.title };
            Lanes.SetPixels32(px);
            Lanes.Apply(false, true);
        }

        static float Sustain(SongMap map, int i) => map.sustain != null && i < map.sustain.Length ? map.sustain[i] : 0f;
        static byte Byte(float v) => (byte)Mathf.RoundToInt(Mathf.Clamp01(v) * 255f);

        /// <summary>
        /// Palette for a section style. Classic looks use the style palettes; a song look builds
        /// its own in OKLCH around the song's hue, turned further round and lit brighter the
        /// hotter the section, and softer in chroma when the song is calm.
        /// </summary>
        public Palette PaletteFor(string style)
        {
            if (Classic) return Palette.ForStyle(style);
            float heat = HeatFor(style), c = Calm ? 0.6f : 1f, hh = hue + heat * 60f;
            var p = new Palette
            {
                Top = Palette.Oklch(0.16f, 0.05f * c, hh),
                Bottom = Palette.Oklch(0.26f + 0.08f * heat, 0.1f * c, hh + 25f),
                Primary = Palette.Oklch(0.86f, (0.12f + 0.08f * heat) * c, hh - 80f),
                Secondary = Palette.Oklch(0.82f, 0.17f * c, hh + 60f),
                Grid = Palette.Oklch(0.8f, 0.14f * c, hh - 80f),
            };
            // Block as Palette.Make derives it from Top.
            p.Block = Color.Lerp(p.Top, Color.black, 0.55f);
            return p;
        }

        public override string ToString()
        {
            if (Classic) return "classic";
            return $"{SceneKeyword} hue {hue:F0}, pump {Pump:F2} bounce {Bounce:F2} stutter {Stutter:F2} glide {Glide:F2}"
                + (Calm ? ", calm" : "") + $", lanes {LaneTexels:F0}x{LaneStep:F0}";
        }
    }
}
