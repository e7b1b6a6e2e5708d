using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
#if UNITY_IOS || UNITY_VISIONOS
using UnityEngine.iOS;
#endif

namespace Renrovia
{
    /// <summary>
    /// Renrovia's whole client: title card, song select, the flight, pause, death, results.
    /// </summary>
    public sealed partial class RenroviaGame : MonoBehaviour
    {
        // ───────────────────────────── constants ─────────────────────────────
        public const string SceneName = "Renrovia";

        private const int Seed = 20261113;
        private const string PrefLevel = "Renrovia.Level";
        private LevelEntry levelEntry;
        List<LevelEntry> songList;
        private const string SongItemPrefix = "ALL SONGS";
        private const string PrefAttempts = "Renrovia.Attempts";
        private const string PrefOffset = "Renrovia.AvOffsetMs";
        private const string PrefRumble = "Renrovia.Rumble";
        private const string PrefMusic = "Renrovia.MusicVol";
        private const string PrefLowLatency = "Renrovia.LowLatency.v2";
        bool showFps;
        float fpsAcc;
        int fpsN;
        private const string PrefSfx = "Renrovia.SfxVol";
        bool optionsOpen;
        int optSel;
        static readonly string[] OptionKeys = { "music", "effects", "pickups", "sync", "rumble", "display", "glow",
            "latency", "fps", "flashes", "shake", "hazards", "journey", "back" };

        // ───────────────────────────── systems ─────────────────────────────
        PostFX post;
        Sound snd;
        SongMap map;
        WorldView world;
        DoveAvatar dove;
        Flock flock;
        Hud hud;
        Fx fx;
        SongSelect songSelect;
        ResultsScreen results;
        TextPage page;
        HowToPlay howTo;
        Toast toast;
        ClearInfo lastClear;
        bool resultsShown;

        State state;
        State pausedFrom;
        bool booted;
        bool practice;

        // ───────────────────────────── cards & plumage ─────────────────────────────
        bool cardsOpen;
        int cardsSel;
        int cardsLayoutAtOpen;
        static bool levelStale;
        private const string PrefPlumage = "Renrovia.Plumage";
        static bool plumageLoaded;
        static string plumageId;
        static Color plumageA;
        static Color plumageB;

        // ───────────────────────────── echo & trail ─────────────────────────────
        bool lastHeldRec;
        RunSim echoSim;
        List<int> echoInput;
        int echoPtr;
        bool echoOn;
        DoveAvatar[] echoDoves;
        bool echoHeld;
        float ribbonTimer;
        bool tailOn;
        bool inGlide;
        bool glideClean;

        // ───────────────────────────── party ─────────────────────────────
        bool partyRun;
        bool partyOpen;
        int partySel;
        bool[] pShared;
        bool[] pTeamMissed;
        bool[] pDisplay;
        int pTeamCombo;
        int pTeamNotes;
        int pTeamBest;
        int pCoinMask;
        int pHarmonyCount;
        string[] partyLines;
        bool partySeriesOver;
        static readonly int[] BotJitters = { 2, 4, 6, 8 };
        static readonly Dictionary<string, List<float>> practiceDeaths = new Dictionary<string, List<float>>();

        // ───────────────────────────── run data ─────────────────────────────
        int attempt;
        int totalAttempts;
        float best;
        float bestPractice;
        int coinMask;
        int completed;
        bool pendingTap;

        // ───────────────────────────── timing & feel ─────────────────────────────
        float clock;
        float stateTime;
        Palette pal;
        Palette palTarget;
        float kick;
        float beatPulse;
        float energy;
        float shake;
        float zoomPunch;
        float flash;
        float chroma;
        float camY;
        double lastT;
        double frozenT;
        int lastCheckpoint = -1;
        int menuSel;
        int pauseSel;
        float deathPercent;
        bool newBest;
        float sparkleTimer;
        float dustTimer;
        float speedTimer;
        bool goShown;
        int runStartStep;
        float resultsAt;

        bool pointerMode;
        public bool ManualClock;
        public static string CaptureLevelId;

        // ───────────────────────────── zen mode ─────────────────────────────
        public static bool ZenMode;
        int zenFalls;
        bool zenOpen;
        int zenSel;
        bool drifting;
        float lastPressClock;
        float driftOffset;
        string[] zenLines;
        bool zenSessionDone;
        float zenSongFlown;
        float zenSongFlow;
        float zenSongDrift;
        int zenSongBreaths;
        bool zenLaunching;

