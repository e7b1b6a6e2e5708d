using UnityEngine;

namespace Renrovia
{
    // Player accessibility + performance settings. Persisted to PlayerPrefs
    // (with fallback defaults spelled out here).
    public static class GameSettings
    {
        private const string PrefReducedFlashes = "Renrovia.ReducedFlashes";
        private const string PrefReducedMotion = "Renrovia.ReducedMotion";
        private const string PrefHazards = "Renrovia.HazardContrast";
        private const string PrefGameSounds = "Renrovia.GameSounds";
        private const string PrefGlow = "Renrovia.Glow";

        private static bool loaded;
        private static bool reducedFlashes;
        private static bool reducedMotion;
        private static bool highContrastHazards;
        private static bool gameSounds;
        // 0 = FULL (max GPU), 1 = SOFT, 2 = LOW. Default SOFT.
        private static int glow = 1;

        private static void Ensure()
        {
            if (loaded) return;
            // If PlayerPrefs throws, loaded is reset so the next access tries again; until then,
            // the fields keep their defaults.
            loaded = true; // latch early so a getter can never recurse
            try
            {
                reducedFlashes = PlayerPrefs.GetInt(PrefReducedFlashes, 0) != 0;
                reducedMotion = PlayerPrefs.GetInt(PrefReducedMotion, 0) != 0;
                highContrastHazards = PlayerPrefs.GetInt(PrefHazards, 0) != 0;
                gameSounds = PlayerPrefs.GetInt(PrefGameSounds, 0) != 0;
                // Clamping here covers stored values outside 0..2.
                glow = Mathf.Clamp(PlayerPrefs.GetInt(PrefGlow, 1), 0, 2);
            }
            catch (System.Exception) { loaded = false; }
        }

        public static bool ReducedFlashes
        {
            get { Ensure(); return reducedFlashes; }
            // Setters write PlayerPrefs but never call PlayerPrefs.Save, so values are written to
            // disk only when Unity saves on its own.
            set { Ensure(); reducedFlashes = value; PlayerPrefs.SetInt(PrefReducedFlashes, value ? 1 : 0); }
        }

        public static bool ReducedMotion
        {
            get { Ensure(); return reducedMotion; }
            set { Ensure(); reducedMotion = value; PlayerPrefs.SetInt(PrefReducedMotion, value ? 1 : 0); }
        }

        public static bool HighContrastHazards
        {
            get { Ensure(); return highContrastHazards; }
            set { Ensure(); highContrastHazards = value; PlayerPrefs.SetInt(PrefHazards, value ? 1 : 0); }
        }

        // FX amount (0-1) scaled down when REDUCED FLASHES is on.
        public static float FlashScale { get { return ReducedFlashes ? 0.30f : 1f; } }

        // Focal flares: REDUCED FLASHES trims their amount hard.
        public static float FlareScale { get { return ReducedFlashes ? 0.45f : 1f; } }

        // Shockwave rings: REDUCED FLASHES dims every ring so it stays
        // readable but never strobes.
        public static float RingScale { get { return ReducedFlashes ? 0.70f : 1f; } }

        // Bloom/aberration amount (0-1) when chromatic effects are on;
        // quartered under either accessibility mode.
        public static float ChromaScale { get { return (ReducedFlashes || ReducedMotion) ? 0.25f : 1f; } }

        // Screen shake scale under REDUCED MOTION.
        public static float MotionScale { get { return ReducedMotion ? 0.2f : 1f; } }

        private static readonly Color OrbStd = new Color(0.714f, 1f, 0.243f);       // acid green
        private static readonly Color OrbSafe = new Color(0.25f, 0.85f, 1f);        // blue
        private static readonly Color DangerStd = new Color(1f, 0.165f, 0.235f);    // red
        private static readonly Color DangerSafe = new Color(1f, 0.36f, 0.08f);     // orange

        public static Color OrbColor { get { return HighContrastHazards ? OrbSafe : OrbStd; } }
        public static Color DangerColor { get { return HighContrastHazards ? DangerSafe : DangerStd; } }

        // Warning-safety alert brightness under colorblind mode.
        public static float HazardWarnBoost { get { return HighContrastHazards ? 1.7f : 1f; } }

        public static bool GameSounds
        {
            get { Ensure(); return gameSounds; }
            set { Ensure(); gameSounds = value; PlayerPrefs.SetInt(PrefGameSounds, value ? 1 : 0); }
        }

        // Glow level: 0 FULL, 1 SOFT, 2 LOW. Setting it re-applies the
        // glow theme (Gfx.ApplyGlow).
        public static int Glow
        {
            get { Ensure(); return glow; }
            set
            {
                Ensure();
                // Out-of-range values are clamped, not rejected. Example: setting 5 stores 2
                // (LOW).
                glow = Mathf.Clamp(value, 0, 2);
                PlayerPrefs.SetInt(PrefGlow, glow);
                // ApplyGlow runs after the new value is stored, so it reads the updated scales
                // below.
                Gfx.ApplyGlow();
            }
        }

        // Per-level multipliers consumed by the Gfx glow theme
        // (bloom body => halo, additive FX => particle brightness,
        // additive HOT => hub motes / lens sparkles).
        public static float BloomScale { get { return Glow == 0 ? 1f : (Glow == 1 ? 0.55f : 0.25f); } }
        public static float AddScale { get { return Glow == 0 ? 1f : (Glow == 1 ? 0.8f : 0.62f); } }
        public static float AddHotScale { get { return Glow == 0 ? 1f : (Glow == 1 ? 0.88f : 0.76f); } }

        public static string GlowLabel
        {
            get { return Glow == 0 ? "GLOW  FULL" : (Glow == 1 ? "GLOW  SOFT" : "GLOW  LOW"); }
        }

        public static string GameSoundsLabel
        {
            get { return GameSounds ? "PICKUP SOUNDS  ON" : "PICKUP SOUNDS  OFF"; }
        }

        public static string FlashesLabel
        {
            get { return ReducedFlashes ? "FLASHES  REDUCED" : "FLASHES  FULL"; }
        }

        public static string MotionLabel
        {
            get { return ReducedMotion ? "SCREEN SHAKE  OFF" : "SCREEN SHAKE  ON"; }
        }

        public static string HazardsLabel
        {
            get { return HighContrastHazards ? "HAZARD COLORS  COLORBLIND" : "HAZARD COLORS  STANDARD"; }
        }

        // ------------------------------------------------------------ perf

        private static int deck = -1;

        // The Steam Deck sets SteamDeck=1 for the game process.
        public static bool IsSteamDeck
        {
            get
            {
                // -1 means not checked yet; the environment is read once and cached as 0 or 1.
                if (deck < 0)
                {
                    string v = null;
                    try { v = System.Environment.GetEnvironmentVariable("SteamDeck"); }
                    catch (System.Exception) { }
                    // Only the exact string "1" counts. Null (unset or unreadable) and any other
                    // value count as false.
                    deck = (v == "1") ? 1 : 0;
                }
                return deck == 1;
            }
        }

        // The low-latency display mode ships OFF by default.
        public static bool DefaultLowLatency { get { return false; } }
    }
}
