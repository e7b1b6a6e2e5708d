using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Renrovia
{
    /// <summary>The runtime brain: simulation, rules, audio scheduling, effects, HUD, scenes.</summary>
    public sealed partial class RenroviaGame : MonoBehaviour
    {
        // ===== Party state ===============================================

        // Once the course is done, every player still in the run finishes on autopilot, untouchable.
        void PartyComplete()
        {
            if (partyLines == null) BuildPartyResults();
            for (int i = 0; i < pp.Count; i++)
            {
                var p = pp[i];
                // A player who is down, is not a feather and has no respawn scheduled is out of
                // the run, so they are skipped rather than revived at the finish.
                if (!p.Sim.Alive && !p.Feather && p.RespawnStep < 0) continue;
                // Feathers and players waiting to respawn are revived at the current step, so
                // everyone still in the run crosses the line together.
                if (!p.Sim.Alive) Revive(i, Sim.Step);
                // Autopilot runs to int.MaxValue and invincibility is set, so nothing after the
                // course end can drop a finisher or change their result.
                p.Sim.AutoUntil = int.MaxValue;
                p.Sim.Invincible = true;
                // Clearing Shared detaches this run from the shared collection state, so autopilot
                // pickups no longer feed the team tally.
                p.Sim.Shared = null;
            }
        }
        void PartyAfterResults()
        {
            // Wins are zeroed only when the series is over; otherwise they carry into the next
            // song.
            if (partySeriesOver)
                for (int i = 0; i < Party.Wins.Length; i++) Party.Wins[i] = 0;
            hud.Results(0, null, Color.white, Color.white);
            EnterTitle();
            OpenSongsForParty();
        }

        /// <summary>The party's read-only API: answers without changing the result.</summary>
        string PartyStatus()
        {
            var t = new StringBuilder(Party.ModeName(Party.Mode) + (ZenMode ? " ZEN" : "")
                + " turn=" + pTurn + " team=" + pTeamNotes + "/" + pTeamCombo
                + " flock=" + (flock != null ? flock.Count : 0) + " harmony=" + pHarmonyCount + " lockstep=");
            bool lk = true;
            // Lockstep holds when every live sim sits on the main sim's step; downed players are
            // ignored because they no longer advance.
            foreach (var p in pp) if (p.Sim.Alive && p.Sim.Step != Sim.Step) lk = false;
            t.Append(lk ? "ok" : "BROKEN");
            for (int i = 0; i < pp.Count; i++)
            {
                var p = pp[i];
                t.Append(" | P" + (i + 1) + " " + (p.Sim.Alive ? "fly" : p.Feather ? "feather" : p.Out ? "out" : "down")
                    + " n=" + p.Notes + " c=" + p.Sim.Combo + " f=" + p.Falls + " d=" + (p.Flock != null ? p.Flock.Count : 0)
                    + " y=" + p.Sim.Bird.Y.ToString("F2"));
            }
            return t.ToString();
        }
        // which entities the shared panel shows as used: Essentia and Flock follow the shared union,
        // notes and drops count once any live player has collected them, the rest follow the main run.
        bool[] PartyDisplayUsed()
        {
            var ents = Level.Ents;
            for (int i = 0; i < ents.Count; i++)
            {
                var k = ents[i].Kind;
                if (k == EntKind.Essentia || k == EntKind.Flock) { pDisplay[i] = pShared[i]; continue; }
                if (k != EntKind.Note && k != EntKind.Drop) { pDisplay[i] = Sim.Used[i]; continue; }
                bool any = false;
                // A note or drop counts as used only if a player not on autopilot took it, so
                // autopilot pickups never mark the shared panel.
                foreach (var p in pp) if (p.Sim.Used[i] && !p.Sim.IsAuto) { any = true; break; }
                pDisplay[i] = any;
            }
            return pDisplay;
        }
        // A falling revivor's y, read off its own integrated trajectory: the sim is step-quantized and a
        // revivor is only advanced at down-flaps, so its Bird.Y lags the real arc by up to half a step —
        // enough to shear it below a bar it then can't reach. The easing in Present() covers the handoff.
        float PartyY(PartyPlayer p, double frac)
        {
            var b = p.Sim.Bird;
            // Effective gravity is 30 × G (1 when G is not positive), scaled down by Hang out of
            // 60. For example, G = 1 and Hang = 30 give 30 × 0.5 = 15.
            double g = Flight.Gravity * (b.G > 0 ? b.G : 1) * (b.Hang > 0 ? 1.0 - b.Hang / (double)Flight.HangSteps : 1);
            // This is the constant-acceleration arc y + vy·t − ½·g·grav·t², with frac as the time
            // since the last sim step.
            float y = (float)(b.Y + b.Vy * frac - 0.5 * g * b.Grav * frac * frac);
            // The shuffle offset is applied only during pre-roll, and the player index shifts its
            // phase so birds do not bob in unison.
            if (preroll) y += Mathf.Sin(clock * 3.3f + pp.IndexOf(p) * 1.3f) * 0.08f; // the hatch shuffle
            return y;
        }
        // The lead for camera and effects: the average of whoever is still aloft — so the shared pulse
        // spreads from wherever the action is, not from a dead body on the floor.
        float PartyLeadY(double frac, float fallback)
        {
            float sum = 0f;
            int n = 0;
            foreach (var p in pp) if (p.Sim.Alive) { sum += PartyY(p, frac); n++; }
            // With nobody aloft there is no average, so the caller's fallback is returned and no
            // division by zero happens.
            return n > 0 ? sum / n : fallback;
        }
        // One pass over the crew: live birds lead; downed ones float off to the side the way feathers
        // do, following their host when they have one. In Duet the body that isn't on turn is
        // ghosted. Each player's own flock follows them, and the shared murmur follows the lead.
        void PartyPresent(float renderX, double frac, float dt, float leadY)
        {
            int n = pp.Count;
            float beat = (float)map.Beat;
            var camLead = new Vector2(renderX, leadY);
            int lead = -1;
            // The lead is the first live player by index. It stays -1 when everyone is down, and
            // the shared murmur then gets zero vertical speed.
            for (int i = 0; i < n; i++) if (pp[i].Sim.Alive) { lead = i; break; }
            for (int i = 0; i < n; i++)
            {
                var p = pp[i];
                var tint = Party.ColorOf(SlotOf(i));
                // Birds fan out 0.12 apart around the centre. With three players the offsets are
                // -0.12, 0 and +0.12. Relay stacks everyone on one spot.
                float side = Party.Mode == PartyMode.Relay ? 0 : (i - (n - 1) * 0.5f) * 0.12f;
                if (p.Sim.Alive && state != State.Dead)
                {
                    float py = PartyY(p, frac);
                    if (p.SnapBlend > 0)
                    {
                        // The snap blend decays from 1 to 0 over 0.25 s, easing the drawn y from
                        // the last shown position onto the live arc.
                        p.SnapBlend = Mathf.MoveTowards(p.SnapBlend, 0, dt / 0.25f);
                        py = Mathf.Lerp(py, p.Shown.y, Gfx.EaseOutCubic(p.SnapBlend));
                    }
                    p.Shown = new Vector2(renderX + side, py);
                    if (i == lead) camLead = p.Shown;
                    p.Avatar.SetVisible(true);
                    p.Avatar.SetEnv(tint, Color.Lerp(pal.Secondary, tint, 0.5f));
                    p.Avatar.SetEcho(world.Look.Classic ? 0 : world.Breath);
                    // The world speed is read at the main sim's step, so a ghosted Duet body
                    // scrolls at the shared pace.
                    p.Avatar.ScrollSpeed = (float)Level.SpeedAt(Flight.ToTime(Sim.Step)); // world clock, not the ghosted body's
                    p.Avatar.SetStreak(p.Sim.Combo);
                    bool ghost = Party.Mode == PartyMode.Duet && i != pTurn;
                    p.Avatar.SetGhost(preroll ? 0.7f : ghost ? 0.4f : 1);
                    p.Avatar.Pose(p.Shown, (float)p.Sim.Bird.Vy, p.Sim.Bird.Grav, p.Sim.Bird.Mini, dt, kick);
                    HideFeather(p);
                }
                else
                {
                    p.Avatar.SetVisible(false);
                    // Players who are out, and everyone while the run is dead, get no feather.
                    if (p.Out || state == State.Dead) { HideFeather(p); continue; }
                    Vector2 target;
                    // A feather follows its host only while the host index is in range and that
                    // host is alive. Otherwise it drifts behind the camera at the lead height.
                    if (p.Feather && p.Host >= 0 && p.Host < n && pp[p.Host].Sim.Alive)
                        target = pp[p.Host].Shown + new Vector2(-0.75f - 0.2f * i,
                            (0.35f + 0.1f * i) * pp[p.Host].Sim.Bird.Grav + Mathf.Sin(clock * 2.3f + i) * 0.12f);
                    else target = new Vector2(renderX - 1.4f, leadY + Mathf.Sin(clock * 1.7f + i) * 0.3f);
                    // 1 − e^(−6·dt) gives frame-rate independent smoothing. At 60 fps each frame
                    // closes about 9.5% of the gap.
                    p.FeatherPos = Vector2.Lerp(p.FeatherPos, target, 1f - Mathf.Exp(-dt * 6f));
                    p.Shown = new Vector2(p.FeatherPos.x, p.FeatherPos.y);
                    DrawFeather(p, tint, i);
                }
                if (p.Flock != null)
                {
                    p.Flock.Tick(clock, p.Shown, (float)p.Sim.Bird.Vy, p.Sim.Bird.Grav, p.Sim.Bird.Mini, dt, beat, kick,
                        tint, pal.Secondary, state != State.Dead, Gfx.EaseOutCubic(murmur));
                }
            }
            // the shared murmur follows the lead bird
            flock?.Tick(clock, camLead, lead >= 0 ? (float)pp[lead].Sim.Bird.Vy : 0f, Sim.Bird.Grav, Sim.Bird.Mini, dt, beat, kick,
                pal.Primary, pal.Secondary, !Party.Versus, Gfx.EaseOutCubic(murmur));
        }

        // Between revives the grounded player is a FEATHER: a quill in the player's hue over a soft
        // glow, swaying on its own rhythm, brighter once a revive is scheduled.
        void DrawFeather(PartyPlayer p, Color c, int i)
        {
            // The sprites are created lazily on the first draw. Glow and quill are always made
            // together, so checking one is enough.
            if (p.FeatherGlow == null)
            {
                p.FeatherGlow = Gfx.Sprite(transform, "Feather glow " + i, Gfx.Glow, Gfx.Add, 27, Color.white);
                p.FeatherQuill = Gfx.Sprite(transform, "Feather " + i, Gfx.Diamond, Gfx.Alpha, 28, Color.white);
            }
            p.FeatherGlow.enabled = p.FeatherQuill.enabled = true;
            float drift = Mathf.Sin(clock * 3.1f + i * 2f);
            p.FeatherGlow.transform.position = new Vector3(p.FeatherPos.x, p.FeatherPos.y, 0);
            p.FeatherGlow.transform.localScale = Vector3.one * (0.7f + 0.08f * drift);
            p.FeatherGlow.color = Gfx.WithA(c, 0.28f);
            p.FeatherQuill.transform.position = new Vector3(p.FeatherPos.x, p.FeatherPos.y, 0);
            p.FeatherQuill.transform.rotation = Quaternion.Euler(0, 0, -55f + drift * 18f);
            p.FeatherQuill.transform.localScale = new Vector3(0.11f, 0.42f, 1);
            // A scheduled revive lights the quill to 0.95. Otherwise it brightens 0.08 per host
            // note, from a base of 0.6.
            float lit = p.ReviveStep >= 0 ? 0.95f : 0.6f + 0.08f * p.HostNotes;
            p.FeatherQuill.color = Gfx.WithA(Color.Lerp(c, Color.white, 0.45f), lit);
        }
        /// <summary>
        /// Both sprites are created together, so a null glow means there is nothing to hide.
        /// </summary>
        static void HideFeather(PartyPlayer p) { if (p.FeatherGlow != null) p.FeatherGlow.enabled = p.FeatherQuill.enabled = false; }
        void PartyHideAll()
        {
            foreach (var p in pp)
            {
                // The main dove avatar is left alone here; only the party avatars are hidden.
                if (p.Avatar != null && p.Avatar != dove) p.Avatar.SetVisible(false);
                p.Flock?.Reset();
                // After the reset, one tick with the active flag false is what hides each flock's
                // visuals.
                p.Flock?.Tick(clock, Vector2.zero, 0, 1, false, 0, 0.5f, 0, Color.white, Color.white, false, 0);
                HideFeather(p);
            }
        }

        // ===== Practice mode ==============================================

        void PracticeLogDeath(float pct)
        {
            if (!practice) return;
            // Deaths are kept per SaveId, so each song builds its own heatmap.
            if (!practiceDeaths.TryGetValue(SaveId, out var list)) practiceDeaths[SaveId] = list = new List<float>();
            list.Add(pct);
        }
        void DrawPracticeStrip()
        {
            bool show = state == State.Paused && practice && !optionsOpen;
            // The strip sprites are built once, on first use, and reused every frame after that.
            if (stripSecs == null)
            {
                stripBack = Gfx.Sprite(transform, "Strip back", Gfx.Px, Gfx.Alpha, 262, Color.black);
                stripSecs = new SpriteRenderer[64];
                for (int i = 0; i < stripSecs.Length; i++)
                    stripSecs[i] = Gfx.Sprite(transform, "Strip sec " + i, Gfx.Px, Gfx.Alpha, 263, Color.white);
                stripHeat = new SpriteRenderer[40];
                for (int i = 0; i < stripHeat.Length; i++)
                    stripHeat[i] = Gfx.Sprite(transform, "Strip heat " + i, Gfx.Glow, Gfx.Add, 264, Color.white);
                stripNow = Gfx.Sprite(transform, "Strip now", Gfx.Px, Gfx.AddHot, 265, Color.white);
            }
            stripBack.enabled = stripNow.enabled = show;
            // Every section and heat sprite is switched off each frame, and only the ones that are
            // used get switched back on.
            foreach (var s in stripSecs) s.enabled = false;
            foreach (var s in stripHeat) s.enabled = false;
            if (!show) return;
            float halfH = Cam.orthographicSize, halfW = halfH * Cam.aspect;
            var camPos = Cam.transform.position;
            // The strip height scales with the camera size against a reference of 5.4, so it keeps
            // the same screen share at any zoom.
            float stripW = halfW * 1.5f, stripH = 0.22f * halfH / 5.4f;
            float y = camPos.y - halfH * 0.8f;
            float left = camPos.x - stripW * 0.5f;
            // The click area is three times the bar's height, so a tap does not have to land
            // exactly on the thin bar.
            stripRect = new Rect(left, y - stripH * 1.5f, stripW, stripH * 3f);
            stripBack.transform.position = new Vector3(camPos.x, y, 0);
            stripBack.transform.localScale = new Vector3(stripW + 0.1f, stripH + 0.1f, 1);
            stripBack.color = new Color(0, 0, 0, 0.6f);
            // The course length is clamped to at least 1 s, which keeps the fractions below finite
            // if the finish bar does not come after bar 0.
            double total = Math.Max(1d, map.BarTime(LevelGen.FinishBar) - map.BarTime(0));
            for (int i = 0; i < map.sections.Length && i < stripSecs.Length; i++)
            {
                var sec = map.sections[i];
                double from = (map.BarTime(sec.startBar) - map.BarTime(0)) / total;
                // Sections are cut off at the finish bar. Any section that starts at or after it
                // ends up empty and is skipped.
                double to = (map.BarTime(Math.Min(sec.endBar, LevelGen.FinishBar)) - map.BarTime(0)) / total;
                if (to <= from) continue;
                var s = stripSecs[i];
                s.enabled = true;
                s.transform.position = new Vector3(left + (float)((from + to) * 0.5) * stripW, y, 0);
                s.transform.localScale = new Vector3(Mathf.Max(0.02f, (float)(to - from) * stripW - 0.03f), stripH, 1);
                s.color = Gfx.WithA(SongLook.For(map).PaletteFor(sec.style).Primary, 0.85f);
            }
            if (practiceDeaths.TryGetValue(SaveId, out var dl))
            {
                var bins = new int[stripHeat.Length];
                // The death fraction maps to one of 40 bins. 0.5 lands in bin 20, and 1.0 is
                // clamped into bin 39.
                foreach (float f in dl) bins[Mathf.Clamp((int)(f * bins.Length), 0, bins.Length - 1)]++;
                // The maximum starts at 1 so the scaling never divides by zero.
                int mx = 1;
                foreach (int b in bins) mx = Math.Max(mx, b);
                for (int i = 0; i < bins.Length; i++)
                {
                    if (bins[i] == 0) continue;
                    var s = stripHeat[i];
                    s.enabled = true;
                    s.transform.position = new Vector3(left + (i + 0.5f) / bins.Length * stripW, y + stripH * 0.9f, 0);
                    s.transform.localScale = Vector3.one * (0.25f + 0.35f * bins[i] / mx);
                    s.color = Gfx.WithA(WorldView.DangerColor, 0.35f + 0.55f * bins[i] / mx);
                }
            }
            // The playhead is clamped to the strip, so steps past the finish stay at its right
            // end.
            float now = Mathf.Clamp01((float)Sim.Step / Level.FinishStep);
            stripNow.transform.position = new Vector3(left + now * stripW, y, 0);
            stripNow.transform.localScale = new Vector3(0.05f, stripH * 1.8f, 1);
            stripNow.color = Color.white;
        }
        /// <summary>Tapping anywhere on the strip respawns at the run-start or checkpoint in
        /// that spot — skipping the death-pause is what makes practice pleasant.</summary>
        bool PracticeStripClick()
        {
            if (!practice || stripSecs == null || !Controls.PointerDown(out Vector2 sp)) return false;
            var w = Cam.ScreenToWorldPoint(new Vector3(sp.x, sp.y, 10f));
            if (!stripRect.Contains(new Vector2(w.x, w.y))) return false;
            // The tap's x position maps linearly to a step. A tap halfway along on a 24000-step
            // course gives step 12000.
            int step = (int)(Mathf.Clamp01((w.x - stripRect.xMin) / stripRect.width) * Level.FinishStep);
            int start = FirstFlapStep(); // run-start before the first checkpoint
            // The respawn point is the latest checkpoint at or before the tapped step. Checkpoints
            // at or before the first flap are ignored, so taps early in the course restart from
            // the run start.
            foreach (var e in Level.Ents) if (e.Kind == EntKind.Checkpoint && e.Step <= step && e.Step > start) start = e.Step;
            lastCheckpoint = start;
            snd.Play("ui_select", 0.7f, 1f);
            Respawn();
            return true;
        }



        // ===== Flight school =============================================

        bool IsSchool => levelEntry != null && levelEntry.id == "flight_school" && !partyRun;

        void SchoolReset(bool fromMenu)
        {
            schoolCard = -1;
            // Only a restart from the menu clears the retry card. A restart from a paused game
            // keeps it.
            if (fromMenu) schoolRetry = -1; // Space while paused keeps the bridge
            // The saved base rate is restored only if a slow-time is running, so a reset never
            // overwrites a rate it did not change.
            if (schoolSlow >= 0) { schoolSlow = -1; snd.SetRate(schoolBaseRate); }
            if (fromMenu)
                for (int i = 0; i < schoolShown.Length; i++) schoolShown[i] = false; // replays read again
        }

        /// <summary>For every lesson from bar 4 on: the last checkpoint at or before the bar ahead of it,
        /// each once, in order.</summary>
        List<int> SchoolMovements()
        {
            var checkpoints = new List<int>();
            foreach (var e in Level.Ents) if (e.Kind == EntKind.Checkpoint) checkpoints.Add(e.Step);
            var result = new List<int>();
            foreach (var l in SchoolLessons)
            {
                if (l.Bar < 4) continue;
                int at = Level.StepAtBar(l.Bar - 1);
                int best = -1;
                foreach (int c in checkpoints) if (c <= at && c > best) best = c;
                // The condition best > 0 drops lessons with no earlier checkpoint, and duplicates
                // are added once.
                if (best > 0 && !result.Contains(best)) result.Add(best);
            }
            result.Sort();
            return result;
        }
        bool SchoolPauseDue(double t)
        {
            // The same gating as the retry bridge applies: practice, manual clock and autotest
            // runs without the school test flag get no lessons.
            if (!IsSchool || practice || ManualClock || (autotest && !SchoolTestArg)) return false;
            double bar = map.ToBar(t);
            for (int i = 0; i < SchoolLessons.Length; i++)
            {
                if (schoolShown[i]) continue;
                var l = SchoolLessons[i];
                // Lessons trigger strictly in order. Slow lessons trigger SlowLeadBars early so
                // the slowdown has already settled when the bar arrives.
                if (bar < l.Bar - (l.Slow ? SlowLeadBars : 0)) return false; // not yet: first unseen, in order
                schoolShown[i] = true;
                // The current rate is saved before any slowing, and at most one slow-time runs at
                // a time.
                if (l.Slow && schoolSlow < 0) { schoolSlow = i; schoolSlowT = 0; schoolBaseRate = snd.Rate; snd.Play("ui_select", 0.45f, 1.0f); }
                return false;
            }
            return false;
        }
        void SchoolSlowTick()
        {
            if (schoolSlow < 0) return;
            // Leaving the playing state ends the slow-time at once and restores the saved rate.
            if (state != State.Playing) { schoolSlow = -1; snd.SetRate(schoolBaseRate); return; }
            // Unscaled time is used so the ramp runs on wall-clock seconds, whatever the time
            // scale is.
            schoolSlowT += Time.unscaledDeltaTime;
            float t = schoolSlowT;
            double target;
            if (t < SlowIn) target = Mathf.SmoothStep(1, (float)SlowRate, t / SlowIn);
            else if (t < 3.5f) target = SlowRate;   // rides through the "ONE BIG HOP" beat too
            else if (t < 4.5f) target = Mathf.SmoothStep((float)SlowRate, 1, (t - SlowIn - SlowHold) / SlowOut);
            else { schoolSlow = -1; snd.SetRate(schoolBaseRate); ScheduleDrops(snd.SongTime); return; }
            // The target is a multiplier on the saved base rate, so a rate set before the lesson
            // is kept throughout.
            snd.SetRate(schoolBaseRate * target);
        }
        bool SchoolSlowDraw(double now)
        {
            // A retry card, when one is showing, takes priority over the slow-time card.
            if (SchoolRetryDraw(now)) return true;
            if (schoolSlow < 0 || state != State.Playing) return false;
            float t = schoolSlowT;
            // The card fades in over 0.45 s and fades out to nothing by 4.1 s, before the
            // slow-time ends at 4.5 s.
            float a = Mathf.Min(Mathf.Clamp01(t / 0.45f), Mathf.Clamp01((4.1f - t) / 0.5f));
            var l = SchoolLessons[schoolSlow];
            var lines = new List<string> { l.Title };
            lines.AddRange(l.Body);
            hud.Dim(0.28f * a);
            hud.Results(a, lines.ToArray(), WorldView.CoinColor, Color.white);
            return true;
        }

        // testing hook: a run launched with RENROVIA_SCHOOL_TEST=1 inserts one deliberate fall and
        // rehearses from it — proves both the rehearsal and the retry bridge without a lucky death
        void SchoolTestFall(double t)
        {
            if (!autotest || !SchoolTestArg || !IsSchool || schoolTestFell || state != State.Playing || preroll) return;
            // The deliberate fall comes at bar 12 or later, and the fell flag limits it to once
            // per run.
            if (map.ToBar(t) < 12) return;
            schoolTestFell = true;
            UnityEngine.Debug.Log("RENROVIA school test: falling on purpose at bar " + map.ToBar(t).ToString("F1"));
            Die();
        }

        // The retry bridge: after a fall, the lesson the bird fell in is shown again as a card during
        // the pre-roll of the fresh flight, fading in and out over RetryCardSecs. Practice, manual
        // clock and autoplay show nothing.
        void SchoolOnDeath()
        {
            schoolRetry = -1;
            if (!IsSchool || practice || ManualClock || (autotest && !SchoolTestArg)) return;
            double bar = map.ToBar(Flight.ToTime(Sim.Step));
            for (int i = SchoolLessons.Length - 1; i >= 0; i--)
                if (SchoolLessons[i].Bar - 0.5 <= bar) { schoolRetry = i; break; }
        }
        double SchoolRetryLead() => IsSchool && schoolRetry >= 0 ? RetryCardSecs : 0;
        bool SchoolRetryDraw(double t)
        {
            if (schoolRetry < 0) return false;
            if (state != State.Playing || !preroll)
            {
                // Once the flight has been playing past its pre-roll for 0.3s, the bridge is done.
                if (state == State.Playing && !preroll && stateTime > 0.3f) schoolRetry = -1;
                return false;
            }
            if (autotest && !retryLogged)
            {
                retryLogged = true;
                UnityEngine.Debug.Log("RENROVIA school retry card: " + SchoolLessons[schoolRetry].Title);
            }
            // This is the time left until control returns, from the song's own time (the view
            // time t is held at controlT during the pre-roll). The card holds until three
            // count-in beats remain, then fades.
            double left = controlT - snd.SongTime;
            double start = CountBeat * 3;
            // The fade-in runs over 0.35 s, starting when the time left drops to RetryCardSecs
            // beyond the count-in.
            float a = Mathf.Clamp01((float)((RetryCardSecs + start - left) / 0.35));
            // The fade-out runs over 0.4 s and reaches zero at 0.7 of the count-in time before
            // control.
            a = Mathf.Min(a, Mathf.Clamp01((float)((left - start * 0.7) / 0.4)));
            if (a <= 0) { return false; }
            var l = SchoolLessons[schoolRetry];
            var lines = new List<string> { l.Title };
            lines.AddRange(l.Body);
            hud.Dim(0.3f * a);
            hud.Results(a, lines.ToArray(), WorldView.CoinColor, Color.white);
            return true;
        }

        /// <summary>Lesson cards are drawn by the slow-time and retry bridges; nothing ticks in here.</summary>
        bool SchoolCardTick()
        {
            return false;
        }
        void SchoolHint(double t)
        {
            // An empty hint with zero alpha clears the text outside the school or outside play and
            // death.
            if (!IsSchool || (state != State.Playing && state != State.Dead)) { hud.Hint("", 0); return; }
            double bar = map.ToBar(t);
            string txt = ""; float alpha = 0;
            // terse skill prompts: the latest lesson's reminder shows for a few bars after it,
            // closing before the next slow-time
            for (int i = SchoolLessons.Length - 1; i >= 0; i--)
            {
                if (bar < SchoolLessons[i].Bar) continue;
                double age = bar - SchoolLessons[i].Bar;
                double next = i + 1 < SchoolLessons.Length ? SchoolLessons[i + 1].Bar : 1e9;
                // The reminder lasts at most 3.5 bars and closes SlowLeadBars before the next
                // lesson. With the next lesson 6 bars on and a lead of 2, the window is 3.5. With
                // the next lesson 4 bars on, it is 2.
                double window = System.Math.Min(3.5, next - SchoolLessons[i].Bar - SlowLeadBars); // closes before the next slow-time
                // Only the latest lesson that has started is considered. Once its window has
                // passed, no older reminder shows.
                if (age >= window) break;
                txt = SchoolLessons[i].Reminder;
                // The reminder fades in over 1/3 bar and fades out over the last 1/2 bar of its
                // window.
                alpha = (float)System.Math.Min(1, System.Math.Min(age * 3, (window - age) * 2));
                break;
            }
            hud.Hint(txt, Mathf.Clamp01(alpha));
        }

        void DrawStorm(double t, float dt, float camX, float halfW)
        {
            if (boltLines == null)
            {
                boltLines = new SpriteRenderer[6];
                for (int i = 0; i < boltLines.Length; i++)
                    boltLines[i] = Gfx.Sprite(transform, "Bolt " + i, Gfx.Px, Gfx.AddHot, 24, Color.white);
            }
            foreach (var l in boltLines) l.enabled = false;
            if (state == State.Title) return;
            int used = 0;
            double beat = map.Beat;
            int nowStep = Flight.ToStep(t);
            // The scan starts 120 steps back, so bolts that struck a moment ago are still found
            // for their afterglow.
            int first = Level.LowerBound(nowStep - 120);
            float flash = GameSettings.ReducedFlashes ? 0.45f : 1f;
            for (int i = first; i < Level.Ents.Count && used < boltLines.Length; i++)
            {
                var e = Level.Ents[i];
                if (e.Step > nowStep + Flight.ToStep(beat * 1.05)) break;
                if (e.Kind == EntKind.Bolt)
                {
                    double bt = Flight.ToTime(e.Step);
                    double age = t - bt;
                    // A bolt is drawn from one beat before its strike until 0.18 s after it.
                    if (age < -beat || age > 0.18) continue;
                    var line = boltLines[used++];
                    line.enabled = true;
                    line.transform.position = new Vector3(camX, e.Y, 0);
                    if (age < -0.03)
                    {
                        // The telegraph grows from 0 one beat before the strike to nearly 1 at the
                        // strike.
                        float grow = (float)(1 + age / beat);
                        line.transform.localScale = new Vector3(halfW * 2.2f, 0.025f + 0.02f * grow, 1);
                        line.color = new Color(1, 0.85f, 0.8f, (0.12f + 0.35f * grow) * flash);
                    }
                    else
                    {
                        float strike = Mathf.Clamp01((float)(1 - (age + 0.03) / 0.21));
                        line.transform.localScale = new Vector3(halfW * 2.2f, e.A * 2f * (0.6f + 0.6f * strike), 1);
                        line.color = Gfx.WithA(Color.Lerp(DangerTint(), Color.white, 0.55f), 0.95f * strike * flash);
                        // The burst fires only in the one frame that crosses the strike moment, so
                        // each bolt shakes and bursts once.
                        if (age >= -0.03 && age < -0.03 + dt + 0.001 && state == State.Playing)
                        {
                            shake = Mathf.Max(shake, 0.12f * flash);
                            Fx.Burst(new Vector2(BirdPos().x + 2f, e.Y), 18,
                                Color.Lerp(DangerTint(), Color.white, 0.5f), 6f, 18f, 0.25f, 0.18f, Shape.Streak, 2f);
                        }
                    }
                }
            }
            DrawEchoPairs(t, dt);
            DrawWires(t, dt, camX, halfW);
            DrawPracticeLine(t, halfW);
        }
        // A wire is a glowing line at a fixed height: a thin bright line over a soft glow, and a
        // small spark each sixteenth the bird rides on it.
        void DrawWires(double t, float dt, float camX, float halfW)
        {
            if (wireLines == null)
            {
                wireLines = new SpriteRenderer[3];
                wireGlows = new SpriteRenderer[3];
                for (int i = 0; i < 3; i++)
                {
                    // the seam: a dim glow under a brighter continuous line
                    wireGlows[i] = Gfx.Sprite(transform, "Wire glow " + i, Gfx.Beam, Gfx.Add, 21, Color.white);
                    wireLines[i] = Gfx.Sprite(transform, "Wire " + i, Gfx.Px, Gfx.AddHot, 23, Color.white);
                }
            }
            foreach (var l in wireLines) l.enabled = false;
            foreach (var l in wireGlows) l.enabled = false;
            if (Level.WireY == null || state == State.Title) return;
            int nowStep = Flight.ToStep(t);
            // Speed is floored at 4 to keep the step window bounded when the course is slow or
            // stopped.
            double speed = System.Math.Max(4, Level.SpeedAt(t));
            // The sim runs 240 steps per second, so half the screen width in steps is halfW /
            // speed × 240. For example, 9 / 6 × 240 = 360 steps.
            int lo = System.Math.Max(0, nowStep - (int)(halfW / speed / Flight.Step));
            int hi = System.Math.Min(Level.WireY.Length - 1, nowStep + (int)(halfW * 1.8 / speed / Flight.Step));
            int used = 0;
            for (int i = lo; i <= hi && used < 3; i++)
            {
                if (float.IsNaN(Level.WireY[i])) continue;
                int j = i;
                while (j + 1 <= System.Math.Min(hi + 2000, Level.WireY.Length - 1) && !float.IsNaN(Level.WireY[j + 1])) j++;
                float left = (float)Level.XAtStep(i), right = (float)Level.XAtStep(j), wy = Level.WireY[i];
                var line = wireLines[used];
                var glow = wireGlows[used];
                used++;
                line.enabled = glow.enabled = true;
                line.transform.position = new Vector3((left + right) * 0.5f, wy, 0);
                line.transform.localScale = new Vector3(Mathf.Max(0.1f, right - left), 0.035f, 1);
                line.color = Gfx.WithA(Color.Lerp(pal.Secondary, Color.white, 0.6f), 0.85f);
                glow.transform.position = new Vector3((left + right) * 0.5f, wy - 0.25f, 0);
                glow.transform.localScale = new Vector3(Mathf.Max(0.1f, right - left), 0.6f, 1);
                glow.color = Gfx.WithA(pal.Secondary, 0.12f);
                // Jumping to the end of the run means each contiguous wire uses one sprite pair.
                // At most three wires are drawn.
                i = j;
            }
            // the spark: each sixteenth the bird rides a wire flares a few streaks
            float wyNow = Level.WireAt(Sim.Step);
            // The bird is riding a wire when it is alive, has no vertical speed, and rests one
            // radius above the wire to within 0.02.
            if (!float.IsNaN(wyNow) && Sim.Alive && System.Math.Abs(Sim.Bird.Vy) < 1e-6
                && System.Math.Abs(Sim.Bird.Y - (wyNow + Flight.Radius(Sim.Bird.Mini))) < 0.02)
            {
                int s16 = map.SixteenthAt(t);
                // A spark fires at most once per sixteenth, and only on sixteenths whose hat level
                // is above 0.35.
                if (s16 != wireLast16 && map.Hat16(s16) > 0.35f)
                    Fx.Burst(new Vector2(BirdPos().x, wyNow), 4, Color.Lerp(pal.Secondary, Color.white, 0.6f),
                        1.5f, 4f, 0.25f, 0.08f, Shape.Streak, 3f, 6f, 160f, 50f);
                wireLast16 = s16;
            }
        }
    }
}
