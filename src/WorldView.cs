using System.Collections.Generic;
using UnityEngine;

namespace Renrovia
{
    /// The level made drawable. Entity visuals are pooled per kind: only those near the camera are
    /// live, and whatever has scrolled behind is released for reuse.
    public sealed partial class WorldView : MonoBehaviour
    {
        /// Routes through GameSettings so a custom orb colour takes effect everywhere.
        public static Color OrbColor => GameSettings.OrbColor;
        // Portal and pickup colours share one family of hues.
        public static readonly Color RingColor   = Gfx.Hex("ff4fd8");
        public static readonly Color CoinColor   = Gfx.Hex("ffd23e");   // coin gold
        public static readonly Color FlipColor   = Gfx.Hex("ffe14d");
        public static readonly Color UnflipColor = Gfx.Hex("3ea8ff");
        public static readonly Color MiniColor   = Gfx.Hex("9d7bff");
        public static readonly Color BigColor    = Gfx.Hex("5cff8a");
        public static readonly Color SwoopColor  = Gfx.Hex("ff8a3d");  // warm — "take the lift"
        public static readonly Color[] SpeedColors = { Color.white, Color.white, Color.white, Color.white };     // by gear
        /// Echo-only mode: how far ahead of the bird gates fade in.
        public static float EchoReach = 8f;

        /// Shader property ids for the backdrop's song-state uniforms and the glass blocks.
        private static readonly int SnareId  = Shader.PropertyToID("_Snare");
        private static readonly int HatId    = Shader.PropertyToID("_Hat");
        private static readonly int DuckId   = Shader.PropertyToID("_Duck");
        private static readonly int SwellId  = Shader.PropertyToID("_Swell");
        private static readonly int HeatId   = Shader.PropertyToID("_Heat");
        private static readonly int HeatAmtId = Shader.PropertyToID("_HeatAmt");
        private static readonly int BreathId = Shader.PropertyToID("_Breath");
        private static readonly int Song16Id = Shader.PropertyToID("_Song16");
        private static readonly int BarId    = Shader.PropertyToID("_Bar");
        private static readonly int DropAgeId = Shader.PropertyToID("_DropAge");
        private static readonly int BeatLenId = Shader.PropertyToID("_BeatLen");
        private static readonly int OriginId = Shader.PropertyToID("_Origin");
        private static readonly int PowerId  = Shader.PropertyToID("_Power");
        private static readonly int MatId    = Shader.PropertyToID("_Mat");
        private static readonly Color SawBack = Gfx.Hex("0a0408");
        private static readonly int SizeId   = Shader.PropertyToID("_Size");
        private static readonly int CapId    = Shader.PropertyToID("_Cap");
        private static readonly int PopId    = Shader.PropertyToID("_Pop");

        private sealed class EV
        {
            public Ent E;
            public GameObject Go;
            public Transform T;
            public float Born;
            public readonly List<SpriteRenderer> S = new List<SpriteRenderer>();
            /// Per-half transforms for gates (top, bottom).
            public readonly List<Transform> P = new List<Transform>();
            public float Hit = -100f;
        }
        private readonly Dictionary<int, EV> live = new Dictionary<int, EV>();
        private readonly Dictionary<EntKind, Stack<EV>> pool = new Dictionary<EntKind, Stack<EV>>();
        // Scratch released-keys buffer, allocated ONCE: Tick runs every frame and was otherwise
        // allocating a fresh List per call — pure GC churn for no reason.
        private readonly List<int> toRelease = new List<int>();

        private Level level;
        private Camera cam;
        private Transform entRoot;
        private int lo;                    // first entity index of the active window
        private float halfW, halfH;        // camera half extents (world units)
        public Palette Pal;
        public bool ShowCheckpoints;
        public static bool Nightfall, NoDots, Blink, EchoOnly;
        private const int RingDots = 12;
        public double SongT;
        private SpriteRenderer railLine;
        private float lastLeft, lastRight; // last frame's live band
        private static MaterialPropertyBlock glassBlock;   // shared by gates and the boundary glass

        public float Speed = 8f;          // units/sec; for visual anticipation only
        private List<SpriteRenderer> railTicks = new List<SpriteRenderer>();
        // Swoop guide: glowing segments along the path wherever it swoops.
        private List<SpriteRenderer> guideLine = new List<SpriteRenderer>();  // hot core
        private List<SpriteRenderer> guideGlow = new List<SpriteRenderer>();  // halo
        private const int GuideSegs = 140;   // segment pool size
        public int Grav = 1;               // current gravity: ±1 — drives the ceiling/floor glow blend
        private float groundF = 1f;          // ceiling/floor blend under counter-grav
        /// The current song's look (see SongLook.cs).
        private SongLook look;
        public SongLook Look => look;
        /// Breathing value handed to the backdrop.
        public float Breath;

        /// The pump the whole song shares. Under `calm`, a slow breath.
        public float Drive;
        /// 16th-note accents from the song's generator formulas (see SongMap.Snare16): the
        /// snare flash fires on every snare; the envelopes decay between them.
        float snareEnv, hatEnv;     // decaying flash envelopes
        int last16 = int.MinValue;  // last visited 16th index (jump detection)
        readonly List<(SpriteRenderer s, float depth, float bx, float cy, float rotV, float size)> shapes
            = new List<(SpriteRenderer, float, float, float, float, float)>();

