using System;
using UnityEngine;

namespace Renrovia
{
    // One stretch of a song (bars are 0-based, endBar exclusive), read from a song map.
    [Serializable]
    public sealed class SectionData
    {
        public string name;
        public int startBar, endBar;
        public string style;               // LevelGen style name: intro, verse, build, drop, ...
        public string pattern;             // authored gate pattern, "" = rolled
        public int tier = -1;              // 0..3 = LevelGen.TierSpeeds speed; -1 = the style's own
        public float energy;               // section intensity 0..1 (0 = unknown)
    }

    /// <summary>
    /// A song's beat map: tempo, sections, level plan and per-sixteenth bands, read from a JSON
    /// TextAsset. Bar 0, beat 0 and sixteenth 0 sit at <c>offset</c>; a bar has four beats. Only
    /// Load touches the engine, so the rest is safe on worker threads.
    /// </summary>
    [Serializable]
    public sealed class SongMap
    {
        public string title;
        public string levelId;             // catalog id of the A side; null for custom songs
        public double bpm;
        public double offset;              // song time (s) of bar 0
        public double duration;            // song length (s)
        public bool keyKnown;
        public int keyShift;               // semitones that move the tonal effects into the song's key
        public SectionData[] sections;     // in bar order, contiguous from bar 0
        public LevelPlanData plan;         // null or version 0 = the built-in BIT RUSH plan
        // One value 0..1 per sixteenth from offset; any of them may be missing.
        public float[] energy, kick, snare, hat, low, pitch, sustain;

        /// <summary>Remix salt, written by LevelGen.Build on every build.</summary>
        [NonSerialized] public int patternSalt;

        /// <summary>Seconds per beat.</summary>
        public double Beat => 60.0 / bpm;
        public double Bar => Beat * 4.0;
        public double Sixteenth => Beat / 4.0;

        /// <summary>Beats since offset; fractional, negative before it.</summary>
        public double ToBeat(double t) => (t - offset) / Beat;
        /// <summary>Bars since offset; fractional, negative before it.</summary>
        public double ToBar(double t) => (t - offset) / Bar;
        public double BeatTime(double beat) => offset + beat * Beat;
        public double BarTime(double bar) => offset + bar * Bar;
        /// <summary>Sixteenth index holding time t; negative before offset.</summary>
        public int SixteenthAt(double t) => (int)Math.Floor((t - offset) / Sixteenth);

        /// <summary>
        /// Band levels at sixteenth i; 0 outside the data or with no data.
        /// </summary>
        public float Kick16(int i) => At(kick, i);
        public float Snare16(int i) => At(snare, i);
        public float Hat16(int i) => At(hat, i);
        public float Energy16(int i) => At(energy, i);
        static float At(float[] a, int i) => a != null && i >= 0 && i < a.Length ? a[i] : 0f;

        /// <summary>
        /// Index of the section holding the bar: the last one starting at or before it, so a bar
        /// before the first section gives 0 and one past the last gives the last.
        /// </summary>
        public int SectionIndexAtBar(double bar)
        {
            int i = sections.Length - 1;
            while (i > 0 && sections[i].startBar > bar) i--;
            return i;
        }

        public SectionData SectionAtBar(double bar) => sections[SectionIndexAtBar(bar)];

        /// <summary>Song time (s) at which the music ends.</summary>
        public double MusicEnd() => duration;

        /// <summary>
        /// Reads the map at a Resources path (no extension); a fresh instance on every call, null
        /// when there is no such resource.
        /// </summary>
        public static SongMap Load(string path)
        {
            var ta = Resources.Load<TextAsset>(path);
            return ta != null ? JsonUtility.FromJson<SongMap>(ta.text) : null;
        }
    }
}