        public static float ExportOrthoScale = 1f;

        public double ManualSongTime;

        static readonly string[] TitleMenu =
        {
            "PLAY", "PRACTICE", "ALL SONGS", "PARTY", "ZEN", "CARDS",
            CustomItem, "OPTIONS", "HOW TO PLAY", "ACHIEVEMENTS", "CREDITS", "QUIT",
        };

        const string CustomItem = "CUSTOM SONG";
        CustomState customState;
        volatile float customProgress;
        Task<(SongMap map, Level level)> customTask;
        AudioClip customClip;
        float[] customData;
        int customChannels;
        string customPath;
        string customTitle;

        static readonly string[] TitleMenuNoQuit =
        {
            "PLAY", "PRACTICE", "ALL SONGS", "PARTY", "ZEN", "CARDS",
            CustomItem, "OPTIONS", "HOW TO PLAY", "ACHIEVEMENTS", "CREDITS",
        };

        bool autotest;
        static bool cmdLevelUsed;
        float autotestUntil;
        float autotestLog;
        bool rebased;
        bool mirrored;
        bool rebasedMirror;
        bool journeyRun;
        bool usedCheckpoint;
        static readonly Vector3 RumbleOrb = new Vector3(4, 90, 6);
        static readonly Vector3 RumbleRing = new Vector3(4, 95, 5);
        static readonly Vector3 RumblePortal = new Vector3(4, 140, 6);
        static readonly Vector3 RumbleSpeed = new Vector3(4, 70, 5);
        static readonly Vector3 RumbleCoin = new Vector3(3, 85, 5);
        static readonly Vector3 RumbleCheckpoint = new Vector3(4, 100, 6);
        static readonly Vector3 RumbleDrop = new Vector3(5, 120, 12);
        static readonly Vector3 RumbleDeath = new Vector3(0, 200, 16);
        float hitStop;
        double controlT;
        bool preroll;
        float slowmo;
        float freezeUntil;
        float airTimer;
        float murmur;
        List<(double bar, double chance, int kind)> accents;
        Level accentsFor;
        float camOrtho;
        float speedBurstUntil;
        double lastDropCheck;
        // Boss presence: a translucent backdrop layered onto marquee songs; catching
        // every note in a rally seals that phase.
        bool bossRun;
        int bossDim; // won rallies — each one dims the presence
        int bossSeals;
        Transform bossRoot;
        SpriteRenderer[] bossParts;
        float bossFlare;
        // Calm sky: three aurora ribbons of beads, a glow, drifting motes and beat ripples.
        const int CalmRibbons = 3, CalmBeads = 54, CalmMotes = 64, CalmRipples = 4;
        float calmLow, calmMid, calmHigh, calmLoud, calmCool, calmA;
        Transform calmRoot;
        SpriteRenderer calmGlow;
        SpriteRenderer[] calmBeads;
        SpriteRenderer[] calmMoteR;
        SpriteRenderer[] calmRippleR;
        Vector2[] moteRel, moteVel, rippleRel;
        float[] moteAge, moteLife, moteSize, rippleAge;
        Color[] moteCol;
        int moteNext, rippleNext;
        float calmScroll;
        Vector3 calmLastCam;

