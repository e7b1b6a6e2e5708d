/*
 * Builds each rendered frame's look from song time and frame delta. Present turns the beat map,
 * the level and the flight simulation into beat pulses, drop and transition effects, palette
 * blending, camera placement, world, flock and particle updates, HUD state and post-processing
 * values. It shares fields such as kick, flash, shake, zoomPunch, chroma, pal and lastDropCheck:
 * early steps raise them and later steps in the same call decay or consume them. One-shot effects
 * compare lastDropCheck, which holds the previous frame's time, against the current time.
 * CaptureAt stages a chosen moment by driving Frame at a fixed 1/60 s step under a manual clock,
 * and FinishTime gives the level's end in seconds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Renrovia
{
    public sealed partial class RenroviaGame : MonoBehaviour
    {
        // ------ Boss fights ------
        private string bossKind = "";
        private readonly List<BossPhase> bossPhases = new List<BossPhase>();
        private int bossTelegraphed = -1;
        private readonly float[] calmSpec = new float[512];
        private readonly float[] calmBand = new float[24];
        private readonly float[] calmBandPrev = new float[24];
        private float calmFluxAvg = 0.01f;
        private float calmLowAvg = 0.01f;
        /// <summary>
        /// Seeded with a constant, so this generator yields the same sequence on every run.
        /// </summary>
        private System.Random calmRng = new System.Random(7);
        private readonly List<int> runInput = new List<int>();
        private int tailBar = int.MinValue;
        /// <summary>
        /// Party players; in versus mode Present shows the highest combo among them.
        /// </summary>
        private readonly List<PartyPlayer> pp = new List<PartyPlayer>();
        private int pHarmonyStep = -100000; private int pTurn = -1;
        private readonly int[] relayFalls = new int[4];
        /// <summary>
        /// Header colour passed to the results panel for party runs.
        /// </summary>
        private UnityEngine.Color partyHead = Color.white; bool lowLatency = true;
        private readonly bool[] schoolShown = new bool[16];
        private int schoolCard = -1;
        private int schoolSlow = -1;
        private double schoolBaseRate = 1d;
        private int schoolRetry = -1;
        private int echoLast16 = int.MinValue;
        private double echoSettledBar = -1d;
        private int wireLast16 = int.MinValue;
        private int storyWorld = -1;
        private string signature = "";
        private float gullT = -1f;
        private int zenLastPhrase = -1;
        private int zenFallPhrase = -1;
        public string LevelId = "bitrush";
        private string fpsText = "";
        /// <summary>
        /// Handed to Achievements.TakeNew when the solo results screen opens.
        /// </summary>
        private List<Achievements.Def> newAch = new List<Achievements.Def>();
        /// <summary>
        /// -1 means no section has been entered yet, so the first section snaps the palette instead
        /// of blending to it.
        /// </summary>
        private int sectionIdx = -1;
        /// <summary>
        /// int.MinValue marks that no sixteenth has been processed, so the first frame handles only
        /// the current sixteenth.
        /// </summary>
        private int last16 = int.MinValue;
        private Color flashColor = Color.white;      // coloured flashes for drops/twists
        private float newBestSfxAt = -1f;
        private string customStatus = "";
        private List<int> movements = new List<int>();
        /// <summary>
        /// Saturation multiplier: falls toward 0.35 within about 0.15 s of a death and returns to 1
        /// over about 0.25 s otherwise.
        /// </summary>
        private float deathSat = 1f;
        private bool isHomeSong = true;
        private readonly List<int> tapQueue = new List<int>();
        /// <summary>
        /// CaptureAt sets this to 0 for a normal capture and to 99 for the countdown capture.
        /// </summary>
        private int countShown = 99;

        private void Present(double t, float dt)
        {
            int s16 = map.SixteenthAt(t);
            if ((state == State.Playing || state == State.Title || state == State.Complete) && s16 != last16)
            {
                // Catches up skipped sixteenths one at a time, e.g. last16 10 and s16 13 processes
                // 11, 12 and 13. On the first frame, after a jump of more than 8, or when time
                // moved backward, only the current sixteenth is processed.
                int from = last16 == int.MinValue || s16 - last16 > 8 || s16 < last16 ? s16 : last16 + 1;
                for (int i = from; i <= s16; i++)
                {
                    // Only sixteenths with strength above 0.45 raise kick, and kick keeps the
                    // largest value seen.
                    float k = map.Kick16(i);
                    if (k > 0.45f) kick = Mathf.Max(kick, k);
                    // The double modulo keeps negative sixteenths in preroll on the grid, e.g. i =
                    // -4 gives 0 and pulses.
                    if ((i % 4 + 4) % 4 == 0) beatPulse = 1f;
                }
                last16 = s16;
            }
            // Exponential decay that does not depend on frame rate: after 0.1 s kick is multiplied
            // by e^-0.75, about 0.47.
            kick *= Mathf.Exp(-dt * 7.5f); beatPulse *= Mathf.Exp(-dt * 6f);
            float target = map.Energy16(s16);
            // The 1 - exp(-dt*k) factor makes this smoothing behave the same at any frame rate.
            energy = Mathf.Lerp(energy, target, 1f - Mathf.Exp(-dt * 2f));

            // ---- drop impact ----
            if (state == State.Playing || state == State.Complete)
            {
                foreach (int bar in Level.DropBars)
                {
                    double db = map.BarTime(bar);
                    // Fires once, on the frame whose span from the previous time to t crosses the
                    // drop bar. Seeking back before the bar and playing through it again fires it
                    // again.
                    if (lastDropCheck < db && t >= db)
                    {
                        flash = 0.55f; flashColor = Color.white; shake = Mathf.Max(shake, 0.4f);
                        zoomPunch = 0.09f; chroma = 0.03f;
                        var at = BirdPos();
                        Fx.Shockwave(at, Color.white, 0.5f, 9f, 0.7f);
                        // Rumble only for a human player during play, never under autoplay or on
                        // the completion screen.
                        if (state == State.Playing && !Sim.IsAuto)
                            Controls.Rumble(RumbleDrop.x, RumbleDrop.y, RumbleDrop.z);
                        Fx.Burst(at, 40, pal.Primary, 6f, 20f, 0.8f, 0.35f, Shape.Streak, 1.2f, 0, 0, 360, true, true);
                    }
                }
            }
            // ---- authored transitions: freeze, swell and impact, at the bar after ----
            if (accentsFor != Level && Level != null) { accents = LevelGen.Accents(map, Level); accentsFor = Level; }
            if (state == State.Playing || state == State.Complete)
            {
                var acc = accents;
                // Each accent is (fromBar, toBar, kind). Kind 1 also freezes from fromBar until
                // toBar, and the impact always lands at toBar.
                if (acc != null) foreach (var (fromBar, toBar, kind) in acc)
                {
                    double at = map.BarTime(fromBar), impactAt = map.BarTime(toBar);
                    // Freeze length is the gap in seconds between the two bars, e.g. 2 s apart
                    // gives freezeUntil 2, counted down below.
                    if (kind == 1 && lastDropCheck < at && t >= at) freezeUntil = (float)(impactAt - at);
                    if (lastDropCheck < impactAt && t >= impactAt)
                    {
                        // Every kind except 2 gets the larger impact.
                        bool big = kind != 2;
                        flash = Mathf.Max(flash, big ? 0.42f : 0.32f); flashColor = Color.white;
                        shake = Mathf.Max(shake, big ? 0.28f : 0.2f);
                        zoomPunch = Mathf.Max(zoomPunch, big ? 0.06f : 0.045f);
                        chroma = Mathf.Max(chroma, 0.02f);
                        var birdAt = BirdPos();
                        Fx.Shockwave(birdAt, Color.white, 0.35f, big ? 7f : 5.5f, 0.55f);
                        if (state == State.Playing && !Sim.IsAuto) Controls.Rumble(0.25f, 0.35f, 0.14f);
                        Fx.Burst(birdAt, big ? 26 : 16, pal.Primary, 5f, 16f, 0.6f, 0.3f, Shape.Streak, 1.2f, 0, 0, 360, true, true);
                    }
                }
            }
            if (freezeUntil > 0) freezeUntil -= dt;
            // Must follow both edge-trigger loops, or every drop and accent would fire again on
            // later frames.
            lastDropCheck = t;

            // Negative bars in preroll are clamped to 0, so the first section applies before the
            // song starts.
            int idx = map.SectionIndexAtBar(System.Math.Max(0, map.ToBar(t)));
            if (idx != sectionIdx)
            {
                bool first = sectionIdx < 0;
                sectionIdx = idx;
                palTarget = SongLook.For(map).PaletteFor(map.sections[idx].style);
                bool isDrop = Level.DropBars.Contains(map.sections[idx].startBar);
                // The first section and sections that start on a drop bar snap the palette at
                // once; other changes blend in over the following frames.
                if (first || isDrop) pal = palTarget;
                // Sends a wave through the world on every section change except the first.
                if (!first) world.Wave = 1f;
            }
            pal = Palette.Lerp(pal, palTarget, 1f - Mathf.Exp(-dt * 3f));
            // The clamp keeps the lookup in range even while sectionIdx is still -1.
            string style = map.sections[Mathf.Clamp(sectionIdx, 0, map.sections.Length - 1)].style;
            bool isDropLike = style == "drop" || style == "drop2" || style == "final" || style == "final2";
            EchoBlink(style);

            // ---- camera: show the level ahead, not just the next jump ----
            float aspect = Cam.aspect > 0.1f ? Cam.aspect : 1.7777778f;
            float sp = (float)Level.SpeedAt(t);
            // Zoom widens by 0.3 per unit of speed above 8, e.g. speed 12 gives 6.2 + 1.2 = 7.4.
            // It grows by 15% for a mini bird outside the title and is then scaled for export.
            float wantOrtho = (6.2f + Mathf.Max(0, sp - 8f) * 0.3f)
                * (Sim.Bird.Mini && state != State.Title ? 1.15f : 1f)
                * ExportOrthoScale;
            if (camOrtho <= 0) camOrtho = wantOrtho; // so the very first zoom-out tick never explodes
            // Zooms out faster (rate 3.5) than it zooms back in (rate 2).
            camOrtho = Mathf.Lerp(camOrtho, wantOrtho, 1f - Mathf.Exp(-dt * (wantOrtho > camOrtho ? 3.5f : 2f)));
            float ortho = camOrtho;
            zoomPunch = Mathf.Lerp(zoomPunch, 0, 1f - Mathf.Exp(-dt * 5f));
            // Movement budget: the drop punch is motion, and the reduce-motion setting
            // has to reach it — otherwise "reduced" is still a slam at every drop.
            float punch = (zoomPunch + (isDropLike ? kick * 0.012f : 0f)) * GameSettings.MotionScale;
            // A smaller ortho size zooms in, e.g. a punch of 0.09 shows 9% less of the world. The
            // kick only adds to the punch in drop-like sections.
            ortho *= 1f - punch;
            Cam.orthographicSize = ortho;
            bool flipped = false;
            // flipped is held false here, so this block only runs to turn a set mirrored flag off.
            // The flash is skipped when rebasedMirror was set, and rebasedMirror is cleared every
            // frame.
            if (flipped != mirrored)
            {
                mirrored = flipped;
                if (!rebasedMirror)
                {
                    flash = Mathf.Max(flash, 0.7f);
                    flashColor = Color.Lerp(pal.Primary, Color.white, 0.5f); chroma = Mathf.Max(chroma, 0.05f);
                    zoomPunch = Mathf.Max(zoomPunch, 0.06f);
                }
                dove.SnapFlip();
            }
            rebasedMirror = false;
            // Resetting the projection every frame means the vertical flip is applied once, not
            // compounded across frames.
            Cam.ResetProjectionMatrix();
            if (mirrored) Cam.projectionMatrix = Matrix4x4.Scale(new Vector3(1, -1, 1)) * Cam.projectionMatrix;
            hud.Mirror = mirrored;

            float halfW = ortho * aspect;
            // The camera sits 0.52 half-widths ahead of the bird, e.g. ortho 6.2 at 16:9 gives
            // halfW of about 11.0 and a lead of about 5.7, so the bird sits left of centre.
            float lookAhead = -halfW * 0.52f;
            float px = (float)Level.XAt(t); // level-space lead
            // Draw the bird where it is this rendered frame, not where the last physics step left it.
            double o = (state == State.Dead || preroll) ? 0
                : Math.Min(Flight.Step, Math.Max(0, t - Flight.ToTime(Sim.Step)));
            // Gravity is scaled by the bird's G when positive and eased off linearly during a
            // hang, e.g. Hang at half of HangSteps gives half gravity.
            double gAccel = Flight.Gravity * (Sim.Bird.G > 0 ? Sim.Bird.G : 1.0)
                * (Sim.Bird.Hang > 0 ? (1.0 - Sim.Bird.Hang / (double)Flight.HangSteps) : 1.0);
            // Kinematic extrapolation y + v*o - g*o²/2, with Grav setting which way gravity pulls.
            float py = (float)(Sim.Bird.Y + Sim.Bird.Vy * o - 0.5 * gAccel * Sim.Bird.Grav * o * o);
            if (preroll) py += Mathf.Sin(clock * 3.3f) * 0.08f;
            if (partyRun && state != State.Title) py = PartyLeadY(o, py);
            // Drift is applied on top of the bird and shrinks toward zero at 2.5 units per second;
            // party runs skip it.
            if (driftOffset != 0f && !partyRun) { py += driftOffset; driftOffset = Mathf.MoveTowards(driftOffset, 0f, dt * 2.5f); }
            // The camera follows only a tenth of the bird's height, clamped to ±0.4, so big climbs
            // barely move the view.
            camY = Mathf.Lerp(camY, Mathf.Clamp(py * 0.1f, -0.4f, 0.4f), 1f - Mathf.Exp(-dt * 3f));
            shake = Mathf.MoveTowards(shake, 0, dt * 1.7f);
            // Squaring makes small shakes faint, e.g. 0.4 becomes 0.16. It is scaled by the motion
            // setting and cut to 20% in zen.
            float shakeMag = shake * shake * GameSettings.MotionScale * (ZenMode ? 0.2f : 1f);
            // Perlin noise sampled along the clock gives smooth jitter in -1..1 rather than
            // per-frame random jumps.
            float nx = Mathf.PerlinNoise(clock * 28f, 0.3f) * 2f - 1f;
            float ny = Mathf.PerlinNoise(0.7f, clock * 28f) * 2f - 1f;
            float nr = Mathf.PerlinNoise(clock * 21f, 4.1f) * 2f - 1f;
            float cx = px - lookAhead;
            Cam.transform.position = new Vector3(cx + nx * shakeMag * 0.45f, camY + ny * shakeMag * 0.45f, -10f);
            // In final2 the camera sways ±1.2 degrees with a period of four beats (sin of
            // beat·π/2).
            float spin = style == "final2" ? Mathf.Sin((float)map.ToBeat(t) * Mathf.PI * 0.5f) * 1.2f * GameSettings.MotionScale : 0f;
            Cam.transform.rotation = Quaternion.Euler(0, 0, nr * shakeMag * 3f + spin);

            world.Pal = pal;
            WorldView.EchoReach = (float)(sp * map.Beat);
            world.BirdX = px;
            world.BirdY = py;
            world.Preroll = preroll && state == State.Playing;
            world.Speed = sp;
            world.Mirrored = false;
            world.Grav = Sim.Bird.Grav;
            // Rain targets 1 in breakdown, bridge and outro, 0.5 in verse and 0 elsewhere, moving
            // at 0.5 per second.
            world.Rain = Mathf.MoveTowards(world.Rain, style == "breakdown" || style == "bridge" || style == "outro" ? 1f : (style == "verse" ? 0.5f : 0f), dt * 0.5f);
            world.Kick = Mathf.Max(kick, beatPulse * 0.35f);
            // Fractional part of the current beat, 0 up to just under 1.
            world.BeatPhase = (float)(map.ToBeat(t) - System.Math.Floor(map.ToBeat(t)));
            world.Energy = energy;
            world.Now = clock;
            world.Tick(cx, camY, ortho, aspect, t, dt, partyRun ? PartyDisplayUsed() : Sim.Used, px, flipped);
            BossTick(t, dt);
            // The flock gathers into a murmuration while a murmuration piece is playing.
            {
                double bm = map.ToBar(t);
                float murTarget = 0f;
                // A murmuration piece counts from its start bar until half a bar past its end bar.
                foreach (var q in Level.Pieces) if (q.Item1 == "murmuration" && bm >= q.Item2 && bm < q.Item3 + 0.5) murTarget = 1f;
                // The flock gathers at 1.2 per second and disperses more slowly, at 0.6 per
                // second.
                murmur = Mathf.MoveTowards(murmur, murTarget, dt * (murTarget > murmur ? 1.2f : 0.6f));
                // In party runs PartyPresent draws the birds, and the single dove and flock
                // updates below are skipped.
                if (partyRun) PartyPresent(px, o, dt, py);
                else
                {
                flock?.Tick(clock, new Vector2(px, py), (float)Sim.Bird.Vy, Sim.Bird.Grav, Sim.Bird.Mini, dt, (float)map.Beat, kick, pal.Primary, pal.Secondary, true, Gfx.EaseOutCubic(murmur));
                ApplyPlumage(dove, pal.Primary, pal.Secondary);
                dove.SetEcho(world.Look.Classic || state == State.Dead ? 0f : world.Breath);
                if (state != State.Dead)
                {
                    dove.ScrollSpeed = (float)Level.SpeedAt(t);
                    dove.SetStreak(Sim.Combo);
                    dove.Pose(new Vector2(px, py), (float)Sim.Bird.Vy, Sim.Bird.Grav, Sim.Bird.Mini, dt, kick);
                    sparkleTimer += dt;
                    // Emits one sparkle per 0.07 s of frame time, so a slow 0.2 s frame emits two
                    // and carries 0.06 s over.
                    while (sparkleTimer > 0.07f)
                    {
                        sparkleTimer -= 0.07f;
                        Fx.Emit(new Vector2(px - 0.3f, py + UnityEngine.Random.Range(-0.08f, 0.08f)),
                            new Vector2(UnityEngine.Random.Range(-1.5f, -0.3f), UnityEngine.Random.Range(-0.5f, 0.5f)),
                            0.45f, 0.12f, 0, Color.Lerp(pal.Primary, Color.white, 0.4f), Gfx.WithA(pal.Secondary, 0), Shape.Sparkle, true, 1f, 0, 0, 200f);
                    }
                    }
                }
            }
            StoryTick(t, dt, px, py, halfW);
            DrawStorm(t, dt, cx, halfW);
            EchoDraw(dt);
            if (state == State.Playing || state == State.Title)
            {
                // Only the low two zone bits matter. Bit 1 means lift (warm, slower upward streaks
                // every 0.035 s); otherwise fast streaks every 0.02 s. Direction flips with
                // gravity.
                byte zone = (byte)(Level.ZoneAt(Flight.ToStep(t)) & 3);
                DrawGlideRibbons(t, dt, px, halfW);
                if (zone != 0) { airTimer += dt; float every = (zone & 1) != 0 ? 0.035f : 0.02f;
                    while (airTimer > every) { airTimer -= every;
                        bool lift = (zone & 1) != 0;
                        float side = Sim.Bird.Grav;
                        var wp = new Vector2(px + UnityEngine.Random.Range(-2.5f, 7f), py + UnityEngine.Random.Range(-4.2f, 1.5f) * side);
                        var wv = new Vector2(UnityEngine.Random.Range(-0.4f, 0.4f), (lift ? UnityEngine.Random.Range(3.5f, 6.5f) : UnityEngine.Random.Range(10f, 16f)) * side);
                        var wc = Color.Lerp(lift ? new Color(1f, 0.78f, 0.5f) : Color.white, pal.Primary, 0.35f);
                        Fx.Emit(wp, wv, lift ? 0.9f : 0.35f, lift ? 0.07f : 0.05f, 0, Gfx.WithA(wc, lift ? 0.45f : 0.55f), Gfx.WithA(wc, 0), Shape.Streak, true, 0.4f, 0, 90f, 0, true); } }
            }

            dustTimer += dt;
            // Ambient dust across the visible width every 0.12 s, carrying leftover time like the
            // sparkles.
            while (dustTimer > 0.12f)
            {
                dustTimer -= 0.12f;
                Fx.Emit(new Vector2(cx + UnityEngine.Random.Range(-halfW, halfW + 2f), UnityEngine.Random.Range(-4f, 4f)),
                    new Vector2(UnityEngine.Random.Range(-0.6f, -0.1f), UnityEngine.Random.Range(-0.15f, 0.15f)),
                    3f, 0.12f, 0.04f, Gfx.WithA(pal.Secondary, 0.35f), Gfx.WithA(pal.Primary, 0), Shape.Glow);
            }
            // Speed is felt in drawn streaks, not a whole-screen zoom wobble
            if (Level.SpeedAt(t) >= 9.5 || clock < speedBurstUntil || TailwindAt(t))
            {
                // Speed streaks only during play, at speed 9.5 or more, inside a speed burst, or
                // in a tailwind.
                if (state == State.Playing)
                {
                    speedTimer += dt;
                    while (speedTimer > 0.03f)
                    {
                        speedTimer -= 0.03f;
                        Fx.Emit(new Vector2(cx + halfW + 0.5f, UnityEngine.Random.Range(-4.2f, 4.2f)),
                            new Vector2(-34f, 0f), 0.5f, 0.5f, 0.3f, Gfx.WithA(Color.white, 0.18f), Gfx.WithA(pal.Primary, 0), Shape.Streak, true);
                    }
                }
            }

            // && binds tighter than ||, so toasts are allowed on an uncovered title screen or
            // while paused.
            toast.Allowed = state == State.Title && !songSelect.IsOpen && !MenuPageOpen || state == State.Paused;
            // Closes the results screen as soon as the state leaves Complete.
            if (results.Visible && state != State.Complete) results.Hide();
            hud.Layout(ortho, aspect);
            hud.SetPalette(pal);

            // Progress is the sim step over the finish step, clamped to 0..1; after a death it
            // holds the recorded death percent.
            float prog = Mathf.Clamp01((float)Sim.Step / Level.FinishStep);
            if (state == State.Dead) prog = deathPercent;
            if (partyRun) {
                // Versus shows the best individual combo; other party modes show the team combo.
                int bc = 0; foreach (var x in pp) bc = Math.Max(bc, x.Sim.Combo);
                hud.Gameplay(clock, prog, 0, pTeamNotes, Party.Versus ? bc : pTeamCombo, false, kick, attempt, state != State.Title);
                hud.Coins(pCoinMask, coinMask, false, state != State.Title);
            } else {
                hud.Gameplay(clock, prog, practice ? bestPractice : best, Sim.Notes, Sim.Combo, practice, kick, attempt, state != State.Title);
                hud.Coins(Sim.CoinMask, coinMask, practice, state != State.Title);
            }

            // Beats are counted from the run's start step; a run starting at step 0 uses the song
            // beat directly.
            float beat = (float)(map.ToBeat(t) - map.ToBeat(Flight.ToTime(runStartStep)));
            if (runStartStep == 0) beat = (float)map.ToBeat(t);
            hud.CountIn(beat, false);
            if (!partyRun) dove.SetGhost(preroll ? 0.7f : 1f);
            SchoolSlowTick();
            Controls.WatchPads();
            SchoolHint(t);

            // Title overlays have a fixed priority: modifier cards, song select or menu page, zen,
            // party, options, custom song, then the main title.
            if (state == State.Title)
            {
                // Eases from 0 to 1 over the first 0.6 s of the title state.
                float menuK = Gfx.EaseOutCubic(stateTime / 0.6f);
                hud.Dim(0.38f * menuK);
                string[] titleItems = TitleItems();
                string sub = "";
                if (CustomSong.Active) sub = "YOUR SONG: " + CustomSong.Title + "   " + Mathf.RoundToInt((float)map.bpm) + " BPM   BEST " + Mathf.FloorToInt(best * 100f) + "%";
                // The party subtitle replaces the custom song subtitle when both apply.
                if (Party.Active && Party.Count>0) sub = "PARTY  " + Party.ModeName(Party.Mode) + "   " + Party.Count + " PLAYERS";
                hud.Caption(cardsOpen ? CardExplain(cardsSel) : "", cardsOpen ? 1f : 0f);
                if (cardsOpen) { hud.Title(0f, 0f, null, 0, "", "", 2.35f); hud.Dim(0.85f); hud.Table(1f, CardRows(), cardsSel, "MODIFIERS"); }
                else if (songSelect.IsOpen || MenuPageOpen) { hud.Title(0f, 0f, null, 0, "", "", 2.35f); hud.Dim(0f); }
                else if (zenOpen) { hud.Title(0f, 0f, null, 0, "", "", 2.35f); hud.Dim(0.8f * menuK); hud.Table(1f, ZenRows(), zenSel, "ZEN"); }
                else if (partyOpen) { hud.Title(0f, 0f, null, 0, "", "", 2.35f); hud.Dim(0.8f * menuK); hud.Table(1f, PartyRows(), partySel, "PARTY"); }
                else if (optionsOpen) { hud.Title(0f, 0f, null, 0, "", "", 2.35f); hud.Dim(0.8f * menuK); hud.Options(1f, OptionsMenu(), optSel); }
                else if (customState != CustomState.None) {
                    hud.Title(0f, 0f, null, 0, "", "", 2.35f); hud.Dim(0.6f * menuK);
                    string[] custom = customState == CustomState.Failed ? new[] { customStatus, "BACK" }
                        : new[] { customTitle ?? "", customStatus };
                    hud.Menu(1f, custom, customState == CustomState.Failed ? 1 : 1, 0.6f, CustomItem);
                } else hud.Title(menuK, kick, titleItems, menuSel, sub, "", 2.35f);
                hud.Results(0f, null, Color.white, Color.white);
            }
            else if (state == State.Paused)
            {
                hud.Title(0f, 0f, null, 0, "", "", 2.35f);
                hud.Dim(0.84f);
                hud.Results(0f, null, Color.white, Color.white);
                if (optionsOpen) hud.Options(1f, OptionsMenu(), optSel);
                else hud.Pause(1f, PauseMenu(), pauseSel);
            }
            else
            {
                // On zen completion, results appear only once zen lines exist and resultsAt has
                // passed; until then dim and results stay cleared.
                if (state == State.Complete && ZenMode && !partyRun && (zenLines != null || ZenWantsNextSong))
                {
                    hud.HideMenus();
                    if (zenLines != null && stateTime > resultsAt)
                    {
                        hud.Dim(0.5f * Gfx.EaseOutCubic((stateTime - resultsAt) / 0.6f));
                        hud.Results(Mathf.Clamp01((stateTime - resultsAt) / 0.7f), zenLines, SongSelect.ZenColor, Color.white);
                    }
                    else { hud.Dim(0f); hud.Results(0f, null, Color.white, Color.white); }
                }
                else if (state == State.Complete && stateTime > resultsAt && partyRun)
                {
                    hud.Dim(0.55f * Gfx.EaseOutCubic((stateTime - resultsAt) / 0.5f));
                    hud.HideMenus();
                    hud.Results(Mathf.Clamp01((stateTime - resultsAt) / 0.6f), partyLines, partyHead, Color.white);
                }
                else
                if (state == State.Complete && stateTime > resultsAt)
                {
                    hud.Dim(0f);
                    hud.HideMenus();
                    hud.Results(0f, null, Color.white, Color.white);
                    // resultsShown makes results.Show run once per completion, not every frame.
                    if (!resultsShown)
                    {
                        resultsShown = true;
                        results.Show(new ResultsScreen.Data
                        {
                            Practice = practice, SongTitle = levelEntry != null && !string.IsNullOrEmpty(levelEntry.title) ? levelEntry.title : map.title,
                            Notes = Sim.Notes, NoteCount = Level.NoteCount, BestStreak = Sim.BestCombo, DovesHome = flock != null ? flock.Count : 0,
                            Journey = journeyRun, Extra = BossBanner(), CoinMask = Sim.CoinMask,
                            Attempts = ZenMode ? zenFalls : attempt, Zen = ZenMode, Clear = lastClear, Pal = pal,
                            NewAchievements = Achievements.TakeNew(newAch)
                        });
                    }
                }
                else
                {
                    hud.HideMenus();
                    // When the slow-school overlay draws nothing, dim and results are cleared.
                    if (!SchoolSlowDraw(t))
                    {
                        hud.Dim(0f);
                        hud.Results(0f, null, Color.white, Color.white);
                    }
                }

            }
            // Flash fades linearly at 2.2 per second, chroma exponentially at rate 6.
            flash = Mathf.MoveTowards(flash, 0, dt * 2.2f);
            chroma = Mathf.Lerp(chroma, 0, 1f - Mathf.Exp(-dt * 6f));
            // Zen shows flashes at 35% strength.
            post.Flash = flash * 0.4f * (ZenMode ? 0.35f : 1f);
            post.FlashColor = flashColor; post.Chromatic = chroma;
            deathSat = state == State.Dead ? Mathf.MoveTowards(deathSat, 0.35f, (1f / 0.15f) * dt) : Mathf.MoveTowards(deathSat, 1f, (1f / 0.25f) * dt);

            // Slow zones are where SlowAt is below 0.99. Riser sections want slowmo but do not
            // count as a slow zone, so they ease in over 0.35 s instead of 0.12 s; easing out
            // takes 0.12 s.
            bool slowActive = Level.SlowAt(t) < 0.99 && style != "riser";
            bool wantSlow = (state == State.Playing || state == State.Title) && (style == "riser" || slowActive);
            slowmo = Mathf.MoveTowards(slowmo, wantSlow ? 1f : 0f, dt / (wantSlow ? (slowActive ? 0.12f : 0.35f) : 0.12f));
            world.Breath = slowmo;
            bool frozen = freezeUntil > 0 && state == State.Playing;
            // Full slowmo gives saturation 1.08 * 0.55 and vignette 0.67.
            post.Saturation = 1.08f * deathSat * (1f - 0.45f * slowmo);
            post.Vignette = 0.42f + 0.25f * slowmo;
            // A freeze runs particles at 5% speed; slowmo takes them down to 40%. While dead, the
            // time scale is left as it is.
            if (state != State.Dead) Fx.TimeScale = frozen ? 0.05f : Mathf.Lerp(1f, 0.4f, slowmo);
            if (frozen) { post.Saturation *= 0.55f; post.Vignette += 0.12f; }
            // The duotone look is never used with the classic look; it rises during a freeze at 10
            // per second and fades at 14.
            post.Duotone = world.Look.Classic ? 0f : Mathf.MoveTowards(post.Duotone, frozen ? 0.8f : 0f, dt * (frozen ? 10f : 14f));
            post.DuoDark = Color.Lerp(pal.Top, Color.black, 0.4f);
            post.DuoLight = Color.Lerp(pal.Primary, Color.white, 0.25f);
            // An open menu page clears flash, chroma and duotone and restores normal saturation.
            if (state == State.Title && MenuPageOpen)
            { post.Flash = 0; post.Chromatic = 0; post.Duotone = 0; post.Saturation = 1.08f; }
            // The low-pass cutoff falls from 22 kHz to 6.5 kHz as slowmo rises, only during live
            // play.
            if (!ManualClock && state == State.Playing) snd.SetLowPass(Mathf.Lerp(22000f, 6500f, slowmo), true);
            post.Threshold = 0.95f; post.BloomIntensity = (0.5f + kick * 0.15f) * GameSettings.BloomScale;
            ZenPost(); CalmTick(t, dt); DrawPracticeStrip();
            // With a manual clock, particles advance here at the fixed frame step.
            if (fx != null && fx.ManualTick) fx.Tick(dt);
        }

        public void ShowTitleCard(string title, string artist, float seconds)
        {
            // Null titles or artists show as empty text.
            hud.Big((title ?? "").ToUpperInvariant(), (artist ?? "").ToUpperInvariant(),
                Color.white, Color.Lerp(pal.Primary, Color.white, 0.35f), seconds);
        }

        public double FinishTime
        {
            get
            {
                // With no level loaded the finish time is 0.
                if (Level == null) return 0;
                return Flight.ToTime(Level.FinishStep);
            }
        }

        /// <summary>
        /// Stages the moment t by running Frame at 1/60 s under a manual clock; extra picks an
        /// added scenario such as countdown, death, pause, options, respawn or section.
        /// </summary>
        public void CaptureAt(double t, bool asTitle, string extra = null, double warmup = 1.2)
        {
            ManualClock = true; fx.ManualTick = true;
            if (asTitle) EnterTitle(); else
            {
                practice = false; attempt = 3; BeginAt(0); Sim.Autopilot = true; goShown = true; countShown = 0;
            }

            if (extra == "practice") { practice = true; world.ShowCheckpoints = true; }
            // Runs 0.3 s of frames before t without autopilot, so the countdown is shown as a
            // player would see it.
            if (extra == "countdown")
            {
                Sim.Autopilot = false; countShown = 99; goShown = false;
                for (double p = t - 0.3; p < t; p += 1 / 60.0) Frame(1/60f, p, false);
                Frame(1/60f, t, false); return;
            }

            // Warm-up starts at the later of the current sim time and t - warmup, e.g. t 30 and
            // warmup 1.2 give 28.8 and 72 frames. Events from earlier steps are discarded.
            double start = Math.Max(Flight.ToTime(Sim.Step), t - warmup);
            while (Sim.Step < Flight.ToStep(start)) { Sim.Advance(false); Sim.Events.Clear(); }
            // Reset the world at the warm-up start so the first simulated frame starts clean.
            world.ResetAll(Sim.Step);
            // Setting lastDropCheck to start stops drops before the warm-up from firing on its
            // first frame.
            lastT = start; lastDropCheck = start;
            for (double p = start; p < t; p += 1 / 60.0) Frame(1/60f, p, false);
            Frame(1/60f, t, false);

            // Sixteen frames let the death effects play out.
            if (extra == "death") { Die(); for (int i=0;i<16;i++) Frame(1/60f,t, false); }
            if (extra == "pause" || extra == "options")
            {
                pausedFrom = State.Playing; state = State.Paused;
                pauseSel = 0;
                optionsOpen = extra == "options"; optSel = 0;
                // Forty frames let the pause or options menu finish animating in.
                for (int i = 0; i < 40; i++) Frame(1/60f, t, false);
            }
            if (extra == "respawn")
            {
                practice = true; world.ShowCheckpoints = true;
                // Chooses the last checkpoint at least two bars behind the death step, or 0 when
                // none qualifies.
                int now = Sim.Step; lastCheckpoint = 0;
                foreach (int c in Level.CheckpointSteps)
                    if (c <= now - Flight.ToStep(map.Bar * 2)) lastCheckpoint = c;
                world.Killer = -1; Die();
                // Runs at most 60 frames while dead, then replays under autopilot to 0.6 bar past
                // the checkpoint.
                for (int i = 0; i < 60 && state == State.Dead; i++) Frame(1/60f, t, false);
                Sim.Autopilot = true;
                double deathT = Flight.ToTime(Sim.Step), cpT = Flight.ToTime(lastCheckpoint) + map.Bar * 0.6;
                for (double p = deathT; p < cpT; p += 1 / 60.0) Frame(1/60f, p, false);
                // Logs PASS only when the drawn gate count equals the expected count and that
                // count is above zero.
                var drawnG = world.VisibleCount(EntKind.Gate); int gotG = drawnG.Item1, wantG = drawnG.Item2;
                UnityEngine.Debug.Log("RESPAWN_CHECK checkpoint=" + lastCheckpoint + " death=" + now
                    + " gatesDrawn=" + gotG + " gatesExpected=" + wantG + " "
                    + (gotG == wantG && wantG > 0 ? "PASS" : "FAIL"));
            }
            if (extra == "section")
            {
                hud.Section(map.SectionAtBar(map.ToBar(t)).name);
                // Shows the section banner over 18 frames of advancing time.
                for (int i = 0; i < 18; i++) Frame(1 / 60f, t + i / 60.0, false);
            }
        }
    }
}