        float heat = -1f;                  // current heat value 0..1; -1 = unset (snap on first Tick)
        float dropAge = 100f;              // seconds since the last drop instant
        float power = 1f;                  // eases to 0 during preroll, back to 1 after
        double lastSongT = double.NegativeInfinity;
        public float BirdX, BirdY;
        public bool Preroll;             // before go: eases power down
        float weatherAcc;

        Transform shapesRoot;
        SpriteRenderer ceilFill, floorFill, ceilGrid, floorGrid, ceilLine, floorLine, ceilGlow, floorGlow, ceilEdge, floorEdge;
        MeshRenderer backdrop;
        Material backdropMat;

        public int Killer = -1;   // entity index that ends the run

        public static WorldView Create(Transform parent, Level level, Camera cam)
        {
            var go = new GameObject("World"); go.transform.SetParent(parent, false);
            var wv = go.AddComponent<WorldView>();
            wv.level = level; wv.cam = cam;
            wv.look = SongLook.For(level?.Map);
            wv.entRoot = new GameObject("Entities").transform; wv.entRoot.SetParent(go.transform, false);
            wv.BuildScenery();
            return wv;
        }

        void BuildScenery()
        {
            // Backdrop quad — a hand-built mesh rather than Unity's Quad primitive, which would
            // bring a MeshCollider along.
            var backdropGo = new GameObject("Backdrop");
            backdropGo.transform.SetParent(cam.transform, false);
            backdropGo.transform.localPosition = new Vector3(0f, 0f, 60f);
            var mesh = new Mesh { name = "Backdrop quad" };
            mesh.vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(-.5f, .5f, 0),
                                    new Vector3(.5f, .5f, 0), new Vector3(.5f, -.5f, 0) };
            mesh.uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            backdropGo.AddComponent<MeshFilter>().sharedMesh = mesh;
            backdrop = backdropGo.AddComponent<MeshRenderer>();
            backdropMat = new Material(Gfx.Backdrop);
            backdrop.sharedMaterial = backdropMat; backdrop.sortingOrder = -1000;
            // Classic looks keep the built-in backdrop; a song with a look of its own gets its
            // scene keyword, lanes and seed.
            if (!Look.Classic)
            {
                if (Look.SceneKeyword != null) backdropMat.EnableKeyword(Look.SceneKeyword);
                backdropMat.SetTexture("_Lanes", Look.Lanes);
                backdropMat.SetFloat("_LaneN", Look.LaneTexels);
                backdropMat.SetFloat("_LaneStep", Look.LaneStep);
                backdropMat.SetVector("_Seed", Look.SeedVec);
                backdropMat.SetFloat(HeatAmtId, 1f);
                Debug.Log("RENROVIA look: " + (level.Map != null ? level.Map.title : "?") + " -> " + Look);
            }

            // Parallax shapes, cycled to a fixed count.
            shapesRoot = new GameObject("Parallax").transform;
            shapesRoot.SetParent(cam.transform, false);
            shapesRoot.localPosition = new Vector3(0, 0, 50);
            // A fixed count keeps the draw-call budget independent of the level.
            int n = 0;
            var rng = new System.Random(7);
            for (int i = 0; i < n; i++)
            {
                Sprite sp = i % 3 == 0 ? Gfx.HollowTriangle : i % 3 == 1 ? Gfx.HollowSquare : Gfx.RingThin;
                var sr = Gfx.Sprite(shapesRoot, "Shape " + i, sp, Gfx.Add, -900 + i, Color.white);
                float depth = 0.08f + (float)rng.NextDouble() * 0.35f;
                float size = 0.8f + (float)rng.NextDouble() * 2.6f + (1f - depth) * 0.8f;
                float bx = (float)(rng.NextDouble() * 2 - 1) * 4.2f;
                float cy = (float)(rng.NextDouble() * 2 - 1) * 25f;
                shapes.Add((sr, depth, (float)rng.NextDouble() * 40f, bx, cy, size));
            }