        // ───────────────────── school track: story + motion strip ────────
        SpriteRenderer[] stripSecs;
        SpriteRenderer[] stripHeat;
        SpriteRenderer stripNow;
        SpriteRenderer stripBack;
        Rect stripRect;
        // The flight_school song teaches one thing at a time, at the bars where its map brings it in.
        static readonly Lesson[] SchoolLessons =
        {
            new Lesson { Bar = 1, Title = "FLAP", Slow = true, Reminder = "FLAP ON THE BEAT",
                Body = new[] { "TAP TO FLAP. LET GO TO FALL.", "ONE FLAP ON EVERY BEAT KEEPS THE DOVE LEVEL." } },
            new Lesson { Bar = 4, Title = "KICK GATES", Reminder = "FLY THROUGH THE GAPS",
                Body = new[] { "THE GAPS LAND ON THE KICK DRUM.", "FLAP WITH THE MUSIC AND THE GAPS LINE UP FOR YOU." } },
            new Lesson { Bar = 8, Title = "COINS AND SAWS", Reminder = "GOLD IS GOOD. RED IS DANGER.",
                Body = new[] { "GOLD COINS SIT OFF THE EASY LINE.", "RED SAWS ARE DANGER. STEER CLEAR." } },
            new Lesson { Bar = 13, Title = "SMALL DOVE", Slow = true, Reminder = "SHORT, QUICK TAPS",
                Body = new[] { "THROUGH A PURPLE PORTAL THE DOVE GETS SMALL AND LIGHT.", "A GREEN PORTAL MAKES YOU BIG AGAIN." } },
            new Lesson { Bar = 20, Title = "GRAVITY FLIP", Slow = true, Reminder = "FLAPS PUSH YOU DOWN",
                Body = new[] { "THROUGH A YELLOW PORTAL YOU FALL UP.", "A BLUE PORTAL TURNS YOU BACK." } },
            new Lesson { Bar = 26, Title = "SWOOP", Slow = true, Reminder = "HOLD TO CLIMB. LET GO TO DIVE.",
                Body = new[] { "AN ORANGE PORTAL STARTS A SWOOP.", "DON'T TAP. HOLD AND RELEASE." } },
        };
        float schoolCardAge;
        const float SlowIn = 0.9f;
        const float SlowHold = 2.6f;
        const float SlowOut = 1f;
        const double SlowRate = 0.3;
        const double SlowLeadBars = 1.25;
        static readonly bool SchoolTestArg = Environment.GetEnvironmentVariable("RENROVIA_SCHOOL_TEST") == "1";
        float schoolSlowT;
        const double RetryCardSecs = 2.4;
        bool retryLogged;
        bool schoolTestFell;
        SpriteRenderer[] boltLines;
        int boltLo;
        SpriteRenderer[] wireLines;
        SpriteRenderer[] wireGlows;
        SpriteRenderer[] guideDots;
        SpriteRenderer letterGlow;
        SpriteRenderer letterPaper;
        SpriteRenderer beacon;
        SpriteRenderer beaconCore;
        bool storyLetter, storyPickup, storyPicked, storyHomeReturn, storyDeliver, storyDelivered;
        bool storyScatter, storyScattered;
        int storyReturned, storyReturnTarget;
        double storyPickupT;
        Vector2 letterPos;
        DoveAvatar[] gulls;
        SpriteRenderer featherSig;
        Vector2 featherSigPos;
        float storyReturnTimer;
        SpriteRenderer[] ferris;
        static readonly string[] TierPlain = { "easy", "medium", "hard", "harder", "super", "insane" };

        // ───────────────────── boss presence ────────

        void BossSetup()
        {
            bossPhases.Clear();
            bossDim = 0;
            bossTelegraphed = -1;
            bossRun = levelEntry != null && Campaign.IsBoss(levelEntry.id) && !partyRun && map.sections != null;
            if (!bossRun)
            {
                BossShow(false);
                return;
            }

            int worldIndex = Campaign.WorldIndexOf(levelEntry.id);
            bossKind = worldIndex >= 0 ? Campaign.Data.worlds[worldIndex].id : "";

            // Weigh the inner sections by energy and length (drops and finales count more).
            var weighted = new List<(int index, double weight)>();
            for (int i = 1; i < map.sections.Length - 1; i++)
            {
                SectionData s = map.sections[i];
                if (s.endBar - s.startBar < 4) continue;
                bool big = s.style == "drop" || s.style == "drop2" || s.style == "final" || s.style == "final2";
                double weight = (s.energy > 0f ? s.energy : 0.5) * (s.endBar - s.startBar) * (big ? 1.6 : 1d);
                weighted.Add((i, weight));
            }
            weighted.Sort((x, y) => y.weight.CompareTo(x.weight));

            var picked = new List<int>();
            foreach (var candidate in weighted)
            {
                if (picked.Count >= 3) break;
                picked.Add(candidate.index);
            }
            picked.Sort();

            foreach (int i in picked)
            {
                SectionData s = map.sections[i];
                var phase = new BossPhase
                {
                    Bar0 = s.startBar,
                    Bar1 = Math.Min(s.endBar, LevelGen.FinishBar),
                    RallyBar0 = Math.Max(s.startBar, s.endBar - 2),
                };
                int from = Level.StepAtBar(phase.RallyBar0);
                int to = Level.StepAtBar(phase.Bar1);
                foreach (Ent e in Level.Ents)
                {
                    if (e.Kind == EntKind.Note && e.Step >= from && e.Step < to) phase.RallyNotes++;
                }
                if (phase.RallyNotes >= 3) bossPhases.Add(phase);
            }

            bossSeals = Progress.Peek(SaveId).bossSeals;
            BossBuild();
            BossShow(true);
        }

