/*
 * Handles input while the game is paused and turns the simulation's queued events into sound,
 * rumble, particles and state changes. TickPaused passes input down a priority chain: school card,
 * options, practice strip, then the pause menu, which handles navigation, hover, clicks and
 * confirm before acting on the chosen item. HandleEvents drains Sim.Events once per call and
 * clears the list. Flash, shake, zoomPunch and chroma are raised with Mathf.Max, so the strongest
 * of several events in one frame wins. ScreenToCamLocal converts pointer positions into the
 * camera-local space that hud.ItemAt hit-tests.
 */
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Renrovia
{
    public sealed partial class RenroviaGame : MonoBehaviour
    {
        /// <summary>
        /// Does nothing when live is false; otherwise the first handler that claims the frame's
        /// input returns early, so later handlers never see it.
        /// </summary>
        void TickPaused(bool live)
        {
            if (!live) return;

            // A school card showing OWNS the pause gesture and drawing.
            // Without this guard a Back-frame gesture here deletes the
            // card and the pause/options UI keeps drawing.
            if (SchoolCardTick()) return;

            // While options are open they take all input, so the pause menu neither moves nor
            // activates.
            if (optionsOpen) { TickOptions(); return; }

            // The practice strip gets the first look at a click.
            if (PracticeStripClick()) return;

            string[] items = PauseMenu();
            int nav = Controls.NavY();
            // Accessibility: NavX (Left/Right) steers between columns
            // through the same neighbour lookup NavY uses. Vertical wins
            // when both are held.
            int navX = Controls.NavX();
            if (nav != 0 || navX != 0)
            {
                // When vertical input is present the horizontal step passed to Neighbor is zero,
                // so diagonal input moves only vertically. The move sound plays only if the
                // selection actually changed; pushing against an edge with no neighbour stays
                // silent.
                int nx = hud.Neighbor(pauseSel, nav != 0 ? 0 : navX, nav);
                if (nx != pauseSel) snd.Play("ui_move", 0.5f);
                pauseSel = nx;
                // Stick or key navigation leaves pointer mode, so the hover check below no longer
                // overrides the selection.
                pointerMode = false;
            }
            if (pointerMode && Controls.PointerPosition(out Vector2 h))
            {
                // ItemAt returns a negative index when the point hits no item, and the current
                // selection is then kept.
                int hover = hud.ItemAt(ScreenToCamLocal(h), items.Length);
                if (hover >= 0) pauseSel = hover;
            }
            bool activate = Controls.Confirm();
            if (Controls.PointerDown(out Vector2 p))
            {
                // A press on an item selects and activates it in the same frame; a press that hits
                // no item changes nothing.
                int item = hud.ItemAt(ScreenToCamLocal(p), items.Length);
                if (item >= 0) { pauseSel = item; activate = true; }
            }
            // Pause or Back activates the first item.
            if (Controls.Pause() || Controls.Back()) { pauseSel = 0; activate = true; }
            if (!activate) return;

            snd.Play("ui_select", 0.7f);
            // The index is clamped into the current items array before it is read.
            string sel = items[Mathf.Clamp(pauseSel, 0, items.Length - 1)];
            // Matched by prefix, so any item beginning with SPEED lands here. The rate toggles:
            // below 0.99 goes to 1.0, otherwise 0.75. Then Respawn is called.
            if (sel.StartsWith("SPEED"))
            {
                snd.Rate = snd.Rate < 0.99 ? 1.0 : 0.75;
                Respawn();
                return;
            }
            // Labels map to cases: RESUME is 0, RESTART is 1, anything ending in MODE is 2,
            // OPTIONS is 3, and every other label falls to 4.
            switch (sel == "RESUME" ? 0 : sel == "RESTART" ? 1 : sel.EndsWith("MODE") ? 2 : sel == "OPTIONS" ? 3 : 4)
            {
                case 0:
                    if (pausedFrom == State.Playing && lastT < controlT)
                    {
                        // A guide clip took control while this run was parked,
                        // so resuming restarts from the run's start step.
                        BeginAt(runStartStep);
                        return;
                    }
                    // Restores the state the pause came from, resumes audio and reschedules drops
                    // from the current song time. It then discards a pending tap and party presses
                    // left from before the resume.
                    state = pausedFrom; snd.Resume();
                    ScheduleDrops(snd.SongTime); pendingTap = false; Party.ClearPresses(); break;
                case 1:
                    // In practice RESTART respawns; otherwise it starts a run with both flags
                    // false.
                    if (practice) Respawn(); else StartRun(false, false);
                    break;
                // Starts a run with the practice flag inverted, switching between practice and
                // normal play.
                case 2: StartRun(!practice, true); break;
                case 3: optionsOpen = true; optSel = 0; break;
                case 4:
                    // QUIT closes the Zen session record and returns to the
                    // title - RESUME never reaches this case.
                    ZenSession.End();
                    EnterTitle(); break;
            }
        }

        // ---------------- EVENTS ----------------
        Vector2 BirdPos() => new Vector2((float)Level.XAtStep(Sim.Step), (float)Sim.Bird.Y);

        /// <summary>
        /// Events are handled in the order the simulation raised them. The list is cleared at the
        /// end so no event is handled twice. On the title screen, recording suppresses most sound
        /// and rumble, but effects still spawn.
        /// </summary>
        void HandleEvents()
        {
            List<SimEvent> ev = Sim.Events;
            bool recording = state == State.Title; // real-time pass
            for (int i = 0; i < ev.Count; i++)
            {
                SimEvent e = ev[i];
                // src is null when Ent is negative. Every case that reads src has no null check,
                // so those event types need a non-negative Ent.
                Ent src = e.Ent >= 0 ? Level.Ents[e.Ent] : null;
                // Taken from the current sim step, so every event in one batch shares the same
                // bird position.
                Vector2 pos = BirdPos();
                // In party runs these types get no feedback here at all. That includes Death,
                // which then never reaches Die; Finish, portals and checkpoints still run.
                if (partyRun && (e.Type == SimEventType.Flap || e.Type == SimEventType.Orb || e.Type == SimEventType.Ring || e.Type == SimEventType.Note || e.Type == SimEventType.NoteMissed || e.Type == SimEventType.Coin || e.Type == SimEventType.NearMiss || e.Type == SimEventType.Death)) continue;
                switch (e.Type)
                {
                    case SimEventType.Flap:
                        dove.OnFlap(false);
                        // The vertical offset and one burst argument follow the sign of
                        // Sim.Bird.Grav, mirroring the puff when gravity is flipped.
                        Fx.Burst(pos + new Vector2(-0.15f, -0.05f * Sim.Bird.Grav), 4, Gfx.WithA(Color.white, 0.85f), 1.5f, 3.5f, 0.45f, 0.13f, Shape.Triangle, 3f, 4f * Sim.Bird.Grav,
                            Sim.Bird.Grav > 0 ? 220f : 140f, 70f, false, false);
                        Fx.Shockwave(pos, Gfx.WithA(pal.Primary, 0.3f), 0.15f, 0.8f, 0.22f);
                        break;
                    case SimEventType.Orb:
                        dove.OnFlap(true);
                        if (!recording) snd.Play("orb", 0.75f);
                        // Rumble is skipped on the title pass and during autoplay, so it only
                        // answers live play.
                        if (!recording && !Sim.IsAuto) Controls.Rumble(RumbleOrb.x, RumbleOrb.y, RumbleOrb.z);
                        world.OnHit(e.Ent);
                        Fx.Shockwave(new Vector2(src.X, src.Y), WorldView.OrbColor, 0.3f, 2.4f, 0.45f);
                        Fx.Burst(new Vector2(src.X, src.Y), 16, WorldView.OrbColor, 3f, 9f, 0.5f, 0.22f, Shape.Sparkle);
                        chroma = Mathf.Max(chroma, 0.012f);
                        break;
                    case SimEventType.Ring:
                        dove.OnFlap(true);
                        if (!recording) snd.Play("ring", 0.7f);
                        if (!recording && !Sim.IsAuto) Controls.Rumble(RumbleRing.x, RumbleRing.y, RumbleRing.z);
                        world.OnHit(e.Ent);
                        Fx.Shockwave(new Vector2(src.X, src.Y), WorldView.RingColor, 0.4f, 2.6f, 0.5f);
                        Fx.Burst(new Vector2(src.X, src.Y), 14, WorldView.RingColor, 3f, 8f, 0.5f, 0.2f, Shape.Diamond);
                        break;
                    case SimEventType.Gravity:
                    case SimEventType.Size:
                    {
                        // Gravity portals pick their colour from the sign of src.A (negative gives
                        // FlipColor). Size portals use MiniColor when src.A is above 0.5,
                        // otherwise BigColor.
                        Color c = e.Type == SimEventType.Gravity
                            ? (src.A < 0 ? WorldView.FlipColor : WorldView.UnflipColor)
                            : (src.A > 0.5f ? WorldView.MiniColor : WorldView.BigColor);
                        if (!recording) snd.Play(e.Type == SimEventType.Gravity ? "portal_gravity" : "portal_mini", 0.75f);
                        if (!recording && !Sim.IsAuto)
                        {
                            if (e.Type == SimEventType.Gravity) Controls.Rumble(RumblePortal.x, RumblePortal.y, RumblePortal.z);
                            else Controls.Rumble(0.05f, 0.4f, 0.06f);
                        }
                        world.OnHit(e.Ent);
                        Fx.Shockwave(pos, c, 0.3f, 3.6f, 0.55f);
                        Fx.Burst(pos, 24, c, 4f, 12f, 0.6f, 0.22f, Shape.Streak, 2.5f, 0f, 0f, 360f, true);
                        // Gravity portal: the whole sky rains in the new "up".
                        if (e.Type == SimEventType.Gravity)
                        {
                            // Streaks are spread across the visible width: halfW is
                            // orthographicSize times aspect. For example, size 5 and aspect 1.6
                            // give x within camX ±8; y is always -4 to 4.
                            float camX = Cam.transform.position.x;
                            float halfW = Cam.orthographicSize * Cam.aspect;
                            // Each streak's vertical velocity is -dir times 11 to 19, so its sign
                            // follows Sim.Bird.Grav as read at this point.
                            int dir = Sim.Bird.Grav;
                            for (int k = 0; k < 46; k++)
                                Fx.Emit(new Vector2(camX + Random.Range(-halfW, halfW), Random.Range(-4f, 4f)),
                                    new Vector2(0, -dir * Random.Range(11f, 19f)),
                                    Random.Range(0.3f, 0.55f), 0.45f, 0.15f,
                                    Gfx.WithA(c, 0.5f), Gfx.WithA(c, 0f), Shape.Streak, true);
                        }
                        // Max keeps a stronger effect raised earlier in the frame, while
                        // flashColor is overwritten by whichever event sets it last.
                        flash = Mathf.Max(flash, 0.22f);
                        flashColor = c;
                        shake = Mathf.Max(shake, 0.15f);
                        zoomPunch = Mathf.Max(zoomPunch, 0.035f);
                        break;
                    }
                    case SimEventType.Swoop:
                    {
                        Color sc = WorldView.SwoopColor;
                        if (!recording && !Sim.IsAuto) Controls.Rumble(0.1f, 0.35f, 0.1f);
                        world.OnHit(e.Ent);
                        Fx.Shockwave(pos, sc, 0.3f, 4.2f, 0.6f);
                        Fx.Burst(pos, 28, sc, 5f, 14f, 0.6f, 0.22f, Shape.Streak, 2.5f, 0f, 0f, 360f, true);
                        if (!recording) { flash = Mathf.Max(flash, 0.25f); flashColor = sc; }
                        break;
                    }
                    case SimEventType.Speed:
                    {
                        // A negative src.B means no effect at all. Otherwise the tier is clamped
                        // to 0..3, so a B of 5 uses SpeedColors[3].
                        if (src.B < 0) break; // approach pulse, no pop
                        Color c = WorldView.SpeedColors[Mathf.Clamp((int)src.B, 0, 3)];
                        if (!recording) snd.Play("portal_speed", 0.65f);
                        // Rumble by direction, never by tier.
                        if (!recording && !Sim.IsAuto)
                        {
                            // A positive src.Tag gives the stronger rumble and a zoom punch of
                            // 0.04. Otherwise the weaker rumble is used and -0.02 is offered to
                            // Max.
                            if (src.Tag > 0) Controls.Rumble(0.35f, 0.2f, 0.25f);
                            else Controls.Rumble(0.1f, 0.1f, 0.2f);
                        }
                        // The window lasts one bar of map time from the current clock.
                        speedBurstUntil = clock + (float)map.Bar; // tell-what-you-crossed window
                        world.OnHit(e.Ent);
                        Fx.Burst(pos, 20, c, 8f, 18f, 0.45f, 0.3f, Shape.Streak, 1.5f, 0f, 180f, 30f, true);
                        zoomPunch = Mathf.Max(zoomPunch, src.Tag > 0 ? 0.04f : -0.02f);
                        break;
                    }
                    case SimEventType.GatePass:
                    {
                        world.OnHit(e.Ent);
                        Color c = Color.Lerp(pal.Primary, Color.white, 0.3f);
                        // Two bursts mark the gate's edges at src.Y plus and minus src.A, with
                        // mirrored angles of 160 and 200.
                        Fx.Burst(new Vector2(src.X, src.Y + src.A), 5, c, 2.5f, 7f, 0.35f, 0.25f, Shape.Streak, 3f, 0f, 160f, 50f, true);
                        Fx.Burst(new Vector2(src.X, src.Y - src.A), 5, c, 2.5f, 7f, 0.35f, 0.25f, Shape.Streak, 3f, 0f, 200f, 50f, true);
                        break;
                    }
                    case SimEventType.NearMiss:
                    {
                        // Positioned from the event's own coordinates rather than an entity.
                        Vector2 p = new Vector2(e.X, e.Y);
                        Fx.Burst(p, 14, Color.white, 4f, 12f, 0.4f, 0.3f, Shape.Streak, 3f, 0f, 180f, 120f, true);
                        Fx.Flare(p, pal.Secondary, 1.6f, 0.25f);
                        chroma = Mathf.Max(chroma, 0.014f);
                        hud.ComboPop();
                        break;
                    }
                    case SimEventType.NoteMissed:
                        // flock may be null, in which case the miss is ignored.
                        flock?.OnMiss();
                        break;
                    case SimEventType.Note:
                    {
                        Vector2 p = new Vector2(src.X, src.Y);
                        Fx.Burst(p, 9, Color.Lerp(pal.Primary, Color.white, 0.5f), 2f, 6f, 0.4f, 0.18f, Shape.Sparkle, 4f);
                        Fx.Shockwave(p, pal.Primary, 0.15f, 1.1f, 0.3f);
                        hud.NotePop();
                        BossOnNote(src);
                        flock?.OnNote(Sim.Combo);
                        // Fires at every 16th combo, for example 16, 32 and 48. Combo 0 and
                        // autoplay are excluded.
                        if (Sim.Combo > 0 && Sim.Combo % 16 == 0 && !Sim.IsAuto)
                        {
                            snd.Play("combo", 0.5f);
                            hud.ComboPop();
                            Fx.Shockwave(pos, pal.Secondary, 0.3f, 3.2f, 0.5f);
                        }
                        break;
                    }
                    case SimEventType.Coin:
                        snd.Play("coin", 0.85f);
                        if (!Sim.IsAuto) Controls.Rumble(RumbleCoin.x, RumbleCoin.y, RumbleCoin.z);
                        Fx.Burst(new Vector2(src.X, src.Y), 30, WorldView.CoinColor, 3f, 11f, 0.8f, 0.25f, Shape.Sparkle, 2f);
                        Fx.Shockwave(new Vector2(src.X, src.Y), WorldView.CoinColor, 0.3f, 3f, 0.5f);
                        flash = Mathf.Max(flash, 0.18f);
                        flashColor = WorldView.CoinColor;
                        hud.CoinPop(src.Tag);
                        break;
                    case SimEventType.Checkpoint:
                        // Journey checkpoints advance only in live, non-auto play, on a
                        // movement-start step later than the current checkpoint. Touching the same
                        // or an earlier movement again does nothing here and falls through to the
                        // practice check.
                        if (journeyRun && !Sim.IsAuto && state == State.Playing && movements.Contains(e.Step) && e.Step > lastCheckpoint)
                        {
                            // Journey checkpoint: touching a movement start
                            // advances the run's checkpoint.
                            lastCheckpoint = e.Step;
                            snd.Play("checkpoint", 0.35f);
                            Fx.Shockwave(pos, Color.Lerp(pal.Primary, Color.white, 0.5f), 0.2f, 2.4f, 0.5f);
                            break;
                        }
                        // Otherwise only non-auto practice records the step, and each such event
                        // overwrites lastCheckpoint, even with an earlier step.
                        if (!practice || Sim.IsAuto) break;
                        lastCheckpoint = e.Step;
                        snd.Play("checkpoint", 0.45f);
                        Controls.Rumble(RumbleCheckpoint.x, RumbleCheckpoint.y, RumbleCheckpoint.z);
                        Fx.Shockwave(pos, WorldView.BigColor, 0.2f, 1.8f, 0.4f);
                        Fx.Burst(pos, 10, WorldView.BigColor, 2f, 6f, 0.5f, 0.2f, Shape.Diamond);
                        break;
                    case SimEventType.Finish:
                        // A Finish that arrives outside Playing is ignored; party runs finish
                        // through PartyFinish instead of Complete.
                        if (state != State.Playing) break;
                        if (partyRun) { PartyFinish(); break; }
                        Complete();
                        break;
                    case SimEventType.Death:
                        // Outside practice, Zen turns a death into a fall.
                        if (state == State.Playing && ZenMode && !practice) { ZenFall(); break; }
                        if (state == State.Playing) { world.Killer = e.Ent; Die(); }
                        break;
                }
            }
            ev.Clear();
        }

        // Screen -> camera-local point.
        Vector2 ScreenToCamLocal(Vector2 screen)
        {
            // The z value of 10 is the distance from the camera given to ScreenToWorldPoint.
            Vector3 w = Cam.ScreenToWorldPoint(new Vector3(screen.x, screen.y, 10f));
            // Expressing the point in the camera's own space makes hit tests independent of where
            // the camera has scrolled.
            Vector3 loc = Cam.transform.InverseTransformPoint(w);
            // Undo the mirror applied to the world while mirrored.
            return new Vector2(loc.x, mirrored ? -loc.y : loc.y);
        }
    }
}