            // Boundary slabs (the certain-death walls).
            ceilFill = Gfx.Sprite(transform, "Ceiling glass", Gfx.Px, Gfx.Glass, 20, Color.white);
            floorFill = Gfx.Sprite(transform, "Floor glass", Gfx.Px, Gfx.Glass, 20, Color.white);
            ceilGrid = Gfx.Tiled(transform, "Ceiling grid", Gfx.GridTile, Gfx.Alpha, 21, Color.white, Vector2.one);
            floorGrid = Gfx.Tiled(transform, "Floor grid", Gfx.GridTile, Gfx.Alpha, 21, Color.white, Vector2.one);
            ceilGlow = Gfx.Sprite(transform, "Ceiling glow", Gfx.Beam, Gfx.Add, 22, Color.white);
            floorGlow = Gfx.Sprite(transform, "Floor glow", Gfx.Beam, Gfx.Add, 22, Color.white);
            ceilLine = Gfx.Sprite(transform, "Ceiling line", Gfx.Px, Gfx.AddHot, 23, Color.white);
            floorLine = Gfx.Sprite(transform, "Floor line", Gfx.Px, Gfx.AddHot, 23, Color.white);
            ceilEdge = Gfx.Sprite(transform, "Ceiling edge", Gfx.Px, Gfx.Alpha, 22, Color.white);
            railLine = Gfx.Sprite(transform, "Beat rail", Gfx.Px, Gfx.Add, 24, Color.white);
            for (int i = 0; i < 48; i++) railTicks.Add(Gfx.Sprite(transform, "Beat tick " + i, Gfx.Px, Gfx.AddHot, 25, Color.white));
            floorEdge = Gfx.Sprite(transform, "Floor edge", Gfx.Px, Gfx.Alpha, 22, Color.white);
            // Swoop guide pool, hidden until used.
            for (int i = 0; i < GuideSegs; i++)
            {
                var glow = Gfx.Sprite(transform, "Swoop glow " + i, Gfx.Px, Gfx.Add, 6, SwoopColor);
                var line = Gfx.Sprite(transform, "Swoop line " + i, Gfx.Px, Gfx.AddHot, 7, SwoopColor);
                glow.enabled = line.enabled = false;
                guideGlow.Add(glow); guideLine.Add(line);
            }
        }
        /// First path step whose X is ≥ x (paths are x-sorted, so a binary search).
        int StepAtX(double x)
        {
            // Returns the last step, not one past it, when every step lies left of x, so callers
            // can index PathY with the result directly.
            int lo = 0, hi = level.PathY.Length - 1;
            while (lo < hi) { int m = (lo + hi) >> 1; if (level.XAtStep(m) < x) lo = m + 1; else hi = m; }
            return lo;
        }