        void BossBuild()
        {
            if (bossRoot != null) return;
            bossRoot = new GameObject("Boss presence").transform;
            bossRoot.SetParent(transform, false);
            bossParts = new SpriteRenderer[8];
            for (int i = 0; i < bossParts.Length; i++)
            {
                // 0-1 beams, 2-4 rings, 5-7 glows
                Sprite sprite = i < 2 ? Gfx.Beam : i < 5 ? Gfx.RingSprite : Gfx.Glow;
                bossParts[i] = Gfx.Sprite(bossRoot, "Presence " + i, sprite, i < 2 ? Gfx.Alpha : Gfx.Add, -60 + i, Color.white);
            }
        }

        void BossShow(bool on)
        {
            if (bossRoot != null) bossRoot.gameObject.SetActive(on);
        }

        BossPhase PhaseAt(double bar)
        {
            foreach (BossPhase ph in bossPhases)
            {
                if (bar >= ph.Bar0 && bar < ph.Bar1) return ph;
            }
            return null;
        }

        void BossOnNote(Ent e)
        {
            if (!bossRun || e == null) return;
            foreach (BossPhase ph in bossPhases)
            {
                if (ph.Done || e.Step < Level.StepAtBar(ph.RallyBar0) || e.Step >= Level.StepAtBar(ph.Bar1)) continue;
                ph.RallyGot++;
                var from = new Vector2(e.X, e.Y);
                Vector2 to = BossCenter();
                for (int i = 0; i <= 8; i++)
                {
                    Fx.Emit(Vector2.Lerp(from, to, i / 8f), (to - from).normalized * 6f, 0.35f, 0.1f, 0.02f,
                        Gfx.WithA(Color.white, 0.8f), Gfx.WithA(pal.Primary, 0f), Shape.Glow, true, 0f, 0f, 0f, 0f, false, false);
                }
            }
        }

        Vector2 BossCenter()
        {
            float halfW = Cam.orthographicSize * Cam.aspect;
            Vector3 cam = Cam.transform.position;
            if (bossKind == "stillwater" || bossKind == "tidelands" || bossKind == "night_drive")
                return new Vector2(cam.x + halfW * 0.25f, -Cam.orthographicSize * 0.85f);
            return new Vector2(cam.x + halfW * 0.55f, cam.y + Cam.orthographicSize * 0.25f);
        }

        void BossTick(double t, float dt)
        {
            if (!bossRun || bossRoot == null) return;
            double bar = map.ToBar(t);

            foreach (BossPhase ph in bossPhases)
            {
                if (ph.Done || bar < ph.Bar1 || state != State.Playing) continue;
                ph.Done = true;
                ph.Won = ph.RallyGot >= ph.RallyNotes;
                if (!ph.Won) continue;

                bossDim++;
                for (int i = 0; i < 3; i++) flock?.Add();
                Vector2 center = BossCenter();
                Fx.Shockwave(center, Color.white, 0.5f, 7f, 0.8f);
                Fx.Burst(center, 40, Color.Lerp(pal.Primary, Color.white, 0.5f), 4f, 14f, 0.9f, 0.3f, Shape.Sparkle, 1.5f, 0f, 0f, 360f, false, true);
                flash = Mathf.Max(flash, 0.3f);
                flashColor = Color.white;
                if (!ManualClock) snd.Play("newbest", 0.6f, 1f);
            }

            BossPhase current = PhaseAt(bar);
            if (current != null && state == State.Playing && !Sim.IsAuto)
            {
                // Point at the next hazard roughly a beat ahead.
                int ahead = Sim.Step + Flight.ToStep(map.Beat);
                for (int i = Level.LowerBound(Sim.Step); i < Level.Ents.Count && Level.Ents[i].Step <= ahead + 4; i++)
                {
                    Ent hazard = Level.Ents[i];
                    if (hazard.Kind != EntKind.Spike && hazard.Kind != EntKind.Saw) continue;
                    if (hazard.Step < ahead - 4 || i <= bossTelegraphed) continue;

                    bossTelegraphed = i;
                    bossFlare = 1f;
                    Vector2 from = BossCenter();
                    var to = new Vector2(hazard.X, hazard.Y);
                    Color tint = Color.Lerp(pal.Secondary, Color.white, 0.4f);
                    for (int k = 0; k <= 12; k++)
                    {
                        Fx.Emit(Vector2.Lerp(from, to, k / 12f), Vector2.zero, 0.22f + k * 0.01f, 0.08f, 0.01f,
                            Gfx.WithA(tint, 0.5f), Gfx.WithA(tint, 0f), Shape.Glow, true, 0f, 0f, 0f, 0f, false, false);
                    }
                    break;
                }
            }

            bossFlare = Mathf.MoveTowards(bossFlare, 0f, dt * 3f);
            BossDraw(t, bar, current);
        }

