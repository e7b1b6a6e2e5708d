/*
 * Runs one play of a level from start to end and drives the per-frame state machine around it.
 * StartRun settles what kind of run this is (party, practice, zen, journey) and hands off to
 * BeginAt, which resets the simulation, audio, world and effects to a start step and sets
 * controlT, the song time at which the player takes control. Update reads the audio clock and
 * calls Frame, which sends each frame to the tick for the current state and then presents at a
 * display time that is frozen while dead or paused and held at controlT during the countdown.
 * TickPlaying turns timestamped presses into simulation steps, and StepSim advances the fixed-step
 * simulation up to the song time. Death and completion are reached from the simulation's events
 * and lead to respawns, restarts or results. The shared fields state, stateTime, Sim, tapQueue,
 * countShown, goShown and rebased tie these methods together.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Renrovia
{
    public sealed partial class RenroviaGame : MonoBehaviour
    {
        /// <summary>
        /// A call from a menu resets attempt to 0 before the increment, so a run started from a
        /// menu is attempt 1, while an in-run restart keeps counting up. totalAttempts only grows
        /// outside practice.
        /// </summary>
        public void StartRun(bool practiceMode, bool fromMenu)
        {
            practice = practiceMode;
            if (fromMenu)
            {
                attempt = 0;
            }
            attempt++;
            if (!practice)
            {
                totalAttempts++;
            }
            if (!practice)
            {
                // The playback rate is set back to normal only for real runs, so practice keeps
                // whatever rate it already has.
                snd.Rate = 1.0;
            }
            // A party run needs an active party with at least one player, and is never a practice
            // or manual-clock run.
            partyRun = Party.Active && Party.Count > 0 && !practice && !ManualClock;
            // Story levels can switch zen on here. Nothing in this method switches it off.
            if (!partyRun && levelEntry != null && StoryForcesZen(levelEntry.id))
            {
                ZenMode = true;
            }
            // A journey run is a plain campaign run. Any modifier, party, practice, daily remix or
            // custom song rules it out.
            journeyRun = !partyRun && !practice && !ZenMode && !Cards.NightFlight && !ManualClock
                && !DailyRemix.Active && !CustomSong.Active && levelEntry != null;
            movements = journeyRun
                ? (IsSchool ? SchoolMovements() : Campaign.Movements(Level, map, levelEntry.id))
                : new List<int>();
            // SchoolReset runs before the empty check. An empty movement list then turns
            // journeyRun off, and TickDead will no longer offer checkpoint respawns.
            SchoolReset(fromMenu);
            if (movements.Count == 0)
            {
                journeyRun = false;
            }
            // Complete reads this flag to decide whether the clear counts as clean.
            usedCheckpoint = false;
            if (ZenMode)
            {
                ZenBeginRun();
            }
            // These setups run only after all the run-kind flags above are settled.
            BossSetup();
            StorySetup();
            EchoSetup();
            if (!partyRun)
            {
                // Party runs never report a start to Progress. Die and Complete likewise skip
                // Progress for party runs.
                Progress.RunStarted(SaveId, practice);
            }
            // With no checkpoint recorded, Respawn falls back to the first flap step.
            lastCheckpoint = 0;
            BeginAt(FirstFlapStep());
        }
        /// <summary>
        /// Returns the first entry of TapSteps, or step 0 when the level has no tap steps.
        /// </summary>
        private int FirstFlapStep()
        {
            if (Level.TapSteps.Count <= 0)
            {
                return 0;
            }
            return Level.TapSteps[0];
        }
        /// <summary>
        /// Resets every piece of run state to startStep. StartRun and Respawn both end here. The
        /// two rebased flags tell Frame to re-read the song clock after this frame's tick, because
        /// playback may have been restarted below.
        /// </summary>
        private void BeginAt(int startStep)
        {
            rebased = true;
            rebasedMirror = true;
            state = State.Playing;
            stateTime = 0f;
            runStartStep = startStep;
            // controlT marks when player control begins. Countdown counts down to it, Frame holds
            // the picture on it during preroll, and presses before it are dropped.
            controlT = Flight.ToTime(startStep);
            flock?.Reset();
            zenFalls = 0;
            // 99 is above every countdown number, so Countdown's "beatsLeft < countShown" test
            // lets 3, 2 and 1 each appear once, in falling order.
            countShown = 99;
            tapQueue.Clear();
            // The press counters are logged and then cleared at every start, so each log line
            // covers a single run.
            if (Controls.PressesFromEvents + Controls.PressesFromFallback > 0 && !ManualClock)
            {
                Debug.Log($"RENROVIA input since last start: {Controls.PressesFromEvents} presses, " +
                    $"{Controls.PressesFromFallback} recovered by the frame check, {Controls.StuckReleases} stuck releases fixed");
            }
            Controls.StuckReleases = Controls.PressesFromFallback = Controls.PressesFromEvents = 0;
            Controls.ClearPresses();
            Sim.Reset(startStep, startStep + 1);
            Sim.Invincible = false;
            pendingTap = false;
            goShown = false;
            // The seamless flag is cleared whether or not it is used, so it affects only the one
            // BeginAt that follows a zen segue.
            bool seamless = ZenSession.Seamless && ZenMode && ZenSession.Active
                && !partyRun && !practice;
            ZenSession.Seamless = false;
            // A seamless start shows no countdown. With countShown at 0, Countdown shows neither
            // numbers nor GO, and goShown stops TakeControlFx.
            if (seamless)
            {
                countShown = 0;
                goShown = true;
                // The carried dove count is clamped to 0..400 before that many settled doves are
                // added.
                int carry = Mathf.Clamp(ZenSession.CarryDoves, 0, 400);
                for (int i = 0; i < carry; i++)
                {
                    flock?.AddSettled();
                }
                // A carried drift keeps the simulation on autopilot with no end step and backdates
                // the last press by 10 s.
                if (ZenSession.CarryDrift)
                {
                    drifting = true;
                    driftOffset = 0f;
                    Sim.AutoUntil = int.MaxValue;
                    lastPressClock = clock - 10f;
                }
                if (autotest)
                {
                    Debug.Log($"RENROVIA zen seamless start: {levelEntry?.id} carried {carry} doves, drift {ZenSession.CarryDrift}");
                }
            }
            if (!ManualClock)
            {
                snd.SetLowPass(22000f, true);
                // A seamless start uses a 0.12 lead. Otherwise the lead is three counted beats
                // plus 0.12 plus SchoolRetryLead. For example, with CountBeat at 0.5 s it is 1.62
                // s plus that retry lead.
                snd.PlayFrom(Flight.ToTime(startStep), seamless
                    ? 0.12 : CountBeat * 3.0 + 0.12 + SchoolRetryLead());
                // Drop cues are scheduled from the start time, so drops already behind a respawn
                // are not replayed.
                ScheduleDrops(Flight.ToTime(startStep));
                if (isHomeSong)
                {
                    // Countdown ticks are scheduled at song times 3, 2 and 1 counted beats before
                    // control begins, so they stay locked to the music and to the numbers shown.
                    for (int beat = 3; beat >= 1; beat--)
                    {
                        snd.PlayAtSongTime("countdown", controlT - beat * CountBeat, 0.5f);
                    }
                }
            }
            // Checkpoint markers are drawn only in practice.
            world.ShowCheckpoints = practice;
            world.ResetAll(startStep);
            dove.ClearTrail();
            dove.SetVisible(true);
            Fx.Clear();
            Fx.TimeScale = 1f;
            hud.GameplayVisible = true;
            hud.HideBig();
            // These sentinel values make the first frame after a start treat the section and the
            // 16th-note counter as unset.
            sectionIdx = -1;
            last16 = int.MinValue;
            lastT = Flight.ToTime(startStep);
            camY = 0f;
            if (partyRun)
            {
                PartyBegin(startStep);
            }
            else
            {
                PartyHideAll();
            }
        }
        /// <summary>
        /// Schedules the "drop" cue ahead of each drop bar. The cue is scheduled 0.6 s before the
        /// bar's song time, with the 0.6 divided by the tonal pitch. A bar is skipped unless its
        /// time minus 0.6 lies more than SlowRate past from. Example: a bar at 20 s with TonalPitch
        /// 1 cues at 19.4 s.
        /// </summary>
        private void ScheduleDrops(double from)
        {
            foreach (int bar in Level.DropBars)
            {
                double t = map.BarTime(bar);
                if (t - 0.6 > from + SlowRate)
                {
                    snd.PlayAtSongTime("drop", t - 0.6 / snd.TonalPitch, 0.85f);
                }
            }
        }
        /// <summary>
        /// Respawn is used both by practice and by journey checkpoints.
        /// </summary>
        private void Respawn()
        {
            BeginAt(lastCheckpoint > 0 ? lastCheckpoint : FirstFlapStep());
        }
        /// <summary>
        /// Zen has no death. A fall is counted and marked with effects, and the simulation then
        /// recovers at a step half a beat ahead. For example, a 0.5 s beat resumes 0.25 s of steps
        /// later.
        /// </summary>
        private void ZenFall()
        {
            Vector2 at = BirdPos();
            zenFalls++;
            ZenOnFall();
            flock?.OnMiss();
            Fx.Burst(at, 14, Color.Lerp(SongSelect.ZenColor, Color.white, 0.4f), 1.5f, 4.5f, 0.9f,
                0.16f, Shape.Sparkle, 2.5f, -1.5f, 90f, 360f, false, true);
            Fx.Shockwave(at, SongSelect.ZenColor, 0.12f, 1.6f, 0.6f);
            int resume = Sim.Step + Flight.ToStep(map.Beat * 0.5);
            Sim.Recover(resume);
        }
        /// <summary>
        /// Ends a run with a death. It freezes the display time, plays the shatter effects, records
        /// replay and progress, and shows the reached percentage. TickDead then handles the retry.
        /// </summary>
        private void Die()
        {
            SchoolOnDeath();
            flock?.Scatter();
            state = State.Dead;
            stateTime = 0f;
            // While the state is Dead, Frame presents at frozenT, so the scene stays on the moment
            // of death.
            frozenT = Flight.ToTime(Sim.Step);
            if (!ManualClock)
            {
                snd.TapeStop(0.45f);
                snd.Play("death", 0.95f, 1f);
            }
            Vector2 at = BirdPos();
            // One in every three shards (i % 3 == 0) takes the palette colour, and the rest are
            // white.
            Color ink = pal.Primary;
            // A shattering, not a burst of scraps: sharp glints stream off, with a white core.
            for (int i = 0; i < 26; i++)
            {
                float angle = UnityEngine.Random.Range(0f, 2f * Mathf.PI);
                float speed = UnityEngine.Random.Range(3.5f, 11f);
                Color col = (i % 3 == 0) ? ink : Color.white;
                Fx.Emit(at, new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * speed, UnityEngine.Random.Range(0.6f, 1.2f),
                    UnityEngine.Random.Range(0.12f, 0.3f), 0.02f, col, Gfx.WithA(col, 0f), Shape.Triangle, false, 1.4f, 7f, UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(-720f, 720f), false, false);
            }
            Fx.Burst(at, 22, ink, 6f, 16f, 0.5f, 0.35f, Shape.Streak, 3f, 0f, 0f, 360f, true, true);
            Fx.Shockwave(at, Color.white, 0.2f, 3.4f, 0.5f);
            Fx.Shockwave(at, ink, 0.1f, 2.2f, 0.38f);
            Fx.Flare(at, Color.white, 4f, 0.35f);
            Controls.Rumble(RumbleDeath.x, RumbleDeath.y, RumbleDeath.z);
            shake = 0.6f;
            flash = 0.5f;
            flashColor = Color.white;
            chroma = 0.045f;
            // Effects freeze completely for hitStop seconds. TickDead counts the hitStop down,
            // drops effects to quarter speed, and then eases them back to full speed.
            Fx.TimeScale = 0f;
            hitStop = 0.06f;
            dove.SetVisible(false);
            // Progress is the step reached divided by FinishStep, clamped to 0..1. Example: step
            // 1500 of 6000 gives 0.25, shown as "25%".
            float percent = Mathf.Clamp01((float)Sim.Step / Level.FinishStep);
            deathPercent = percent;
            SaveReplay(percent);
            PracticeLogDeath(percent);
            newBest = false;
            // Only a non-party run that Progress.RunFailed accepts counts toward best.
            bool counted = !partyRun && Progress.RunFailed(SaveId, practice, RunStats.From(Sim, Level, percent));
            if (partyRun)
            {
                foreach (PartyPlayer p in pp)
                {
                    p.Avatar.SetVisible(false);
                    p.Flock?.Scatter();
                    HideFeather(p);
                }
            }
            if (practice)
            {
                bestPractice = Mathf.Max(bestPractice, percent);
            }
            else
            {
                if (counted)
                {
                    // A counted run replaces best. It is marked a new best when a best already
                    // existed or the run passed 5%, so a first counted run at 3% is not
                    // celebrated.
                    newBest = best > 0f || percent > 0.05f;
                    best = percent;
                }
            }
            // The percentage is floored, so 0.999 shows as 99% and only a completed run shows
            // 100%.
            int shown = Mathf.FloorToInt(percent * 100f);
            hud.Big($"{shown}%", "", newBest ? WorldView.CoinColor : Color.white, newBest ? Color.white : pal.Primary, 1.3f, 1f);
            if (newBest)
            {
                // Frame plays the "newbest" sound once clock passes this moment, 0.32 s after
                // death, and then sets it back to -1.
                newBestSfxAt = clock + 0.32f;
            }
        }
        /// <summary>
        /// Marks the level as finished. Autopilot and invincibility keep the bird flying safely
        /// while TickComplete eases it toward its rest height and the results are prepared.
        /// </summary>
        private void Complete()
        {
            state = State.Complete;
            stateTime = 0f;
            Sim.Autopilot = true;
            Sim.Invincible = true;
            // A finished zen track segues into the next one with no fanfare over music that is
            // still going.
            bool seguing = ZenMode && !practice && !partyRun && ZenSession.HasNext;
            if (!seguing)
            {
                if (!ManualClock)
                {
                    snd.Play("complete", 0.9f, 1f);
                }
                flash = 0.6f;
                flashColor = Color.white;
                shake = 0.3f;
                Vector2 at = BirdPos();
                Fx.Shockwave(at, Color.white, 0.3f, 6f, 0.8f);
                Fx.Burst(at, 60, pal.Primary, 4f, 14f, 1.2f, 0.3f, Shape.Sparkle, 1.5f, 0f, 0f, 360f, false, true);
                Fx.Burst(at, 40, pal.Secondary, 3f, 10f, 1.4f, 0.25f, Shape.Diamond, 1.5f, 0f, 0f, 360f, false, true);
            }
            // A party run hands off to PartyComplete and returns before any replay, progress or
            // leaderboard update.
            if (partyRun)
            {
                PartyComplete();
                resultsAt = 1.6f;
                resultsShown = false;
                return;
            }
            SaveReplay(1f);
            RunStats stats = RunStats.From(Sim, Level, 1f);
            stats.Doves = flock != null ? flock.Count : 0;
            // Using a checkpoint makes the clear not clean.
            stats.Clean = !usedCheckpoint;
            lastClear = Progress.RunCleared(SaveId, practice, stats);
            // Only normal, non-zen clears are submitted to the boards.
            if (!practice && !ZenMode)
            {
                Boards.SubmitClear(SaveId, stats.Doves, stats.Notes, stats.NoteCount, stats.Clean);
            }
            if (ZenMode && !practice)
            {
                ZenComplete();
            }
            if (!practice)
            {
                BossComplete();
            }
            if (practice)
            {
                bestPractice = 1f;
            }
            else
            {
                best = 1f;
                completed = lastClear.Clears;
                coinMask = lastClear.CoinsAfter;
            }
            // Results wait for the rest of the music, clamped to 1.6..6 s. For example, 10 s of
            // music left gives 6 s and 1 s left gives 1.6 s. The flat 1.6 s applies with no map or
            // under a manual clock.
            resultsAt = 1.6f;
            if (map != null && !ManualClock)
            {
                resultsAt = Mathf.Clamp((float)(map.MusicEnd() - Flight.ToTime(Sim.Step)), 1.6f, 6f);
            }
            resultsShown = false;
        }
        /// <summary>
        /// Unity's per-frame entry point. Until boot, and whenever ManualClock is set, it does
        /// nothing, so any advancing then comes only through the public Frame.
        /// </summary>
        private void Update()
        {
            if (!booted || ManualClock)
            {
                return;
            }
            var kb = Keyboard.current;
            // F11, or Alt with Enter, toggles fullscreen.
            if (kb != null && (kb.f11Key.wasPressedThisFrame || ((kb.leftAltKey.isPressed || kb.rightAltKey.isPressed) && kb.enterKey.wasPressedThisFrame)))
            {
                DisplayModes.ToggleFullscreen();
            }
            if (state == State.Playing && !preroll)
            {
                // Play time counts only real playing frames, not the countdown preroll. preroll
                // here still holds the previous frame's value.
                Progress.AddPlayTime(SaveId, Time.unscaledDeltaTime);
            }
            if (kb != null && kb.f3Key.wasPressedThisFrame)
            {
                showFps = !showFps;
            }
            fpsAcc += Time.unscaledDeltaTime;
            fpsN++;
            // The FPS text is refreshed every half second or so. For example, 30 frames in 0.5 s
            // shows "60 FPS  16.7 MS".
            if (fpsAcc >= 0.5f)
            {
                fpsText = string.Format("{0:F0} FPS  {1:F1} MS", fpsN / fpsAcc, fpsAcc * 1000f / fpsN);
                fpsAcc = 0f;
                fpsN = 0;
            }
            snd.Tick();
            // Autotest runs pass liveInput false, which shuts off player input in the ticks.
            Frame(Time.unscaledDeltaTime, snd.SongTime, !autotest);
            // The cursor is shown only on the title, pause and complete screens.
            bool idle = state == State.Title || state == State.Paused || state == State.Complete;
            if (Cursor.visible != idle)
            {
                Cursor.visible = idle;
            }
            Controls.TickRumble();
            AutotestTick();
        }
        /// <summary>
        /// Runs one frame: it caps dt, ticks the current state, settles the display time and
        /// presents. It is usable with a manual clock by passing dt and songTime directly.
        /// </summary>
        public void Frame(float dt, double songTime, bool liveInput)
        {
            // dt is capped at 0.1 s, so a 0.3 s hitch advances clock and stateTime by only 0.1.
            dt = Mathf.Min(dt, 0.1f);
            clock += dt;
            // Queued taps are dropped outside Playing. Raw presses are also cleared, except while
            // Dead.
            if (state != State.Playing)
            {
                tapQueue.Clear();
                if (state != State.Dead)
                {
                    Controls.ClearPresses();
                }
            }
            stateTime += dt;
            double t = songTime;
            if (Controls.PointerMoved())
            {
                pointerMode = true;
            }
            if (Party.Count > 0)
            {
                Party.Sync();
            }
            switch (state)
            {
                case State.Title: TickTitle(t, liveInput); break;
                case State.Playing: TickPlaying(t, liveInput); break;
                case State.Dead: TickDead(liveInput); break;
                case State.Complete: TickComplete(t, liveInput); break;
                case State.Paused: TickPaused(liveInput); break;
            }
            // After a tick that called BeginAt or looped the demo, t is re-read from the restarted
            // song clock, or from the simulation step under a manual clock. The beat counters are
            // reset from that t, so the old time does not leak into Present.
            if (rebased)
            {
                rebased = false;
                t = ManualClock ? Flight.ToTime(Sim.Step) : snd.SongTime;
                last16 = int.MinValue;
                lastDropCheck = t;
            }
            // While dead the display shows the moment of death, and while paused it shows the last
            // live time.
            double displayT = state == State.Dead ? frozenT : state == State.Paused ? lastT : t;
            // Preroll covers the countdown. While playing, or paused out of playing, without
            // autopilot and before controlT, the picture is pinned at controlT.
            preroll = (state == State.Playing
                || (state == State.Paused && pausedFrom == State.Playing))
                && !Sim.Autopilot && displayT < controlT;
            if (preroll)
            {
                displayT = controlT;
            }
            // lastT stops updating while paused or dead, which is what the paused display time
            // relies on.
            if (state != State.Paused && state != State.Dead)
            {
                lastT = t;
            }
            Present(displayT, dt);
            if (newBestSfxAt > 0f && clock >= newBestSfxAt)
            {
                newBestSfxAt = -1f;
                snd.Play("newbest", 0.8f, 1f);
            }
        }
        /// <summary>
        /// Advances the simulation one fixed step at a time until its step reaches floor(t /
        /// Flight.Step). Example: t = 1.0 with a 0.01 step gives a target of 100. Party runs are
        /// handed to PartyStep instead.
        /// </summary>
        private void StepSim(double t, bool tapInput)
        {
            if (tapInput)
            {
                pendingTap = true;
            }
            int target = (int)Math.Floor(t / Flight.Step);
            if (partyRun && (state == State.Playing || state == State.Complete))
            {
                PartyStep(target);
                return;
            }
            // The guard caps a single call at 6000 steps, so a large jump in t cannot stall a
            // frame indefinitely.
            int guard = 0;
            while (Sim.Step < target && Sim.Alive && guard++ < 6000)
            {
                // A pending tap is consumed by the first step. A queued tap fires on the first
                // step at or after its recorded step, and at most one queued tap is taken per
                // step.
                bool tap = pendingTap;
                pendingTap = false;
                if (tapQueue.Count > 0 && tapQueue[0] <= Sim.Step)
                {
                    tap = true;
                    tapQueue.RemoveAt(0);
                }
                // Holding is only read from live input. Manual-clock and autotest runs never hold.
                bool hold = !ManualClock && !autotest && (tap || Controls.FlapHeld());
                RecordInput(Sim.Step, tap, hold);
                Sim.Advance(tap, hold);
                HandleEvents();
                // HandleEvents can kill or finish the run. Stepping stops when the bird dies or
                // the state leaves Playing, Title and Complete.
                if (!Sim.Alive || state != State.Playing && state != State.Title && state != State.Complete)
                {
                    break;
                }
            }
        }
        /// <summary>
        /// Ticks the title screen. Overlays take priority in order: cards, song select, custom-song
        /// testing, then pages, how-to, party, zen, cards, options and the custom prompt. The demo
        /// simulation keeps looping underneath, and the main menu is handled last.
        /// </summary>
        private void TickTitle(double t, bool live)
        {
            if (live && cardsOpen)
            {
                TickCards();
                return;
            }
            if (songSelect.IsOpen)
            {
                if (!live)
                {
                    return;
                }
                SongSelect.Choice picked = songSelect.Tick();
                if (picked == SongSelect.Choice.Back)
                {
                    songSelect.Close();
                    EnterTitle();
                    return;
                }
                if (picked == SongSelect.Choice.Modifiers)
                {
                    songSelect.Suspend(true);
                    OpenCards();
                    return;
                }
                if (picked == SongSelect.Choice.Custom)
                {
                    songSelect.Close();
                    EnterTitle();
                    ZenMode = false;
                    ZenSession.End();
                    BeginCustomSong();
                    return;
                }
                // Fly-all without a party starts a zen chain through the chosen world. With a
                // party active it falls through to a normal pick with zen off.
                if (picked == SongSelect.Choice.FlyAll)
                {
                    if (!Party.Active || !(Party.Count > 0))
                    {
                        var chain = new List<string>();
                        int world = songSelect.ChosenWorld;
                        if (world >= 0 && world < Campaign.Data.worlds.Length)
                        {
                            chain.AddRange(Campaign.GroupSongs(world));
                        }
                        // Start on the chosen song, then carry straight around the same world.
                        string chosen = songSelect.Chosen != null ? songSelect.Chosen.id : null;
                        // The chain is rotated to start at the chosen song. Example: [a,b,c,d]
                        // with c chosen at index 2 becomes [c,d,a,b]. If the chosen song is not in
                        // the chain, IndexOf gives -1 and no rotation happens.
                        int at = chosen != null ? chain.IndexOf(chosen) : 0;
                        if (at > 0)
                        {
                            chain.AddRange(chain.GetRange(0, at));
                            chain.RemoveRange(0, at);
                        }
                        if (chain.Count == 0 && chosen != null)
                        {
                            chain.Add(chosen);
                        }
                        songSelect.Close();
                        Party.Active = false;
                        // The chain is set up as a long, single pass: 600 minutes with Once set.
                        ZenSession.Minutes = 600f;
                        ZenSession.Once = true;
                        ZenSession.Begin(chain);
                        ZenMode = true;
                        LaunchZenSong(chain[0]);
                        return;
                    }
                }
                bool richPick = picked == SongSelect.Choice.Play || picked == SongSelect.Choice.Practice
                    || picked == SongSelect.Choice.Remix || picked == SongSelect.Choice.Zen
                    || picked == SongSelect.Choice.FlyAll;
                if (richPick)
                {
                    // Zen is on only for Zen or FlyAll picks and never while a party is active.
                    // Any earlier zen session is ended first.
                    ZenMode = (picked == SongSelect.Choice.Zen || picked == SongSelect.Choice.FlyAll)
                        && !(Party.Active && Party.Count > 0);
                    ZenSession.End();
                    // A reload is needed when song select asks for one or the loaded level is
                    // stale. Both flags are cleared here.
                    bool reload = songSelect.ChosenNeedsReload || levelStale;
                    levelStale = false;
                    SongSelect.ForceReload = false;
                    LaunchPick(songSelect.Chosen, picked == SongSelect.Choice.Practice, reload,
                        picked == SongSelect.Choice.Remix);
                }
                return;
            }
            // The title plays the level as an autopilot demo. When it reaches DemoEndBar, or the
            // audio has stopped for more than a second, the simulation, audio and world loop back
            // to DemoStartBar.
            StepSim(t, false);
            if (Sim.Step >= Level.StepAtBar(DemoEndBar) || !ManualClock && !snd.Running && stateTime > 1f)
            {
                int demoStart = Level.StepAtBar(DemoStartBar);
                Sim.Reset(demoStart, 0);
                Sim.Autopilot = true;
                Sim.Invincible = true;
                if (!ManualClock)
                {
                    snd.PlayFrom(Flight.ToTime(demoStart), 0.12);
                }
                world.ResetAll(demoStart);
                rebased = true;
                dove.ClearTrail();
                flash = 0.35f;
                flashColor = pal.Primary;
                lastT = Flight.ToTime(demoStart);
            }
            // Without live input, only the custom-song test advances.
            if (!live && customState != CustomState.None)
            {
                RenroviaGame.CustomState before = customState;
                TickCustom();
                if (customState == CustomState.Failed && before != CustomState.Failed)
                {
                    // A failed test in autotest mode is read from the log and the process ends,
                    // instead of parking forever behind the FAILED screen.
                    Debug.Log("RENROVIA custom song FAILED: " + customStatus);
                    if (autotest)
                    {
                        Application.Quit();
                    }
                }
                return;
            }
            if (!live)
            {
                return;
            }
            // On the title, [ and ] nudge the per-device audio/visual calibration live, so the
            // right offset can be dialled in by ear while the track sits there looping.
            var kb = Keyboard.current;
            // Each bracket press moves the audio offset by 10 ms, clamped to ±200 ms, and saves
            // it. Example: 195 ms plus 10 gives 205, clamped to 200.
            if (kb != null && (kb.leftBracketKey.wasPressedThisFrame || kb.rightBracketKey.wasPressedThisFrame))
            {
                int current = Mathf.RoundToInt((float)(snd.UserOffset * 1000.0));
                int nudge = (kb.rightBracketKey.wasPressedThisFrame ? +10 : -10);
                int offset = Mathf.Clamp(current + nudge, -200, 200);
                snd.UserOffset = offset / 1000.0;
                PlayerPrefs.SetInt(PrefOffset, offset);
                PlayerPrefs.Save();
                snd.Play("ui_move", 0.5f, 1f);
            }
            if (page.IsOpen)
            {
                page.Tick();
                return;
            }
            if (howTo.IsOpen)
            {
                howTo.Tick();
                return;
            }
            if (partyOpen)
            {
                TickParty();
                return;
            }
            if (zenOpen)
            {
                TickZenMenu();
                return;
            }
            if (cardsOpen)
            {
                TickCards();
                return;
            }
            if (optionsOpen)
            {
                TickOptions();
                return;
            }
            if (TickCustom())
            {
                return;
            }
            string[] items = TitleItems();
            int navY = Controls.NavY();
            int navX = Controls.NavX();
            if (navY != 0 || navX != 0)
            {
                // Horizontal movement is used only when there is no vertical movement in the same
                // frame.
                int moved = hud.Neighbor(menuSel, navY != 0 ? 0 : navX, navY);
                if (moved != menuSel)
                {
                    snd.Play("ui_move", 0.5f, 1f);
                }
                menuSel = moved;
                pointerMode = false;
            }
            if (pointerMode && Controls.PointerPosition(out Vector2 hover))
            {
                int over = hud.ItemAt(ScreenToCamLocal(hover), items.Length);
                if (over >= 0 && over != menuSel)
                {
                    menuSel = over;
                    snd.Play("ui_move", 0.4f, 1f);
                }
            }
            bool pick = Controls.Confirm();
            if (Controls.PointerDown(out Vector2 click))
            {
                int hit = hud.ItemAt(ScreenToCamLocal(click), items.Length);
                if (hit >= 0)
                {
                    menuSel = hit;
                    pick = true;
                }
            }
            // Back only moves the selection to the last item; it does not pick it. Back and pick
            // are ignored for the first 0.3 s and 0.25 s after entering the state.
            if (Controls.Back() && stateTime > 0.3f)
            {
                menuSel = items.Length - 1;
            }
            if (pick && stateTime > 0.25f)
            {
                snd.Play("ui_select", 0.8f, 1f);
                switch (items[menuSel])
                {
                    case "PARTY":
                        ZenSession.End();
                        OpenParty();
                        return;
                    case "ZEN":
                        zenOpen = true;
                        zenSel = 3;
                        return;
                    case "CARDS": OpenCards(); return;
                    // With more than one song and no custom song, PLAY opens song select. If song
                    // select does not open, the title is re-entered. Otherwise the run starts
                    // right away on the loaded level.
                    case "PLAY":
                        Party.Active = false;
                        ZenSession.End();
                        if (Songs.Count > 1 && !CustomSong.Active)
                        {
                            snd.Pause();
                            songSelect.Open(Songs, levelEntry, map, snd.Clip, false, DailyRemix.Active);
                            if (!songSelect.IsOpen)
                            {
                                EnterTitle();
                            }
                            return;
                        }
                        flash = 0.6f;
                        flashColor = Color.white;
                        shake = 0.25f;
                        ZenMode = false;
                        StartRun(false, true);
                        return;
                    case "HOW TO PLAY": howTo.Open(); return;
                    case "ACHIEVEMENTS":
                        page.Open("ACHIEVEMENTS", TextPage.AchievementsAndStats(), false);
                        return;
                    case "CREDITS":
                        page.Open("CREDITS", TextPage.Credits(), true);
                        return;
                    case "PRACTICE":
                        Party.Active = false;
                        ZenSession.End();
                        if (Songs.Count > 1 && !CustomSong.Active)
                        {
                            snd.Pause();
                            songSelect.Open(Songs, levelEntry, map, snd.Clip, true, DailyRemix.Active);
                            if (!songSelect.IsOpen)
                            {
                                EnterTitle();
                            }
                            return;
                        }
                        flash = 0.6f;
                        flashColor = WorldView.BigColor;
                        shake = 0.25f;
                        ZenMode = false;
                        StartRun(true, true);
                        return;
                    case "OPTIONS":
                        optionsOpen = true;
                        optSel = 0;
                        return;
                    case CustomItem:
                        BeginCustomSong();
                        return;
                    case "QUIT":
                        Application.Quit();
                        return;
                    default:
                        // Picking a song item advances to the next level.
                        if (items[menuSel].StartsWith(SongItemPrefix))
                        {
                            SelectLevel(+1);
                        }
                        return;
                }
            }
        }
        /// <summary>
        /// Starts a picked level. Without a reload, or with no entry, the run starts at once on the
        /// loaded level. Otherwise the custom song is cleared, the level id is saved to
        /// PlayerPrefs, the practice choice is left pending, and the scene is reloaded with
        /// RebootAfterLoad hooked to sceneLoaded.
        /// </summary>
        private void LaunchPick(LevelEntry e, bool practiceMode, bool reload, bool remix = false)
        {
            songSelect.Close();
            DailyRemix.Active = remix;
            if (!reload || e == null)
            {
                flash = 0.6f;
                flashColor = practiceMode ? WorldView.BigColor : Color.white;
                shake = 0.25f;
                StartRun(practiceMode, true);
                return;
            }
            CustomSong.Clear();
            PlayerPrefs.SetString(PrefLevel, e.id);
            PlayerPrefs.Save();
            SongSelect.SetPendingStart(practiceMode);
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += RebootAfterLoad;
            UnityEngine.SceneManagement.SceneManager.LoadScene(SceneName);
        }
        private void TickPlaying(double t, bool live)
        {
            // SchoolTestFall can move the game out of Playing, so the state is rechecked before
            // anything else.
            SchoolTestFall(t);
            if (state != State.Playing)
            {
                return;
            }
            if (live)
            {
                // A tap on the pause icon clears presses, so the same touch does not also count as
                // a flap.
                bool pauseTapped = Controls.PointerDown(out Vector2 at)
                    && hud.PauseIconAt(ScreenToCamLocal(at));
                if (pauseTapped)
                {
                    Controls.ClearPresses();
                }
                bool fellOff = !pauseTapped && Controls.TakeGamepadLost();
                if (pauseTapped || fellOff || Controls.Pause())
                {
                    Debug.Log("RENROVIA paused: " + (pauseTapped ? "pause icon" : fellOff
                        ? "controller disconnected" : "pause button"));
                    pausedFrom = State.Playing;
                    state = State.Paused;
                    pauseSel = 0;
                    snd.Pause();
                    Controls.StopRumble();
                    snd.Play("ui_back", 0.6f, 1f);
                    return;
                }
                // Restart sends practice back to its checkpoint. A normal run restarts fully and
                // counts as a new attempt, with attempt not reset.
                if (Controls.Restart())
                {
                    if (practice)
                    {
                        Respawn();
                    }
                    else
                    {
                        StartRun(false, false);
                    }
                    return;
                }
                // Toggling practice restarts as if from the menu, so attempt starts again at 1.
                if (Controls.PracticeToggle())
                {
                    snd.Play("ui_select", 0.6f, 1f);
                    StartRun(!practice, true);
                    return;
                }
            }
            SchoolPauseDue(t);
            Controls.SyncPresses();
            // In a party run the shared press queue is drained and ignored, and input comes
            // through PartyTakeInput instead.
            if (partyRun)
            {
                while (Controls.TryTakePress(out double unused))
                {
                }
                PartyTakeInput(live);
                StepSim(t, false);
                if (state != State.Playing)
                {
                    return;
                }
                Countdown(t);
                return;
            }
            // A live press timestamp that lies in the future or is more than 0.1 s old is replaced
            // by now. It is then mapped to song time and queued at floor(at / Step), never behind
            // the current step. Example: song time 12.345 with a 0.01 step queues step 1234.
            // Presses before controlT, under autopilot or without live input are discarded.
            while (Controls.TryTakePress(out double pressTime))
            {
                if (live)
                {
                    double now = Time.realtimeSinceStartupAsDouble;
                    if (pressTime > now || now - pressTime > 0.1)
                    {
                        pressTime = now;
                    }
                    double at = snd.SongTimeAt(pressTime);
                    if (!Sim.Autopilot)
                    {
                        if (at >= controlT)
                        {
                            tapQueue.Add(Math.Max(Sim.Step, (int)Math.Floor(at / Flight.Step)));
                        }
                    }
                }
            }
            // A touch press is queued at the current step once control has begun.
            if (live && Controls.TouchPressed() && t >= controlT)
            {
                tapQueue.Add(Sim.Step);
            }
            if (ZenMode && tapQueue.Count > 0)
            {
                ZenOnPress();
            }
            StepSim(t, false);
            ZenTick(t, Time.unscaledDeltaTime);
            EchoStep();
            if (state != State.Playing)
            {
                return;
            }
            Countdown(t);
        }
        private double CountBeat
        {
            get { return Flight.FeelBeat(map.Beat); }
        }
        /// <summary>
        /// Shows 3, 2, 1 and GO toward controlT. beatsLeft is ceil(timeUntil / CountBeat - 1e-6).
        /// With a 0.5 s beat, 1.2 s left gives 3, and exactly 1.0 s gives 2; the epsilon keeps an
        /// exact boundary from rounding up.
        /// </summary>
        private void Countdown(double t)
        {
            if (Sim.Autopilot)
            {
                return;
            }
            double timeUntil = controlT - t;
            int beatsLeft = (int)Math.Ceiling(timeUntil / CountBeat - 1e-6);
            if (beatsLeft >= 1 && beatsLeft <= 3 && beatsLeft < countShown)
            {
                countShown = beatsLeft;
                hud.Big(beatsLeft.ToString(), "", Color.white, pal.Primary, (float)CountBeat * 0.98f, 1.9f);
                Fx.Shockwave(BirdPos(), Gfx.WithA(pal.Primary, 0.6f), 0.1f, 0.9f + (3 - beatsLeft) * 0.25f, 0.3f);
                beatPulse = 1f;
                dove.OnFlap(false);
                return;
            }
            // GO only follows a number that was shown (countShown 1..3), and it sets countShown to
            // 0 so it appears once.
            if (timeUntil <= 0 && countShown >= 1 && countShown <= 3)
            {
                countShown = 0;
                hud.Big("GO!", "", Color.white, pal.Primary, Mathf.Max(0.55f, (float)CountBeat), 1.9f);
                TakeControlFx();
            }
        }
        /// <summary>
        /// goShown limits this burst to once per BeginAt, and a seamless zen start pre-sets it.
        /// </summary>
        private void TakeControlFx()
        {
            if (goShown)
            {
                return;
            }
            goShown = true;
            Vector2 at = BirdPos();
            Fx.Shockwave(at, Color.Lerp(pal.Primary, Color.white, 0.5f), 0.2f, 2f, 0.35f);
            Fx.Burst(at, 18, Color.Lerp(pal.Primary, Color.white, 0.4f), 3f, 8f, 0.45f,
                0.18f, Shape.Sparkle, 2f, 0f, 0f, 360f, false, true);
            zoomPunch = Mathf.Max(zoomPunch, 0.025f);
            Controls.Rumble(0.12f, 0.3f, 0.07f);
        }
        /// <summary>
        /// After death the effects stay frozen for hitStop, jump to quarter speed, and then ease
        /// back at 2.2 per second, reaching 1 after about 0.34 s.
        /// </summary>
        private void TickDead(bool live)
        {
            if (hitStop > 0f)
            {
                hitStop -= Time.unscaledDeltaTime;
                if (hitStop <= 0f)
                {
                    Fx.TimeScale = 0.25f;
                }
            }
            else
            {
                Fx.TimeScale = Mathf.MoveTowards(Fx.TimeScale, 1f, Time.unscaledDeltaTime * 2.2f);
            }
            bool retry = live && (Controls.Flap() || Controls.Confirm() || (partyRun && Party.AnyPress()));
            if (live && Controls.Back())
            {
                snd.Play("ui_back", 0.6f, 1f);
                EnterTitle();
            }
            else if (stateTime > (practice ? 0.6f : 0.8f) || (stateTime > 0.25f && retry))
            {
                if (practice)
                {
                    Respawn();
                    return;
                }
                // A journey run with a checkpoint respawns there, counts an attempt, and loses the
                // clean clear. Otherwise the whole run restarts.
                if (journeyRun && lastCheckpoint > 0)
                {
                    usedCheckpoint = true;
                    attempt++;
                    totalAttempts++;
                    Respawn();
                }
                else
                {
                    StartRun(false, false);
                }
            }
        }
        /// <summary>
        /// Keeps the autopiloted simulation running after the finish and eases the bird toward
        /// height 0.35 while damping its vertical speed. The factor is 1 - exp(-dt * 2.4), about
        /// 0.039 at 60 FPS.
        /// </summary>
        private void TickComplete(double t, bool live)
        {
            StepSim(t, false);
            double ease = 1f - Math.Exp(-Time.unscaledDeltaTime * 2.4);
            Sim.Bird.Y += (0.35 - Sim.Bird.Y) * ease;
            Sim.Bird.Vy *= (1f - ease);
            // A finished zen track carries straight on into the next one, the way songs follow
            // songs.
            if (ZenTickComplete(live))
            {
                return;
            }
            if (partyRun)
            {
                for (int i = 0; i < pp.Count; i++)
                {
                    if (pp[i].Sim.Alive)
                    {
                        double easeP = 1f - Math.Exp(-Time.unscaledDeltaTime * 2.4);
                        // Party birds fan out around 0.35, spaced 0.55 apart. With three players
                        // they settle at -0.2, 0.35 and 0.9.
                        double wantY = 0.35 + (i - (pp.Count - 1) * 0.5) * 0.55;
                        pp[i].Sim.Bird.Y += (wantY - pp[i].Sim.Bird.Y) * easeP;
                        pp[i].Sim.Bird.Vy *= (1f - easeP);
                    }
                }
                // Party results accept any press only 0.9 s after resultsAt.
                if (stateTime > resultsAt + 0.9f && live && (Party.AnyPress() || Controls.Confirm() || Controls.Back()))
                {
                    snd.Play("ui_select", 0.7f, 1f);
                    PartyAfterResults();
                }
                return;
            }
            if (resultsShown && live && (Controls.Flap() || Controls.Confirm() || Controls.Back()))
            {
                if (!results.Ready)
                {
                    // The first press ends every tally's stroke-in and lets the long readings
                    // count themselves up; the second moves on.
                    results.Skip();
                    return;
                }
                snd.Play("ui_select", 0.7f, 1f);
                results.Hide();
                // With the LongHaul card, a normal clear moves on to the next song in the world
                // through a reload.
                if (Cards.LongHaul && !practice && NextInWorld(out LevelEntry next))
                {
                    LaunchPick(next, false, true);
                    return;
                }
                // Song select reopens in the same practice or normal mode the run used; the mode
                // is read before EnterTitle runs.
                bool wasPractice = practice;
                EnterTitle();
                if (Songs.Count > 1 && !CustomSong.Active && !ManualClock)
                {
                    snd.Pause();
                    songSelect.Open(Songs, levelEntry, map, snd.Clip, wasPractice, DailyRemix.Active);
                    if (!songSelect.IsOpen)
                    {
                        EnterTitle();
                    }
                }
            }
        }
    }
}