        /// Swoop guide: glowing segments along the path wherever both ends swoop — bright ahead
        /// of the bird, dim once passed, faded in at the screen's leading edge.
        void UpdateSwoopGuide(float left, float right)
        {
            int used = 0;
            if (level.PathY != null && level.PathFlags != null && level.PathY.Length > 2)
            {
                int i0 = StepAtX(left), i1 = StepAtX(right);
                // Path steps are spaced as if each lasted 1/240 s, and span covers about 0.30
                // world units of path. At Speed 8 that is 0.30 / 8 × 240 = 9 steps; slower or
                // faster paths never go below 3 steps.
                int span = Mathf.Max(3, (int)(0.30f / Mathf.Max(1f, Speed) / (float)Flight.Step));
                float tw = 1f + Kick * 0.3f;
                for (int i = i0; i < i1 && used < GuideSegs; i += span)
                {
                int j = Mathf.Min(i + span, level.PathY.Length - 1);
                // A segment is drawn only when both of its ends swoop, so the guide never bridges
                // into a non-swoop stretch.
                if (!(level.SwoopAt(i) && level.SwoopAt(j))) continue;
                var a = new Vector2((float)level.XAtStep(i), level.PathY[i]);
                var b = new Vector2((float)level.XAtStep(j), level.PathY[j]);
                var d = b - a; float mag = d.magnitude;
                // Zero-length segments are skipped: Atan2 would give no direction and the scale
                // would be degenerate.
                if (mag < 0.0001f) continue;
                // Bright ahead of the bird, dim once passed.
                float vis = a.x > BirdX - 0.1f ? 0.85f : 0.16f;
                // Alpha ramps from 0 at half a unit past the screen's right edge to full 2.5 units
                // further in.
                vis *= Mathf.Clamp01(((CamX + halfW + 0.5f) - a.x) / 2.5f);   // fade on the way in
                    // Segments are taken from the pool in order, so `used` is also the count drawn
                    // this frame.
                    var line = guideLine[used]; var gl = guideGlow[used]; line.enabled = gl.enabled = true;
                var mid = new Vector3((a.x + b.x) * 0.5f, (a.y + b.y) * 0.5f, 0);
                var rot = Quaternion.Euler(0, 0, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
                line.transform.SetPositionAndRotation(mid, rot); gl.transform.SetPositionAndRotation(mid, rot);
                line.transform.localScale = new Vector3(mag + 0.03f, 0.07f * tw, 1);
                gl.transform.localScale = new Vector3(mag + 0.03f, 0.36f, 1);
                line.color = SwoopColor.WithA(vis);
                gl.color = SwoopColor.WithA(vis * 0.22f);
                    used++;
                }
            }
            // Only the unused tail is switched off, and only where it is still on, so a frame does
            // not touch renderers that are already hidden.
            for (; used < GuideSegs; used++) if (guideLine[used].enabled)
            {
                guideLine[used].enabled = guideGlow[used].enabled = false;
            }
        }

        /// The shared pump for the world and the backdrop, plus section heat, drop age and power.
        void UpdateMusicDrive(double songTime, float dt)
        {
            var map = level?.Map;
            if (map == null || Look.Classic) { Drive = Kick; return; }
            // Snare-accurate accents: edge-detect the bar's generator formulas against the song
            // clock (catching up across frame hitches, restarting on seeks); decay is per-frame
            // exponential so it's stable at any fps.
            int s16 = map.SixteenthAt(songTime);
            if (s16 != last16)
            {
                // Where the scan of sixteenths starts. It restarts at s16 on the first visit, on a
                // jump of more than 8 sixteenths, or on a backward seek; otherwise it resumes at
                // last16 + 1. With last16 = 10 and s16 = 13 it visits 11, 12 and 13, so accents
                // skipped by a frame hitch still fire. With s16 = 30 it visits only 30, so a seek
                // does not set off a burst.
                int from = last16 == int.MinValue || s16 - last16 > 8 || s16 < last16 ? s16 : last16 + 1;
                for (int i = from; i <= s16; i++)
                {
                    // An accent must exceed 0.45 to trigger. Max keeps a louder envelope that is
                    // still decaying from being cut short by a softer hit.
                    float sn = map.Snare16(i); if (sn > 0.45f) snareEnv = Mathf.Max(snareEnv, sn);
                    float ht = map.Hat16(i);   if (ht > 0.45f) hatEnv = Mathf.Max(hatEnv, ht);
                }
                last16 = s16;
            }
            // Decay is a function of dt, not a per-frame factor, so it reads the same at any frame
            // rate. The snare halves in about 0.069 s (ln 2 / 10) and the hat in about 0.035 s.
            snareEnv *= Mathf.Exp(-dt * 10f); hatEnv *= Mathf.Exp(-dt * 20f);
            // Section heat eases toward the current section's value.
            float target = SongLook.HeatFor(map.SectionAtBar(System.Math.Max(0.0, map.ToBar(songTime))).style);
            // Heat of -1 means unset and snaps straight to the target. After that it moves at most
            // 1.0 per beat: with a 0.5 s beat a full 0-to-1 change takes 0.5 s. The 0.1 s floor
            // stops a tiny beat length from making it jump.
            heat = heat < 0f ? target : Mathf.MoveTowards(heat, target, dt / Mathf.Max(0.1f, (float)map.Beat));
            float raw = Look.Pump * Kick + Look.Bounce * snareEnv + Look.Stutter * hatEnv * 0.6f;
            // When pump, bounce and stutter together weigh under 0.2, the weighted sum would be
            // nearly flat, so half the kick is used instead.
            if (Look.Pump + Look.Bounce + Look.Stutter < 0.2f) raw = Kick * 0.5f;   // gentle plays: mild shared pump
            // Glide damps the pump by up to 70%: Glide = 1 leaves 30% of the drive.
            Drive = Mathf.Clamp01(raw) * (1f - Look.Glide * 0.7f);
            // Calm replaces the pump with a sine of period max(4 s, 16 beats), so Drive swings
            // between 0 and 0.36.
            if (Look.Calm) { double s = System.Math.Sin(2 * System.Math.PI * songTime / System.Math.Max(4.0, map.Beat * 16)); Drive = 0.18f + 0.18f * (float)s; }
            // Drop flash age: age since the newest drop instant passed this frame.
            dropAge += dt;
            // The drop check runs only for forward steps under 0.5 s, so a seek or restart across
            // a drop bar does not restart the flash.
            if (songTime >= lastSongT && songTime - lastSongT < 0.5)
                foreach (int di in level.DropBars)
                {
                    double d = map.BarTime(di);
                    // dropAge becomes the time elapsed since the drop instant rather than 0, so a
                    // drop crossed mid-frame keeps its exact phase.
                    if (lastSongT < d && songTime >= d) dropAge = (float)(songTime - d);
                }
            lastSongT = songTime;
            // Power eases down during preroll and back up over a beat.
            power = Preroll ? Mathf.MoveTowards(power, 0f, dt * 4f) : Mathf.MoveTowards(power, 1f, dt / Mathf.Max(0.1f, (float)map.Beat));
        }

        /// Weather: per-song atmosphere particles emitted through Fx, capped so a hitch or seek
        /// doesn't dump a burst.
        void UpdateWeather(float dt, float camX)
        {
            var kind = Look.Weather;
            if (kind == SongLook.WeatherKind.None || Fx.I == null) return;
            // Heat adds at most 25% density. Unset heat (-1) counts as 0.
            float k = Mathf.Clamp01(Mathf.Max(0f, heat) * 0.25f);   // denser a touch in hot sections
            float rate;
            switch (kind)
            {
                case SongLook.WeatherKind.Rain: rate = 10f + 26f * k; break;
                case SongLook.WeatherKind.Embers: rate = 6f + 14f * k; break;
                case SongLook.WeatherKind.Sparks: rate = 4f + 12f * k; break;
                default: rate = 5f + 12f * k; break;     // motes/pollen
            }
            // The accumulator holds fractional particles. At a rate of 10/s and 60 fps one
            // particle comes out every 6 frames.
            weatherAcc += dt * Fx.TimeScale * rate;
            // With this cap a single frame emits at most 8 particles, however large dt or the rate
            // becomes.
            if (weatherAcc > 8f) weatherAcc = 8f;        // hitch / editor-loop cap: no bursts
            float halfH = (float)Flight.Ceiling;         // play-area vertical span (± the bounds)
            while (weatherAcc >= 1f)
            {
                weatherAcc -= 1f;
                // The spawn range reaches 3 units past the right edge, so particles drift in from
                // off-screen instead of popping into view.
                float x = camX + UnityEngine.Random.Range(-halfW, halfW + 3f);
                float y = UnityEngine.Random.Range(-halfH + 0.1f, halfH - 0.1f);
                float a = 0.6f + 0.4f * k;
                switch (kind)
                {
                    case SongLook.WeatherKind.Motes:
                        Color mc = Gfx.WithA(Color.Lerp(Pal.Grid, Color.white, 0.3f), 0.22f * a);
                        float ml = UnityEngine.Random.Range(0.1f, 0.22f);
                        Fx.Emit(new Vector2(x, y), new Vector2(UnityEngine.Random.Range(-0.35f, 0.05f),
                            UnityEngine.Random.Range(-0.12f, 0.12f)), 3.5f, ml, ml * 0.8f, mc, Gfx.WithA(mc, 0f), Shape.Glow, true);
                        break;
                    case SongLook.WeatherKind.Embers:
                        Color ec = Gfx.WithA(Pal.Secondary, 0.32f * a);
                        Fx.Emit(new Vector2(x, UnityEngine.Random.Range(-halfH, 0.5f)),
                            new Vector2(UnityEngine.Random.Range(-1.2f, -0.3f), UnityEngine.Random.Range(0.8f, 1.8f)),
                            1.6f, 0.09f, 0.02f, ec, Gfx.WithA(Pal.Primary, 0f), Shape.Glow, true, 0.3f, 0f, 0f, 0f, true);
                        break;
                    case SongLook.WeatherKind.Rain:
                        Color rc = Gfx.WithA(Pal.Grid, 0.16f * a);
                        Fx.Emit(new Vector2(x, halfH + 0.1f), new Vector2(-2.2f, -10f), 0.95f, 0.22f, 0.18f,
                            rc, Gfx.WithA(rc, 0f), Shape.Streak, true, 0f, 0f, 0f, 0f, true);
                        break;
                    case SongLook.WeatherKind.Sparks:
                        Color pc = Gfx.WithA(Color.Lerp(Pal.Grid, Color.white, 0.4f), 0.3f * a);
                        // Sparks mostly hug the ceiling or floor line, 0.03 inside each bound.
                        float py = UnityEngine.Random.value < 0.5f ? -halfH + 0.03f : halfH - 0.03f;
                        if (UnityEngine.Random.value < 0.3f) py = y;   // some along the path too
                        Fx.Emit(new Vector2(x, py), new Vector2(UnityEngine.Random.Range(-5f, -2.5f), 0f),
                            0.6f, 0.1f, 0f, pc, Gfx.WithA(pc, 0f), Shape.Sparkle, true, 0.5f, 0f,
                            UnityEngine.Random.Range(0f, 90f), UnityEngine.Random.Range(-200f, 200f));
                        break;
                    case SongLook.WeatherKind.Pollen:
                        Color lc = Gfx.WithA(Pal.Secondary, 0.25f * a);
                        float ls = UnityEngine.Random.Range(0.06f, 0.1f);
                        Fx.Emit(new Vector2(x, y), new Vector2(UnityEngine.Random.Range(-0.3f, 0.1f),
                            UnityEngine.Random.Range(-0.1f, 0.1f)), 4.5f, ls, ls, lc, Gfx.WithA(lc, 0f), Shape.Glow, true, 0f, 0f, 0f, 0f, false, true);
                        break;
                }
            }
        }

        /// Seek/attempt reset: drop everything live and restart the active window behind `fromStep`.
        public void ResetAll(int fromStep)
        {
            // The music state is cleared so heat snaps and no drop flash fires from the old time
            // on the next Tick.
            heat = -1f; dropAge = 100f; lastSongT = double.NegativeInfinity;    // performance re-snap to the new song state
            // Every live visual goes back to its pool before the dictionary is cleared, so no
            // visual is left active with nothing tracking it.
            foreach (var kv in live) Release(kv.Value);
            live.Clear(); Killer = -1;
            // The window restarts 600 steps behind fromStep, so wide gates that began earlier but
            // still overlap the frame are found again.
            lo = level.LowerBound(fromStep - 600);   // lookback for wide gates still in frame
        }

        public void OnHit(int entIndex) { if (live.TryGetValue(entIndex, out var ev)) ev.Hit = Now; }

        public float Wave;   // hit ripple amplitude (decays 1.2/s)

        public float Rain;   // backdrop rain amount
        public float Kick;        // 0..1 kick envelope
        public float BeatPhase;   // 0..1 within the current beat (gentle wobble)
        public float Energy;      // section energy
        public float Now;         // animation clock (seconds since gameplay start)

        public float CamX;   // camera X
        public bool Mirrored;   // mirrors the backdrop (_Flip)

        /// <summary>
        /// Entry factor by distance ahead of the camera: 0 at halfW + 0.6 or more, 1 at halfW − 3.0
        /// or less. With halfW = 8, d = 8.6 gives 0 and d = 6.8 gives 0.5.
        /// </summary>
        float enter(Ent e) { float d = e.X - CamX; return Mathf.Clamp01((halfW + 0.6f - d) / 3.6f); }

        /// Per-frame update: backdrop state, parallax, bounds, beat rail, swoop guide, then
        /// releases what has scrolled behind and animates everything in the live band.
        public void Tick(float camX, float camY, float ortho, float aspect, double songTime, float dt, bool[] used, float scroll, bool flipped)
        {
            CamX = camX; SongT = songTime;
            // Orthographic size is the half height, so the half width is that times the aspect: 5
            // × 16/9 ≈ 8.9.
            halfH = ortho; halfW = ortho * aspect;
            // Visuals live 3 units beyond each screen edge, so they are set up before they come
            // into view.
            float left = camX - halfW - 3f, right = camX + halfW + 3f;   // lifetime band (cull next frame)
            lastLeft = left; lastRight = right;
            var ents = level.Ents;
            UpdateMusicDrive(songTime, dt);
            // One block serves all gates and the boundary glass. Each renderer takes its values
            // when SetPropertyBlock is called, so it is refilled before every such call.
            if (glassBlock == null) glassBlock = new MaterialPropertyBlock();   // shared by gates + boundary glass
            Gfx.Glass.SetFloat("_T", Now); Gfx.Glass.SetFloat("_Pulse", Drive);

            // Backdrop song-state.
            backdrop.transform.localScale = new Vector3(halfW * 2 + .5f, halfH * 2 + .5f, 1);
            backdropMat.SetColor("_Top", Pal.Top); backdropMat.SetColor("_Bottom", Pal.Bottom);
            backdropMat.SetColor("_Accent", Pal.Secondary); backdropMat.SetColor("_Grid", Pal.Grid);
            backdropMat.SetFloat("_Pulse", Drive); backdropMat.SetFloat("_Beat", (float)level.Map.ToBeat(songTime));
            backdropMat.SetFloat("_Scroll", scroll); backdropMat.SetFloat("_Aspect", aspect);
            backdropMat.SetFloat("_T", Now);
            backdropMat.SetFloat("_Energy", Energy);
            backdropMat.SetFloat("_Flip", Mirrored ? 1f : 0f);
            backdropMat.SetFloat("_ViewH", halfH * 2);
            Wave = Mathf.Max(0f, Wave - dt * 1.2f);
            backdropMat.SetFloat("_Wave", Wave);
            backdropMat.SetFloat("_Rain", Rain);
            // Song looks: song-state uniforms + weather; the classic backdrops ignore these entirely.
            if (!Look.Classic)
            {
                var map = level.Map;
                float gm = GameSettings.MotionScale;
                backdropMat.SetFloat(SnareId, snareEnv * (0.35f + 0.65f * Look.Bounce) * gm);
                backdropMat.SetFloat(HatId, hatEnv * (0.35f + 0.65f * Look.Stutter) * gm);
                backdropMat.SetFloat(DuckId, Look.Pump * Kick * 0.13f * gm);
                double bar = map.ToBar(songTime);
                backdropMat.SetFloat(SwellId, Look.Glide * (0.5f + 0.5f * Mathf.Sin((float)bar * Mathf.PI)));
                backdropMat.SetFloat(HeatId, Mathf.Max(0f, heat));
                backdropMat.SetFloat(BreathId, Breath);
                // Time in sixteenths since the map offset, for example 2.0 s past the offset with
                // 0.125 s sixteenths gives 16.
                backdropMat.SetFloat(Song16Id, (float)((songTime - map.offset) / map.Sixteenth));
                backdropMat.SetFloat(BarId, (float)bar);
                backdropMat.SetFloat(DropAgeId, dropAge);
                backdropMat.SetFloat(BeatLenId, (float)map.Beat);
                backdropMat.SetFloat(PowerId, power);
                float qw = halfW * 2 + 0.5f, qh = halfH * 2 + 0.5f;   // backdrop quad extent
                // The bird's position is mapped into the quad's 0..1 UV space; the camera centre
                // is (0.5, 0.5).
                backdropMat.SetVector(OriginId, new Vector4(0.5f + (BirdX - camX) / qw,
                    0.5f + (BirdY - camY) / qh, 0, 0));
                UpdateWeather(dt, camX);
            }
            glassBlock.SetFloat(MatId, Look.GateMat);

            // Parallax shapes: scrolled with the camera at depth-proportional parallax.
            float shapeSpace = halfW * 2 + 8;
            foreach (var sh in shapes)
            {
                float ox = Mathf.Repeat(sh.bx - camX * sh.depth, shapeSpace) - shapeSpace * 0.5f;
                float oy = sh.cy + Mathf.Sin(Now * 0.3f + sh.bx) * 0.3f;
                sh.s.transform.localPosition = new Vector3(ox, oy, 0);
                sh.s.transform.localRotation = Quaternion.Euler(0, 0, Now * sh.rotV);
                float beatScale = 1f + Kick * 0.08f * (1f - sh.depth);
                sh.s.transform.localScale = Vector3.one * sh.size * beatScale;
                float alpha = 0.05f + sh.depth * 0.22f;
                alpha *= 0.7f + Energy * 0.5f; alpha += Kick * 0.05f;   // breathes with the playback
                var col = Color.Lerp(Pal.Secondary, Pal.Primary, sh.depth * 2);
                col.a = alpha * 0.55f;
                sh.s.color = col;
            }

            UpdateBounds(camX, camY);
            UpdateBeatRail(camX, songTime);
            UpdateSwoopGuide(left, right);

            // Release whatever has scrolled well behind the camera.
            toRelease.Clear();
            // Release happens 2 units further left than the band edge. This margin stops a visual
            // near the edge from being released and acquired again frame after frame.
            foreach (var kv in live) if (kv.Value.E.X < left - 2f) toRelease.Add(kv.Key);
            // Keys are gathered first because the dictionary cannot be modified while it is being
            // enumerated.
            foreach (var key in toRelease) { Release(live[key]); live.Remove(key); }

            // Activate everything in [left, right]; entities are x-sorted.
            lo = LowerBoundX(left - 3f);
            for (int i = lo; i < ents.Count; i++)
            {
                var e = ents[i];
                if (e.X > right) break;
                if (e.X < left) continue;
                EV ev;
                // Unwanted entities get no visual and are checked again every frame, so one that
                // becomes wanted later still appears. `used` is indexed by entity index and must
                // cover every entity.
                if (!live.TryGetValue(i, out ev)) { if (!Wanted(e, used)) continue; ev = Acquire(e); live[i] = ev; }
                // Animation runs before the killer marking, so the marking overrides the colours
                // of this frame.
                Animate(ev, used[i], dt);
                if (i == Killer) MarkKiller(ev);
            }
        }

        /// Entities of a kind in the last live band: how many are shown vs. how many exist.
        public (int shown, int total) VisibleCount(EntKind kind)
        {
            int shown = 0, total = 0;
            foreach (var kv in live)
            {
                var ev = kv.Value;
                // Hidden visuals (inactive, such as collected notes) are counted in total but not
                // in shown.
                if (ev.E.Kind == kind && ev.Go.activeSelf && ev.E.X >= lastLeft && ev.E.X <= lastRight) shown++;
            }
            foreach (var e in level.Ents)
                if (e.Kind == kind && e.X >= lastLeft && e.X <= lastRight) total++;
            return (shown, total);
        }

        /// Beat rail under the floor: a tick per beat, taller on bar lines, flashing as each beat passes.
        void UpdateBeatRail(float camX, double songTime)
        {
            var map = level.Map;
            float railY = -4.92f;
            float width = halfW * 2 + 4f;
            railLine.transform.position = new Vector3(camX, railY, 0);
            railLine.transform.localScale = new Vector3(width, 0.025f, 1);
            railLine.color = Pal.Primary.WithA(0.28f);
            // Ticks are placed by time, so the search begins about 0.9 of the screen-plus-margin
            // travel time in the past, converted to beats.
            double lead = (halfW + 3f) / Mathf.Max(1f, Speed);
            int beat = (int)System.Math.Floor(map.ToBeat(songTime - lead * 0.9));
            int shown = 0;
            // The loop stops at the right margin or when the 48-tick pool runs out, whichever
            // comes first.
            for (; shown < railTicks.Count; beat++)
            {
                double t = map.BeatTime(beat);
                float x = (float)level.XAt(t);
                if (x > camX + halfW + 3f) break;
                var tick = railTicks[shown++];
                // Ticks still left of the margin consume a pool slot but stay hidden.
                tick.enabled = x > camX - halfW - 3f;
                // The double modulo keeps bar lines correct for negative beats, for example beat
                // −4 counts as a bar line.
                bool barLine = (beat % 4 + 4) % 4 == 0;
                float age = (float)(songTime - t);
                // Flash decays linearly to 0 over 0.25 s after the beat and is 0 before it.
                float flash = age >= 0f && age < 0.25f ? 1f - age / 0.25f : 0f;
                tick.transform.position = new Vector3(x, railY, 0);
                tick.transform.localScale = new Vector3(0.05f, (barLine ? 0.34f : 0.18f) * (1f + flash * 0.8f), 1);
                tick.color = Color.Lerp(Pal.Primary, Color.white, flash * 0.7f)
                    .WithA((barLine ? 0.75f : 0.45f) * (0.6f + Kick * 0.4f + flash * 0.4f));
            }
            // Ticks not placed this frame are hidden, so stale ones from a wider view do not
            // linger.
            for (; shown < railTicks.Count; shown++) railTicks[shown].enabled = false;
        }

        /// First entity whose X is ≥ x (entities are x-sorted, so a binary search).
        int LowerBoundX(float x)
        {
            var ents = level.Ents;
            int lo = 0, hi = ents.Count;
            while (lo < hi) { int m = (lo + hi) >> 1; if (ents[m].X < x) lo = m + 1; else hi = m; }
            return lo;
        }

        /// Whether an entity gets a visual at all.
        bool Wanted(Ent e, bool[] used)
        {
            switch (e.Kind)
            {
                case EntKind.Note: return !used[e.Index] && !NoDots;
                case EntKind.Coin: return !used[e.Index];
                case EntKind.Checkpoint: return ShowCheckpoints;
                case EntKind.Bolt: return false;
                // A negative B means no speed visual is shown.
                case EntKind.SpeedPortal: return e.B >= 0f;
                default: return true;
            }
        }

        /// Ceiling and floor: glass slabs, bright edge lines and a glow that follows gravity.
        void UpdateBounds(float camX, float camY)
        {
            float width = halfW * 2 + 4f;
            float edgeY = (float)Flight.Ceiling, depth = 4.6f;
            ceilFill.transform.position = new Vector3(camX, edgeY + depth * 0.5f, 0);
            ceilFill.transform.localScale = new Vector3(width, depth, 1);
            floorFill.transform.position = new Vector3(camX, -edgeY - depth * 0.5f, 0);
            floorFill.transform.localScale = new Vector3(width, depth, 1);
            // The blend uses unscaled time at 5/s, so the ceiling and floor glow swap fully in 0.2
            // s even when game time is slowed or paused.
            groundF = Mathf.MoveTowards(groundF, Grav > 0 ? 1f : 0f, Time.unscaledDeltaTime * 5f);
            bool styled = !Look.Classic;
            float popAmt = styled ? 0.35f : 0.9f;
            Color fill = styled ? (Pal.Primary * 0.85f).WithA(1f) : Pal.Primary;
            ceilFill.color = fill;
            floorFill.color = fill;
            if (glassBlock == null) glassBlock = new MaterialPropertyBlock();
            glassBlock.SetVector(SizeId, new Vector4(width, depth, 0f, 0f));
            // Pop goes to the ceiling when gravity is reversed and to the floor otherwise. Each
            // slab's values must be set before its own SetPropertyBlock call.
            glassBlock.SetFloat(PopId, (1f - groundF) * popAmt);
            glassBlock.SetFloat(CapId, 0f);
            ceilFill.SetPropertyBlock(glassBlock);
            glassBlock.SetFloat(PopId, groundF * popAmt);
            glassBlock.SetFloat(CapId, 1f);
            floorFill.SetPropertyBlock(glassBlock);

            // Grids and edges are kept configured but hidden.
            ceilGrid.size = new Vector2(width + 1f, depth);
            floorGrid.size = new Vector2(width + 1f, depth);
            ceilGrid.drawMode = SpriteDrawMode.Simple;
            floorGrid.drawMode = SpriteDrawMode.Simple;
            ceilGrid.sprite = Gfx.Px;
            floorGrid.sprite = Gfx.Px;
            ceilGrid.sharedMaterial = Gfx.Add;
            floorGrid.sharedMaterial = Gfx.Add;
            ceilGrid.transform.position = new Vector3(camX, edgeY + 0.32f, 0);
            floorGrid.transform.position = new Vector3(camX, -edgeY - 0.32f, 0);
            ceilGrid.transform.localScale = new Vector3(width, 0.05f, 1);
            floorGrid.transform.localScale = new Vector3(width, 0.05f, 1);
            ceilGrid.enabled = false;
            floorGrid.enabled = false;
            ceilEdge.enabled = false;
            floorEdge.enabled = false;

            Color lineCol = styled ? Color.Lerp(Pal.Primary, Color.white, 0.3f).WithA(0.5f)
                                   : Color.Lerp(Pal.Primary, Color.white, 0.55f).WithA(0.75f);
            ceilLine.transform.position = new Vector3(camX, edgeY + 0.02f, 0);
            ceilLine.transform.localScale = new Vector3(width, 0.04f, 1);
            floorLine.transform.position = new Vector3(camX, -edgeY - 0.02f, 0);
            floorLine.transform.localScale = new Vector3(width, 0.04f, 1);
            ceilLine.color = lineCol;
            floorLine.color = lineCol;

            Color edgeCol = Color.Lerp(Pal.Block, Pal.Primary, 0.15f);
            edgeCol.a = 1f;
            ceilEdge.transform.position = new Vector3(camX, edgeY + 0.09f, 0);
            ceilEdge.transform.localScale = new Vector3(width, 0.1f, 1);
            floorEdge.transform.position = new Vector3(camX, -edgeY - 0.09f, 0);
            floorEdge.transform.localScale = new Vector3(width, 0.1f, 1);
            ceilEdge.color = edgeCol;
            floorEdge.color = edgeCol;

            // The glow is strongest on the side gravity pulls toward.
            Color glow = Pal.Primary;
            glow.a = styled ? 0.09f + Drive * 0.07f : 0.2f + Kick * 0.14f;
            float glowMax = styled ? 1.25f : 1.9f;
            ceilGlow.transform.position = new Vector3(camX, edgeY, 0);
            ceilGlow.transform.localRotation = Quaternion.Euler(0, 0, 90f);
            ceilGlow.transform.localScale = new Vector3(1.6f, width, 1);
            floorGlow.transform.position = new Vector3(camX, -edgeY, 0);
            floorGlow.transform.localRotation = Quaternion.Euler(0, 0, 90f);
            floorGlow.transform.localScale = new Vector3(1.6f, width, 1);
            // At groundF = 1 (normal gravity) the ceiling glow sits at 0.35 of base and the floor
            // at glowMax; reversed gravity swaps them.
            ceilGlow.color = glow.WithA(glow.a * Mathf.Lerp(glowMax, 0.35f, groundF));
            floorGlow.color = glow.WithA(glow.a * Mathf.Lerp(0.35f, glowMax, groundF));
        }

        EV Acquire(Ent e)
        {
            if (!pool.TryGetValue(e.Kind, out var stack)) { stack = new Stack<EV>(); pool[e.Kind] = stack; }
            var ev = stack.Count > 0 ? stack.Pop() : Build(e.Kind);
            // Hit is reset so a pooled visual does not replay the pop left over from its previous
            // entity; Born marks the fresh use.
            ev.E = e; ev.Hit = -100f; ev.Born = Now;
            ev.Go.SetActive(true);
            // Every transform is reset here because Animate changes position, scale and rotation
            // only for some kinds.
            ev.T.position = new Vector3(e.X, e.Y, 0);
            ev.T.localScale = Vector3.one;
            ev.T.localRotation = Quaternion.identity;
            Configure(ev);
            return ev;
        }

        void Release(EV ev)
        {
            ev.Go.SetActive(false);
            // The stack for this kind always exists, because the visual came through Acquire,
            // which creates it.
            pool[ev.E.Kind].Push(ev);
        }
    }
}