        void BossDraw(double t, double bar, BossPhase ph)
        {
            float half = Cam.orthographicSize;
            float halfW = half * Cam.aspect;
            Vector3 cam = Cam.transform.position;
            float presence = ph != null ? 1f : 0.35f;
            float dim = 1f - 0.22f * bossDim;
            float alpha = Mathf.Clamp01(presence * dim) * (state == State.Title ? 0f : 1f);
            float pulse = energy * 0.6f + kick * 0.25f + bossFlare * 0.35f;
            Color shade = Color.Lerp(pal.Top, Color.black, 0.55f);
            Color tint = Color.Lerp(pal.Primary, Color.white, 0.25f);
            Vector2 center = BossCenter();
            foreach (SpriteRenderer part in bossParts) part.enabled = false;

            switch (bossKind)
            {
                case "stillwater":
                case "tidelands":
                {
                    // Rising water that climbs through the phase.
                    float rise = ph == null ? 0f : Mathf.Clamp01((float)((bar - ph.Bar0) / Math.Max(1, ph.Bar1 - ph.Bar0)));
                    float top = -half + 0.6f + 1.4f * (0.4f * rise + pulse) * alpha;

                    SpriteRenderer water = bossParts[0];
                    water.enabled = true;
                    water.transform.position = new Vector3(cam.x, (top - half) * 0.5f - 0.5f, 0f);
                    water.transform.localScale = new Vector3(halfW * 2f + 2f, Mathf.Max(0.1f, top + half + 1f), 1f);
                    water.color = Gfx.WithA(shade, 0.55f * alpha);

                    SpriteRenderer surface = bossParts[5];
                    surface.enabled = true;
                    surface.transform.position = new Vector3(cam.x, top, 0f);
                    surface.transform.localScale = new Vector3(halfW * 2.4f, 0.5f + pulse * 0.4f, 1f);
                    surface.color = Gfx.WithA(tint, (bossKind == "tidelands" ? 0.18f : 0.24f) * alpha);

                    if (bossKind != "stillwater") return;

                    SpriteRenderer moon = bossParts[6];
                    bool lastPhase = ph != null && ph == bossPhases[bossPhases.Count - 1];
                    moon.enabled = lastPhase;
                    moon.transform.position = new Vector3(cam.x + halfW * 0.45f, half * 0.55f, 0f);
                    moon.transform.localScale = Vector3.one * (2.2f + pulse);
                    moon.color = Gfx.WithA(Color.Lerp(tint, Color.white, 0.6f), 0.3f * alpha);
                    return;
                }
                case "night_drive":
                {
                    // A low band that breathes with the bass.
                    float low = map.low != null && map.low.Length != 0
                        ? map.low[Mathf.Clamp(map.SixteenthAt(t), 0, map.low.Length - 1)]
                        : kick;
                    float height = 0.8f + 1.6f * low * alpha;

                    SpriteRenderer road = bossParts[0];
                    road.enabled = true;
                    road.transform.position = new Vector3(cam.x, -half + height * 0.5f, 0f);
                    road.transform.localScale = new Vector3(halfW * 2f + 2f, height, 1f);
                    road.color = Gfx.WithA(Color.Lerp(shade, tint, 0.25f), 0.5f * alpha);

                    SpriteRenderer glow = bossParts[5];
                    glow.enabled = true;
                    glow.transform.position = new Vector3(cam.x, -half + height, 0f);
                    glow.transform.localScale = new Vector3(halfW * 2.4f, 0.6f + low, 1f);
                    glow.color = Gfx.WithA(tint, 0.3f * alpha * low);
                    return;
                }
                default:
                {
                    // Counter-spinning rings around a core.
                    double beat = map.ToBeat(t);
                    double speed = bossKind == "carnival" ? 22d : 9d;
                    float spin = (float)(beat * speed);
                    bool storm = bossKind == "storm";
                    for (int u = 0; u < 3; u++)
                    {
                        SpriteRenderer ring = bossParts[2 + u];
                        ring.enabled = true;
                        ring.transform.position = new Vector3(center.x, center.y, 0f);
                        ring.transform.rotation = Quaternion.Euler(0f, 0f, spin * (u % 2 == 0 ? 1f : -1f) + u * 30f);
                        float size = (2.2f + u * 1.5f) * (1f + pulse * 0.25f);
                        ring.transform.localScale = new Vector3(size, size * (storm ? 0.55f : 1f), 1f);
                        ring.color = Gfx.WithA(Color.Lerp(tint, Color.white, 0.2f * u), (0.22f - u * 0.05f) * alpha);
                    }

                    SpriteRenderer core = bossParts[6];
                    core.enabled = true;
                    core.transform.position = new Vector3(center.x, center.y, 0f);
                    core.transform.localScale = Vector3.one * (storm ? 1.6f : 2.4f) * (1f + pulse * 0.5f);
                    core.color = Gfx.WithA(storm || bossKind == "hollow" ? shade : tint, 0.45f * alpha);
                    return;
                }
            }
        }

        void BossComplete()
        {
            if (!bossRun) return;
            int won = 0;
            for (int i = 0; i < bossPhases.Count; i++)
            {
                BossPhase ph = bossPhases[i];
                // A rally still open at the clear (it ends at the finish) is judged now.
                if (!ph.Done) { ph.Done = true; ph.Won = ph.RallyGot >= ph.RallyNotes; }
                if (ph.Won) won |= 1 << i;
            }
            Progress.Level(SaveId).bossSeals |= won;
            bossSeals |= won;
        }

        string BossBanner()
        {
            if (!bossRun || bossPhases.Count == 0) return null;
            int won = 0;
            foreach (BossPhase ph in bossPhases)
            {
                if (ph.Won) won++;
            }
            return "RALLIES " + won + " / " + bossPhases.Count;
        }

        // ───────────────────── calm sky ────────

        void CalmBuild()
        {
            calmRoot = new GameObject("Calm sky").transform;
            calmRoot.SetParent(transform, false);
            calmGlow = Gfx.Sprite(calmRoot, "Calm glow", Gfx.Glow, Gfx.Add, -66, Color.white);

            calmBeads = new SpriteRenderer[CalmRibbons * CalmBeads];
            for (int i = 0; i < calmBeads.Length; i++)
                calmBeads[i] = Gfx.Sprite(calmRoot, "Aurora " + i, Gfx.Glow, Gfx.Add, -64 + i / CalmBeads, Color.white);

            calmMoteR = new SpriteRenderer[CalmMotes];
            moteRel = new Vector2[CalmMotes];
            moteVel = new Vector2[CalmMotes];
            moteAge = new float[CalmMotes];
            moteLife = new float[CalmMotes];
            moteSize = new float[CalmMotes];
            moteCol = new Color[CalmMotes];
            for (int i = 0; i < CalmMotes; i++)
            {
                calmMoteR[i] = Gfx.Sprite(calmRoot, "Mote " + i, Gfx.Glow, Gfx.Add, -56, Color.white);
                moteAge[i] = 99f;
                moteLife[i] = 1f;
            }

            calmRippleR = new SpriteRenderer[CalmRipples];
            rippleRel = new Vector2[CalmRipples];
            rippleAge = new float[CalmRipples];
            for (int i = 0; i < CalmRipples; i++)
            {
                calmRippleR[i] = Gfx.Sprite(calmRoot, "Ripple " + i, Gfx.RingThin, Gfx.Add, -55, Color.white);
                rippleAge[i] = 99f;
            }

            calmLastCam = Cam.transform.position;
        }

        float R01() => (float)calmRng.NextDouble();
    }
}
