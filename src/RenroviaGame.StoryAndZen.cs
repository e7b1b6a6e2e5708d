/*
 * Draws several per-frame presentation layers over a run and drives the Zen mode flow. The
 * practice guide dots, echo-pair pulses and story visuals (satchel letter, return beacon, ferris
 * wheel, gull crossing, drifting feather) are placed from the current song time using Level, map
 * and Sim. StorySetup resets the story flags and creates the letter and beacon sprites; StoryTick
 * does nothing until those sprites exist. For Zen, TickZenMenu builds a playlist and launches the
 * first song. ZenBeginRun resets per-song state, ZenTick tracks drift, flow and breaths, and
 * ZenComplete either queues a handover that ZenTickComplete performs or builds the calm card that
 * ZenTickComplete shows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Renrovia
{
    public sealed partial class RenroviaGame : MonoBehaviour
    {
        /// <summary>
        /// Shows a dotted preview of the level path ahead of the bird in practice mode. The 48 dot
        /// sprites are made once and reused, and each call either hides all of them or places each
        /// one on a future path step.
        /// </summary>
        private void DrawPracticeLine(double t, float halfW)
        {
            // Built only on the first call, so every later call reuses the same 48 sprites instead
            // of allocating new ones.
            if (guideDots == null)
            {
                guideDots = new SpriteRenderer[48];
                for (int i = 0; i < guideDots.Length; i++)
                {
                    guideDots[i] = Gfx.Sprite(transform, "Guide " + i, Gfx.Glow, Gfx.Add, 25, Color.white);
                }
            }

            // Dots show in practice during play, pause or death, and never in party runs.
            bool show = practice
                        && (state == State.Playing || state == State.Paused || state == State.Dead);
            if (partyRun)
            {
                show = false;
            }

            if (!show)
            {
                foreach (var d in guideDots)
                {
                    d.enabled = false;
                }

                return;
            }

            // The horizon is the number of sim steps the bird needs to cover 1.5 half-widths at
            // the current speed. Speed is floored at 4, so a slow or zero speed cannot blow the
            // horizon up. Spacing spreads that horizon over the 48 dots but never goes below 6
            // steps: a horizon of 480 gives 10 steps between dots, while a horizon of 100 gives 2,
            // which is raised to 6.
            int step = Flight.ToStep(t);
            double speed = Math.Max(4.0, Level.SpeedAt(t));
            int horizon = (int)((halfW * 1.5) / speed / Flight.Step);
            int spacing = Math.Max(6, horizon / guideDots.Length);
            for (int i = 0; i < guideDots.Length; i++)
            {
                // The first dot sits 12 steps ahead of the bird, and dot i sits i spacings further
                // on.
                int s = step + 12 + i * spacing;
                var d = guideDots[i];
                // Each dot past the end of the path array or at or past the finish is hidden on
                // its own, so near the end only the nearer dots remain.
                if (s >= Level.PathY.Length || s >= Level.FinishStep)
                {
                    d.enabled = false;
                    continue;
                }

                d.enabled = true;
                d.transform.position = new Vector3((float)Level.XAtStep(s), Level.PathY[s], 0f);
                d.transform.localScale = Vector3.one * 0.13f;
                // Alpha fades linearly with the index: dot 0 is at 0.32, dot 24 at 0.16, and the
                // last dot is close to zero.
                d.color = Gfx.WithA(Color.Lerp(pal.Secondary, Color.white, 0.5f),
                                    0.32f * (1f - i / (float)guideDots.Length));
            }
        }

        /// <summary>
        /// Always returns WorldView.DangerColor and ignores the current palette.
        /// </summary>
        private static Color DangerTint()
        {
            return WorldView.DangerColor;
        }

        /// <summary>
        ///     Echo pairs: during the call bar every strong kick or snare sends a pulse out from the bird toward the arch. Once the
        ///     answer bar is over, a pair whose notes were all taken by a living bird adds a dove to the flock.
        /// </summary>
        private void DrawEchoPairs(double t, float dt)
        {
            if (state != State.Playing || Sim.IsAuto)
            {
                return; // the trained bird has no ear — a matched pair is a thing a listener makes
            }

            // bar is the fractional bar position and s16 the sixteenth index at t. echoLast16
            // holds the previous frame's sixteenth, so each sixteenth is handled at most once.
            double bar = map.ToBar(t);
            int s16 = map.SixteenthAt(t);
            foreach (var piece in Level.Pieces)
            {
                // Pieces are tuples: Item1 is the piece kind and Item2 its starting bar. Only
                // echo_pair pieces are handled here.
                if (piece.Item1 != "echo_pair")
                {
                    continue;
                }

                // The call bar runs from Item2 up to Item2 + 1. The sixteenth check keeps the
                // pulse from firing again on the later frames that land in the same sixteenth.
                if (bar >= piece.Item2 && bar < piece.Item2 + 1.0 && s16 != echoLast16)
                {
                    if (map.Kick16(s16) > 0.45f || map.Snare16(s16) > 0.45f)
                    {
                        // The origin sits 1.2 ahead of the bird, and its height is -4.05
                        // multiplied by Sim.Bird.Grav. If Grav flips sign, the pulse starts from
                        // the opposite side (4.05).
                        Vector2 src = new Vector2(BirdPos().x + 1.2f, -4.05f * Sim.Bird.Grav);
                        Fx.Burst(src, 6, Color.Lerp(pal.Secondary, Color.white, 0.4f), 1.5f, 4f, 0.35f, 0.14f, Shape.Diamond,
                                 3f, 0f, 0f, 360f, false, true);
                        Fx.Flare(src, pal.Secondary, 1.2f, 0.2f);
                    }
                }

                // The answer bar is the bar after the call bar. Settling happens on the first
                // frame within half a bar after it ends. For a piece at bar 8, the notes between
                // the steps of bars 9 and 10 are counted on the first frame in [10, 10.5). If a
                // frame skips that whole window, the pair is never settled.
                double answerAt = piece.Item2 + 2.0;
                // echoSettledBar records the answer bar already settled, so the tally runs once
                // even though several frames fall inside the half-bar window.
                if (bar >= answerAt && echoSettledBar < answerAt && bar < answerAt + 0.5)
                {
                    echoSettledBar = answerAt;
                    int f = Level.StepAtBar(piece.Item2 + 1.0);
                    int to = Level.StepAtBar(answerAt);
                    // own counts the note entities whose steps fall in the answer bar. got counts
                    // those the sim marks as used, and only while the bird is alive at the moment
                    // of settling.
                    int own = 0, got = 0;
                    foreach (var en in Level.Ents)
                    {
                        if (en.Kind == EntKind.Note && en.Step >= f && en.Step < to)
                        {
                            own++;
                            if (Sim.Used[en.Index] && Sim.Alive)
                            {
                                got++;
                            }
                        }
                    }

                    // A pair needs at least two notes, all of them taken. Three notes with three
                    // taken earn a dove, and a pair with zero or one note never does.
                    if (own >= 2 && got == own)
                    {
                        flock?.Add();
                        flash = Mathf.Max(flash, 0.25f);
                        flashColor = Color.Lerp(pal.Primary, pal.Secondary, 0.5f);
                        Fx.Shockwave(BirdPos(), pal.Secondary, 0.2f, 4f, 0.5f);
                    }
                }
            }

            // Updated after the loop, so every piece in this frame compares against the same
            // previous sixteenth.
            echoLast16 = s16;
        }

        // ====== Story layer =========================================================

        /// <summary>
        ///     Resolve which story levels this run is, and (for the two pickup songs) where and when the satchel falls.
        /// </summary>
        private void StorySetup()
        {
            string id = levelEntry != null ? levelEntry.id : "";
            // storyWorld can come back negative. FerrisTick and StoryTick check for a non-negative
            // index before indexing the worlds.
            storyWorld = Campaign.WorldIndexOf(id);
            bool normal = !partyRun;
            // storyLetter means the campaign already carries the letter. storyPickup is set only
            // when it does not, so the satchel cannot be picked up a second time.
            storyLetter = normal && Campaign.CarriesLetter;
            storyPickup = normal && id == "a_letter_sealed_in_salt" && !Campaign.CarriesLetter;
            storyPicked = false;
            // MaxValue marks that no pickup time was found. StoryTick's test of t against this
            // time minus two beats then never passes, so the satchel never falls.
            storyPickupT = double.MaxValue;
            if (storyPickup)
            {
                // The first loud accent after the overture — the tide, not the start of the chart.
                foreach (var a in LevelGen.Accents(map, Level))
                {
                    // Takes the first accent whose third item is 2 and turns its bar (Item1) into
                    // seconds.
                    if (a.Item3 == 2)
                    {
                        storyPickupT = map.BarTime(a.Item1);
                        break;
                    }
                }

                // Falls back to the first drop bar. If there is no such accent and no drop, the
                // time stays at MaxValue.
                if (storyPickupT == double.MaxValue && Level.DropBars.Count > 0)
                {
                    storyPickupT = map.BarTime(Level.DropBars[0]);
                }
            }

            storyHomeReturn = normal && id == "horizon_home";
            storyReturned = 0;
            // The homecoming brings back at most 40 doves, or the lifetime total if that is
            // smaller.
            storyReturnTarget = Mathf.Min(40, Campaign.LifetimeDoves());
            storyReturnTimer = 0f;
            storyDeliver = normal && id == "home_is_here";
            storyDelivered = false;
            storyScatter = normal && id == "obliterate";
            storyScattered = false;

            // All four sprites are created together, so checking letterGlow alone covers them.
            // Glow and paper sort in front (27, 29), and the beacon column and core sort far
            // behind (-70, -69).
            if (letterGlow == null)
            {
                letterGlow = Gfx.Sprite(transform, "Letter glow", Gfx.Glow, Gfx.Add, 27, Color.white);
                letterPaper = Gfx.Sprite(transform, "Letter", Gfx.Diamond, Gfx.Alpha, 29, Color.white);
                beacon = Gfx.Sprite(transform, "Beacon", Gfx.Beam, Gfx.Add, -70, Color.white);
                beaconCore = Gfx.Sprite(transform, "Beacon core", Gfx.Glow, Gfx.Add, -69, Color.white);
            }

            // Parks the letter far to the left. StoryTick treats any x more than 50 behind the
            // render position as unplaced and snaps it to the bird instead of easing it in from
            // there.
            letterPos = new Vector2(-1000f, 0f);

            // The named ending: the closing world's sign rides the sky through the gameplay — the gull flock, or a single feather
            // that appears from nowhere and simply stays. Party runs opt out entirely.
            signature = partyRun ? "" : id == "seagulls" ? "seagulls" : id == "feather" ? "feather" : "";
            // A gullT of -1 means no crossing is running, and a NaN feather x means the feather
            // has not been placed yet.
            gullT = -1f;
            featherSigPos = new Vector2(float.NaN, 0f);
        }

        /// <summary>
        ///     The carnival world keeps a ferris wheel in its sky, turning slowly with the bars while the music is at a drop or a
        ///     finale.
        /// </summary>
        private void FerrisTick(double t, float renderX, float halfW)
        {
            // The wheel is wanted only in the carnival story world, outside boss and party runs.
            bool wanted = storyWorld >= 0 && Campaign.Data.worlds[storyWorld].id == "carnival"
                          && !bossRun && !partyRun;
            // Sprites are made lazily, and only once the wheel is wanted. After that they are
            // updated on every call and just disabled when not drawn.
            if (ferris == null)
            {
                if (!wanted)
                {
                    return;
                }

                ferris = new SpriteRenderer[3]; // 0 = rim, 1 = spokes, 2 = hub glow
                for (int i = 0; i < ferris.Length; i++)
                {
                    ferris[i] = Gfx.Sprite(transform, "Ferris " + i, i == 2 ? Gfx.Glow : Gfx.RingSprite,
                                           Gfx.Add, -50 + i, Color.white);
                }
            }

            // The wheel only shows over the drops and the finales.
            int secAt = map.SectionIndexAtBar(Math.Max(0d, map.ToBar(t)));
            // The section index is clamped into the array, and the bar is floored at 0, so times
            // before the first section read its style.
            string sty = map.sections[Mathf.Clamp(secAt, 0, map.sections.Length - 1)].style;
            bool drawn = wanted && (state == State.Playing || state == State.Complete)
                         && (sty == "drop" || sty == "drop2" || sty == "final" || sty == "final2");
            // 22.5 degrees per bar, so the rim makes a full turn every 16 bars.
            float spin = (float)(map.ToBar(t) * 22.5); // slow enough to read as architecture, not a whirling rotor
            for (int i = 0; i < ferris.Length; i++)
            {
                var r = ferris[i];
                r.enabled = drawn;
                if (!drawn)
                {
                    continue;
                }

                r.transform.position = new Vector3(renderX + halfW * 0.35f, 0.2f, 0f);
                // The rim turns one way, and the spokes and hub turn the other way at half speed.
                r.transform.rotation = Quaternion.Euler(0f, 0f, i == 0 ? spin : -spin * 0.5f);
                float size = i == 0 ? 6.6f : i == 1 ? 5.2f : 2.2f;
                // Size swells by up to 3% with the kick level.
                r.transform.localScale = Vector3.one * size * (1f + kick * 0.03f);
                // The hub glow is kept fainter (alpha 0.06) than the rim and spokes (0.11).
                r.color = Gfx.WithA(Color.Lerp(pal.Secondary, Color.white, 0.3f), i == 2 ? 0.06f : 0.11f);
            }
        }

        /// <summary>
        ///     The named ending's sky signs: the gulls cross the sky once when the chart reaches a drop or a finale, and a lone
        ///     feather drifts down through the playfield while the run is on.
        /// </summary>
        private void SignatureTick(double t, float dt, float renderX, float birdY, float halfW)
        {
            // The ferris wheel is updated on every call, whatever the signature.
            FerrisTick(t, renderX, halfW);

            if (signature == "seagulls")
            {
                if (gulls == null)
                {
                    // The seven gulls are created once, on the first call with the seagull
                    // signature.
                    gulls = new DoveAvatar[7];
                    for (int i = 0; i < gulls.Length; i++)
                    {
                        // No trail for the gulls.
                        gulls[i] = DoveAvatar.Create(transform);
                        gulls[i].TrailOn = false;
                        // Mirrored, so the gulls face the other way.
                        gulls[i].transform.localScale = new Vector3(-0.5f, 0.5f, 0.5f);
                        // Drawn behind the rest.
                        gulls[i].SetSortingOffset(-10);
                    }
                }

                bool drawn = false;
                int secAt = map.SectionIndexAtBar(Math.Max(0d, map.ToBar(t)));
                string sty = map.sections[Mathf.Clamp(secAt, 0, map.sections.Length - 1)].style;
                drawn = sty == "drop" || sty == "drop2" || sty == "final" || sty == "final2";

                // A crossing starts on the first playing frame inside a drop or finale section.
                // Because gullT is then non-negative, it does not restart mid-crossing.
                if (drawn && gullT < 0f && state == State.Playing)
                {
                    gullT = 0f;
                }

                if (gullT >= 0f)
                {
                    gullT += dt;
                }

                // prog runs from 0 to 1 over five seconds, and the gulls stay visible until prog
                // reaches 1.2, which is six seconds.
                float prog = gullT / 5f; // a five-second crossing
                for (int i = 0; i < gulls.Length; i++)
                {
                    bool on = gullT >= 0f && prog < 1.2f && state != State.Title;
                    gulls[i].SetVisible(on);
                    if (!on)
                    {
                        continue;
                    }

                    // x starts 1.4 half-widths right of the render position and moves 3
                    // half-widths left over a full crossing. Each gull trails the one before by
                    // 0.6. With halfW 10, the lead gull goes from +14 to -16.
                    float gx = renderX + halfW * 1.4f - halfW * 3f * prog - i * 0.6f;
                    // Heights sit around 2.4 with a sine bob, and the (i / 2) term fans the pairs
                    // out. Gulls 0 and 1 get no offset, gulls 2 and 3 get +0.3 and -0.2, gulls 4
                    // and 5 get +0.6 and -0.4, and gull 6 gets +0.9.
                    float bob = 2.4f + Mathf.Sin(clock * 2f + i) * 0.25f + (i % 2 == 0 ? 0.3f : -0.2f) * (i / 2);
                    gulls[i].SetEnv(Color.Lerp(pal.Secondary, Color.white, 0.5f), pal.Primary);
                    gulls[i].SetGhost(0.55f);
                    gulls[i].Pose(new Vector2(gx, bob), Mathf.Sin(clock * 6f + i) * 2f, 1, true, dt, 0f);
                }

                // The crossing resets only after six seconds and outside a drop or finale, so one
                // long drop gives a single crossing and the next drop section gives a new one.
                if (gullT > 6f && !drawn)
                {
                    gullT = -1f;
                }
            }

            if (signature == "feather")
            {
                if (featherSig == null)
                {
                    featherSig = Gfx.Sprite(transform, "Feather sig", Gfx.Diamond, Gfx.Add, 25, Color.white);
                }

                // Outside play and pause the feather is hidden. The early return ends
                // SignatureTick, but this block is the last one in it.
                bool show = state == State.Playing || state == State.Paused;
                featherSig.enabled = show;
                if (!show)
                {
                    return;
                }

                // The feather respawns 0.9 half-widths right of the render position at height 3.2
                // when it is first shown, or once it has fallen more than a half-width plus 1
                // behind.
                if (float.IsNaN(featherSigPos.x) || featherSigPos.x < renderX - halfW - 1f)
                {
                    featherSigPos = new Vector2(renderX + halfW * 0.9f, 3.2f);
                }

                // It drifts left at 0.25 per second and down at about 0.35 per second with a ±0.25
                // wobble. Below -3.5 it wraps back to 3.2 and keeps its x.
                featherSigPos += new Vector2(-0.25f, -0.35f + Mathf.Sin(clock * 1.4f) * 0.25f) * dt;
                if (featherSigPos.y < -3.5f)
                {
                    featherSigPos.y = 3.2f;
                }

                featherSig.transform.position = new Vector3(featherSigPos.x, featherSigPos.y, 0f);
                featherSig.transform.rotation = Quaternion.Euler(0f, 0f,
                                                                 -40f + Mathf.Sin(clock * 1.9f) * 25f);
                featherSig.transform.localScale = new Vector3(0.12f, 0.5f, 1f);
                featherSig.color = Gfx.WithA(Color.Lerp(pal.Secondary, Color.white, 0.6f), 0.55f);
            }
        }

        /// <summary>
        ///     The songs that always run as Zen: the homecoming, every calm song, and every world's interlude.
        /// </summary>
        private static bool StoryForcesZen(string id)
        {
            if (id == "home_is_here")
            {
                return true;
            }

            if (SongSelect.IsCalmSong(id))
            {
                return true;
            }

            // Any world whose interlude names this song forces Zen. Worlds with no interlude are
            // skipped.
            foreach (var w in Campaign.Data.worlds)
            {
                if (!string.IsNullOrEmpty(w.interlude) && w.interlude == id)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        ///     Draws and animates the satchel, the return beacon, and the closing world's signature — then resolves the letter's
        ///     pickup and, for “HOME IS HERE”, the delivery.
        /// </summary>
        private void StoryTick(double t, float dt, float renderX, float birdY, float halfW)
        {
            // Until StorySetup has created the sprites, nothing here runs, and that includes the
            // sky signs.
            if (letterGlow == null)
            {
                return;
            }

            // The sky signs and the ferris wheel are updated before any letter logic, on every
            // call that gets past the guard.
            SignatureTick(t, dt, renderX, birdY, halfW);
            bool inPlay = state == State.Playing || state == State.Complete || state == State.Paused || state == State.Dead;
            bool attract = state == State.Title;

            // The satchel rides just behind the bird while it lives.
            bool carried = inPlay && (storyLetter || storyPicked) && (!storyDeliver || !storyDelivered)
                           && !(state == State.Dead);
            // The fall begins two beats before the pickup time and lasts two beats. Progress goes
            // through smoothstep f·f·(3−2f), so f 0.25 gives 0.156 and f 0.5 gives 0.5. The
            // satchel rises from low right (renderX + 3.5, −4.4) to just behind the bird.
            if (storyPickup && !storyPicked && inPlay && t >= storyPickupT - map.Beat * 2)
            {
                double fall = Math.Min(1.0, (t - (storyPickupT - map.Beat * 2)) / (map.Beat * 2));
                letterPos = Vector2.Lerp(new Vector2(renderX + 3.5f, -4.4f),
                                         new Vector2(renderX - 0.15f, birdY - 0.28f),
                                         (float)(fall * fall * (3 - 2 * fall)));
                // Forced true so the falling satchel is drawn in every in-play state, even where
                // the carried expression above was false.
                carried = true;
                // The pickup registers only while playing. In another state the satchel waits at
                // the end of its path, and the check repeats on later frames.
                if (fall >= 1.0 && state == State.Playing)
                {
                    storyPicked = true;
                    Fx.Shockwave(letterPos, Color.white, 0.1f, 2.4f, 0.5f);
                    Fx.Burst(letterPos, 16, new Color(1f, 0.95f, 0.8f), 2f, 6f, 0.6f, 0.2f, Shape.Sparkle,
                             2.5f, 0f, 0f, 360f, false, true);
                }
            }
            else if (carried)
            {
                // The target sits just behind the bird, and its vertical offset flips with
                // gravity.
                Vector2 want = new Vector2(renderX - 0.16f, birdY - 0.26f * Sim.Bird.Grav);
                // Snaps straight to the target from the parked position. Otherwise it eases
                // exponentially at rate 14, closing about 21% of the gap per frame at 60 fps.
                letterPos = letterPos.x < renderX - 50f ? want
                            : Vector2.Lerp(letterPos, want, 1f - Mathf.Exp(-dt * 14f));
            }

            // Delivery: on completion the letter flies off to the right, and the flock gains a dove.
            if (storyDeliver && state == State.Complete && !storyDelivered)
            {
                // Eases toward a point near the right edge at rate 1.6, about 2.6% of the gap per
                // frame at 60 fps.
                Vector2 gull = new Vector2(renderX + halfW * 0.85f, 0.6f);
                letterPos = Vector2.Lerp(letterPos, gull, 1f - Mathf.Exp(-dt * 1.6f));
                carried = true;
                // Delivery finishes on arrival within 0.35, or after three seconds in the complete
                // state, whichever comes first. On the next frame the carried expression is false,
                // so the letter hides.
                if (Vector2.Distance(letterPos, gull) < 0.35f || stateTime > 3f)
                {
                    storyDelivered = true;
                    flock?.Add();
                    Fx.Shockwave(letterPos, Color.white, 0.3f, 6f, 0.9f);
                    Fx.Burst(letterPos, 50, Color.white, 3f, 12f, 1.2f, 0.28f, Shape.Sparkle,
                             1.5f, 0f, 0f, 360f, false, true);
                    flash = Mathf.Max(flash, 0.35f);
                    flashColor = new Color(1f, 0.95f, 0.85f);
                }
            }

            // Glow and paper always share the same visibility.
            letterGlow.enabled = letterPaper.enabled = carried;
            if (carried)
            {
                // The glow pulse scales between 0.7 and 1.0.
                float pulse = 0.85f + 0.15f * Mathf.Sin(clock * 3f);
                letterGlow.transform.position = new Vector3(letterPos.x, letterPos.y, 0f);
                letterGlow.transform.localScale = Vector3.one * 0.75f * pulse;
                letterGlow.color = new Color(1f, 0.92f, 0.75f, 0.35f);
                letterPaper.transform.position = new Vector3(letterPos.x, letterPos.y, 0f);
                letterPaper.transform.localScale = new Vector3(0.2f, 0.14f, 1f);
                letterPaper.transform.rotation = Quaternion.Euler(0f, 0f, 8f * Mathf.Sin(clock * 2.1f));
                letterPaper.color = new Color(1f, 0.97f, 0.9f, 0.95f);
            }

            // The return beacon: a column of light in every story world but the first and the hollow — present in the sky,
            // never in the way. Home carries the biggest one.
            bool beaconWanted = !attract && storyWorld >= 0
                                && Campaign.Data.worlds[storyWorld].id != "first_light"
                                && Campaign.Data.worlds[storyWorld].id != "hollow";
            beacon.enabled = beaconCore.enabled = beaconWanted;
            if (beaconWanted)
            {
                bool home = Campaign.Data.worlds[storyWorld].id == "home";
                // wk grows with the world index and reaches 1 at world 6. At world 3 (wk 0.5) the
                // column is 5 tall, 0.65 wide and at alpha about 0.12, placed 0.87 half-widths
                // right of the camera. Home ignores wk for its size and alpha.
                float wk = Mathf.Clamp01(storyWorld / 6f);

                // Pinned near the right edge of the screen, so the bird never closes the distance as the speed rises.
                float beaconX = Cam.transform.position.x + halfW * (0.92f - 0.1f * wk);
                float height = home ? 14f : 2.5f + 5f * wk;
                // The column is centered at half its height above the bottom edge, so it stands on
                // the bottom of the screen. The core glow sits on its top.
                beacon.transform.position = new Vector3(beaconX, -Cam.orthographicSize + height * 0.5f, 0f);
                beacon.transform.localScale = new Vector3(home ? 2.2f : 0.35f + 0.6f * wk, height, 1f);
                beacon.color = new Color(1f, 0.93f, 0.78f,
                                         (home ? 0.22f : 0.08f + 0.08f * wk) * (0.9f + 0.1f * Mathf.Sin(clock * 1.3f)));
                beaconCore.transform.position = new Vector3(beaconX, -Cam.orthographicSize + height, 0f);
                beaconCore.transform.localScale = Vector3.one * (home ? 4f : 0.8f + 1.2f * wk);
                beaconCore.color = new Color(1f, 0.95f, 0.85f, home ? 0.3f : 0.12f);
            }

            // Coming home: drip the flock's headcount back one beat at a time, until it stands where it was.
            if (storyHomeReturn && state == State.Playing && !preroll && storyReturned < storyReturnTarget)
            {
                // The excess over a beat is dropped when the timer resets, so doves come back at
                // slightly under one per beat. Forty doves at a 0.5 s beat take a little over 20
                // seconds.
                storyReturnTimer += dt;
                if (storyReturnTimer > map.Beat)
                {
                    storyReturnTimer = 0f;
                    storyReturned++;
                    flock?.Add();
                }
            }

            // On the scatter song the flock scatters after the tally.
            if (storyScatter && state == State.Complete && !storyScattered && stateTime > resultsAt + 0.8f)
            {
                // Fires once, 0.8 seconds after the results time, and adds a shake.
                storyScattered = true;
                flock?.Scatter();
                shake = Mathf.Max(shake, 0.35f);
            }
        }

        // ====== Zen ==============================================================

        /// <summary>
        ///     The rows of the Zen menu: length, sky, calendar, begin and back.
        /// </summary>
        private string[] ZenRows()
        {
            // Row 2, the calendar, is display only; TickZenMenu never lets navigation or a pointer
            // land on it.
            return new[]
            {
                "LENGTH  " + Mathf.RoundToInt(ZenSession.Minutes) + " MIN",
                "SKY  " + ZenSession.Sky,
                "CALENDAR  " + ZenSession.Strip(),
                "BEGIN",
                "BACK",
            };
        }

        /// <summary>
        /// Runs one frame of the Zen menu. Navigation, pointer and back are read first. The length
        /// and sky rows change on left or right, or step forward on confirm. Begin and back act
        /// only on a confirm.
        /// </summary>
        private void TickZenMenu()
        {
            string[] rows = ZenRows();
            int dy = Controls.NavY();
            if (dy != 0)
            {
                // Vertical navigation cycles through rows 0, 1, 3 and 4. A selection outside that
                // list starts from row 0. Adding the length keeps the modulo non-negative when
                // moving up, so from row 4 moving down gives (3+1+4)%4 = 0, which is row 0.
                int[] sel = { 0, 1, 3, 4 };
                int idx = Array.IndexOf(sel, zenSel);
                if (idx < 0)
                {
                    idx = 0;
                }

                zenSel = sel[(idx + dy + sel.Length) % sel.Length];
                snd.Play("ui_move", 0.5f, 1f);
                pointerMode = false;
            }

            int dx = Controls.NavX();
            bool ok = Controls.Confirm();
            if (Controls.PointerDown(out Vector2 ptrDown))
            {
                // A pointer press on any row except the calendar selects that row and counts as a
                // confirm.
                int hit = hud.ItemAt(ScreenToCamLocal(ptrDown), rows.Length);
                if (hit >= 0 && hit != 2)
                {
                    zenSel = hit;
                    ok = true;
                }
            }

            // Back closes the menu before any other input is handled.
            if (Controls.Back())
            {
                zenOpen = false;
                snd.Play("ui_back", 0.6f, 1f);
                return;
            }

            // Left or right steps the length by dx, and a confirm steps it forward by one.
            if ((zenSel == 0 && dx != 0) || (ok && zenSel == 0))
            {
                CycleZen(ref ZenSession.Minutes, ZenSession.Lengths, dx != 0 ? dx : 1);
                return;
            }

            if ((zenSel == 1 && dx != 0) || (ok && zenSel == 1))
            {
                // If the current sky is not in the list, idx is -1, so stepping forward lands on
                // the first sky.
                int idx = Array.IndexOf(ZenSession.Skies, ZenSession.Sky);
                ZenSession.Sky = ZenSession.Skies[(idx + (dx != 0 ? dx : 1) + ZenSession.Skies.Length)
                                                    % ZenSession.Skies.Length];
                snd.Play("ui_move", 0.6f, 1f);
                return;
            }

            // Begin and back need a confirm and at least a quarter second in the current state, so
            // an earlier confirm is ignored.
            if (!ok || stateTime < 0.25f)
            {
                return;
            }

            if (zenSel == 4)
            {
                zenOpen = false;
                snd.Play("ui_back", 0.6f, 1f);
            }
            else if (zenSel == 3)
            {
                BeginZenSession();
            }
        }

        private void CycleZen(ref float v, float[] opts, int dir)
        {
            // Matches by exact float equality. A value not found is treated as index 1, so a
            // forward step lands on index 2.
            int i = Array.IndexOf(opts, v);
            if (i < 0)
            {
                i = 1;
            }

            v = opts[(i + dir + opts.Length) % opts.Length];
            snd.Play("ui_move", 0.6f, 1f);
        }

        /// <summary>
        ///     The songs the calm clock plays in — this song alone, the calm worlds and their interludes, or the whole catalogue —
        ///     in an order that changes once a day and never inside one.
        /// </summary>
        private List<string> ZenPlaylist()
        {
            var ids = new List<string>();
            // This choice returns just the current song, unshuffled. With no level entry it falls
            // through to the full catalogue.
            if (ZenSession.Sky == "THIS SONG" && levelEntry != null)
            {
                ids.Add(levelEntry.id);
                return ids;
            }

            if (ZenSession.Sky == "CALM WORLDS")
            {
                foreach (var w in Campaign.Data.worlds)
                {
                    if (w.calm)
                    {
                        ids.AddRange(Campaign.SongsOf(w, false));
                    }
                }

                // An interlude is added only if it is among its own world's songs and not already
                // listed.
                foreach (var w in Campaign.Data.worlds)
                {
                    if (!string.IsNullOrEmpty(w.interlude) && !ids.Contains(w.interlude)
                        && Campaign.SongsOf(w, false).Contains(w.interlude))
                    {
                        ids.Add(w.interlude);
                    }
                }
            }

            // An empty list, whether from another sky value or from no calm songs, falls back to
            // every song in the catalogue that has an id.
            if (ids.Count == 0)
            {
                foreach (var l in Songs)
                {
                    if (l != null && !string.IsNullOrEmpty(l.id))
                    {
                        ids.Add(l.id);
                    }
                }
            }

            // Seeded by the day of the year times 7 plus the year, so the Fisher–Yates shuffle
            // below gives the same order all day and a new one the next day. Day 100 seeds 700
            // plus the year.
            var rng = new System.Random(DateTime.Now.DayOfYear * 7 + DateTime.Now.Year);
            for (int i = ids.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                (ids[i], ids[j]) = (ids[j], ids[i]);
            }

            return ids;
        }

        private void BeginZenSession()
        {
            var ids = ZenPlaylist();
            // An empty playlist plays the back sound and leaves the menu open.
            if (ids.Count == 0)
            {
                snd.Play("ui_back", 0.5f, 1f);
                return;
            }

            snd.Play("ui_select", 0.8f, 1f);
            zenOpen = false;
            // Party mode is switched off and the session is started from the playlist before the
            // first song launches.
            Party.Active = false;
            ZenSession.Once = false;
            ZenSession.Begin(ids);
            ZenMode = true;
            LaunchZenSong(ids[0]);
        }

        /// <summary>
        ///     Start `id` as a Zen run: the song already loaded starts directly, anything else reloads through the usual
        ///     after-load boot.
        /// </summary>
        private void LaunchZenSong(string id)
        {
            // Looks the id up in the catalogue. If it is not found, the song already loaded is
            // used.
            LevelEntry entry = null;
            foreach (var l in Songs)
            {
                if (l.id == id)
                {
                    entry = l;
                    break;
                }
            }

            if (entry == null)
            {
                entry = levelEntry;
            }

            ZenMode = true;
            // The same song with no daily remix or custom song active restarts in place. Otherwise
            // the remix and custom song are cleared, the id is saved to prefs, RebootAfterLoad is
            // hooked to sceneLoaded, and the scene is reloaded.
            if (levelEntry != null && entry.id == levelEntry.id && !DailyRemix.Active && !CustomSong.Active)
            {
                // Seamless in place: flash to the calm accent and start — no scene load, no ceremony.
                flash = 0.3f;
                flashColor = SongSelect.ZenColor;
                StartRun(false, true);
                return;
            }

            DailyRemix.Active = false;
            CustomSong.Clear();
            PlayerPrefs.SetString(PrefLevel, entry.id);
            PlayerPrefs.Save();
            SongSelect.SetPendingStart(false);
            SceneManager.sceneLoaded += RebootAfterLoad;
            SceneManager.LoadScene(SceneName);
        }

        /// <summary>
        ///     Per-song reset of the Zen state: drift, phrase tracking, the calm card and the song's own tallies.
        /// </summary>
        private void ZenBeginRun()
        {
            // lastPressClock is set to now, so drifting can begin no sooner than four seconds into
            // the song. zenLaunching is cleared here, which lets ZenTickComplete launch the next
            // handover.
            zenLaunching = false;
            drifting = false;
            driftOffset = 0f;
            lastPressClock = clock;
            zenLastPhrase = -1;
            zenFallPhrase = -1;
            zenLines = null;
            zenSessionDone = false;
            zenSongFlown = zenSongFlow = zenSongDrift = 0f;
            zenSongBreaths = 0;
        }

        private void ZenOnPress()
        {
            // Every press records its time. A press while drifting hands control back by ending
            // the autopilot at the current step.
            lastPressClock = clock;
            if (!drifting)
            {
                return;
            }

            drifting = false;
            Sim.AutoUntil = Sim.Step;
        }

        private void ZenTick(double t, float dt)
        {
            // Runs only during live Zen play, outside party runs and preroll, once t reaches
            // controlT.
            if (!ZenMode || state != State.Playing || partyRun || preroll || t < controlT)
            {
                return;
            }

            // After four seconds without a press while alive, drifting starts. The sim recovers at
            // the current step, driftOffset keeps how far that moved the bird (from 1.3 to 1.0
            // gives 0.3), and AutoUntil at int.MaxValue leaves the autopilot on until the next
            // press.
            if (!drifting && clock - lastPressClock > 4f && Sim.Alive)
            {
                drifting = true;
                float before = (float)Sim.Bird.Y;
                Sim.Recover(Sim.Step);
                driftOffset = before - (float)Sim.Bird.Y;
                Sim.AutoUntil = int.MaxValue;
            }

            if (drifting)
            {
                zenSongDrift += dt;
                ZenSession.Drift += dt;
            }
            else
            {
                // While flying by hand, a frame counts as flow when the bird is within 0.5 of the
                // path. Stillness adds the error capped at 1 per frame. The step is clamped into
                // the path array.
                zenSongFlown += dt;
                int si = Mathf.Clamp(Sim.Step, 0, Level.PathY.Length - 1);
                double err = Math.Abs(Sim.Bird.Y - Level.PathY[si]);
                if (err < 0.5)
                {
                    zenSongFlow += dt;
                }

                ZenSession.StillAcc += Math.Min(1.0, err);
                ZenSession.StillN++;
            }

            // A phrase is four bars, so bar 9.5 is phrase 2.
            int phrase = (int)Math.Floor(map.ToBar(t) / 4.0);
            if (phrase != zenLastPhrase)
            {
                // Leaving a phrase earns a breath unless a fall marked that phrase or the bird is
                // drifting. The first change, from -1, never counts.
                if (zenLastPhrase >= 0 && zenFallPhrase != zenLastPhrase && !drifting)
                {
                    zenSongBreaths++;
                }

                zenLastPhrase = phrase;
            }
        }

        /// <summary>
        ///     A fall marks the current phrase, so it earns no breath.
        /// </summary>
        private void ZenOnFall()
        {
            zenFallPhrase = zenLastPhrase;
        }

        private void ZenComplete()
        {
            // Folds this song's totals into the session before deciding between a handover and the
            // calm card.
            ZenSession.Flown += zenSongFlown;
            ZenSession.FlowTime += zenSongFlow;
            ZenSession.Breaths += zenSongBreaths;
            ZenSession.Falls += zenFalls;
            ZenSession.Songs++;
            ZenSession.MarkToday();
            // Next is asked for only in an active session. Without one, the calm card follows.
            string next = ZenSession.Active ? ZenSession.Next() : null;
            if (autotest)
            {
                Debug.Log(string.Format("RENROVIA zen song done: {0} session={1} songs={2} minutes={3:F1} next={4}",
                                        levelEntry?.id, ZenSession.Active, ZenSession.Songs,
                                        ZenSession.ElapsedMinutes, next ?? "(calm card)"));
            }

            // In that case the dove count, the drift state and a seamless flag are passed to the
            // next song, and zenLines stays null so ZenWantsNextSong holds.
            if (ZenSession.Active && next != null)
            {
                zenLines = null; // no calm card — the next song carries on
                ZenSession.CarryDoves = flock != null ? flock.Count : 0;
                ZenSession.Seamless = true;
                ZenSession.CarryDrift = drifting;
                return;
            }

            // The session (or the single song) ends on the calm card.
            zenSessionDone = ZenSession.Active;
            // The card shows session totals when a session is active, and this song's own totals
            // otherwise.
            float flown = ZenSession.Active ? ZenSession.Flown : zenSongFlown;
            float flow = ZenSession.Active ? ZenSession.FlowTime : zenSongFlow;
            int breaths = ZenSession.Active ? ZenSession.Breaths : zenSongBreaths;
            int falls = ZenSession.Active ? ZenSession.Falls : zenFalls;
            // Stillness is one minus the mean capped error: a mean of 0.2 gives 80%. With no
            // samples it reads 100%.
            double still = ZenSession.StillN > 0 ? 1.0 - ZenSession.StillAcc / ZenSession.StillN : 1.0;
            // Flow is flow time over flown time, with flown floored at 1 second: 240 of 300
            // seconds gives 80%. Minutes are rounded, so 200 seconds shows 3.
            zenLines = new[]
            {
                "CALM",
                "MINUTES FLOWN  " + Mathf.Max(0, Mathf.RoundToInt(flown / 60f))
                                  + (ZenSession.Active ? "   SONGS " + ZenSession.Songs : ""),
                "BREATHS  " + breaths + "     FALLS  " + falls,
                "FLOW  " + Mathf.RoundToInt(100f * flow / Mathf.Max(1f, flown)) + "%"
                         + "     STILLNESS  " + Mathf.RoundToInt((float)(100.0 * Math.Max(0.0, still))) + "%",
                "SKY CALENDAR  " + ZenSession.Strip(),
                ZenSession.DaysThisMonth() + (ZenSession.DaysThisMonth() == 1 ? " SKY THIS MONTH" : " SKIES THIS MONTH"),
                "",
                Controls.ContinuePrompt,
            };
        }

        /// <summary>
        /// True once ZenComplete has taken the carry-on branch in an active session.
        /// </summary>
        private bool ZenWantsNextSong
        {
            get { return ZenMode && ZenSession.Active && zenLines == null && !partyRun; }
        }

        /// <summary>
        ///     The calm card after a Zen song. Returns true when it handled the frame (so the caller skips the normal results input).
        /// </summary>
        private bool ZenTickComplete(bool live)
        {
            if (!ZenMode || partyRun)
            {
                return false;
            }

            if (ZenWantsNextSong)
            {
                // A clean end: ease the master off with a closing low-pass; a song that ran short of its padding hands over
                // early instead.
                if (!ManualClock)
                {
                    // Sweeps a low-pass from 22000 Hz down to 6000 Hz over the last second before
                    // resultsAt. Half a second before, it sits at 14000 Hz.
                    snd.SetLowPass(Mathf.Lerp(22000f, 6000f, Mathf.Clamp01((stateTime - (resultsAt - 1f)) / 1f)), true);
                }

                // Audio that has already stopped, 0.4 seconds into the state, lets the handover
                // happen before resultsAt.
                bool tailDone = !ManualClock && !snd.Running && stateTime > 0.4f;
                if (stateTime > resultsAt || tailDone)
                {
                    // zenLaunching stops a relaunch on every frame while the load is under way.
                    // ZenBeginRun clears it.
                    if (ZenSession.Playlist.Count > 0 && !zenLaunching)
                    {
                        zenLaunching = true;
                        if (autotest)
                        {
                            Debug.Log(string.Format("RENROVIA zen handover {0:F1}s after the finish "
                                                    + "(waited for {1:F1}s), song time {2:F1}",
                                                    stateTime, resultsAt, snd.SongTime));
                        }

                        LaunchZenSong(ZenSession.Playlist[ZenSession.Index]);
                    }
                }

                // Returns true even while waiting, so the normal results input never runs during a
                // handover.
                return true;
            }

            // Without a card, the caller handles the frame as usual.
            if (zenLines == null)
            {
                return false;
            }

            // Input is read only on live frames, and only once SlowIn has passed after resultsAt.
            if (stateTime > resultsAt + SlowIn && live)
            {
                if (Controls.Flap() || Controls.Confirm() || Controls.Back()
                    || Controls.PointerDown(out Vector2 tp))
                {
                    snd.Play("ui_select", 0.7f, 1f);

                    // Clear the card first, so its prompt can't linger over the selector.
                    hud.Results(0f, null, Color.white, Color.white);
                    // The session ends and Zen is switched off before returning to the title.
                    ZenSession.End();
                    zenLines = null;
                    ZenMode = false;
                    EnterTitle();

                    // Back to the selector.
                    if (Songs.Count > 1 && !CustomSong.Active
                        && (!Party.Active || Party.Count <= 0))
                    {
                        snd.Pause();
                        songSelect.Open(Songs, levelEntry, map, snd.Clip, false, DailyRemix.Active);
                        if (!songSelect.IsOpen)
                        {
                            EnterTitle();
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        ///     THE ZEN BLOOM: a slow ten-second breathing pulse in bloom and vignette, with a little less vignette and a little more
        ///     bloom overall.
        /// </summary>
        private void ZenPost()
        {
            // Only in Zen mode and outside party runs.
            if (!ZenMode || partyRun)
            {
                return;
            }

            // Bloom swings ±7% over the ten-second breath and is then raised by 8%, so at a peak
            // it is about 1.156 times the base. The vignette swings ±0.025 and is then lowered by
            // 0.12, floored at 0.
            float breath = Mathf.Sin(clock * 2f * Mathf.PI / 10f); // one breath every ten seconds
            post.BloomIntensity *= 1f + 0.07f * breath;
            post.Vignette += 0.025f * breath;
            post.Vignette = Mathf.Max(0f, post.Vignette - 0.12f);
            post.BloomIntensity *= 1.08f;
        }

        // ------------------------------------------------------------ player data
        private string PrefBest { get { return LevelKey("Renrovia.Best"); } }

        /// <summary>
        /// Every key here goes through LevelKey, so each song gets its own best, practice best and
        /// coins.
        /// </summary>
        private string PrefBestPractice { get { return LevelKey("Renrovia.BestPractice"); } }

        private string PrefCoins { get { return LevelKey("Renrovia.Coins"); } }

        /// <summary>
        ///     Save data is namespaced per song, so no song banks coins to or claims another song's best. Bit Rush keeps the
        ///     original bare keys — that is the player's existing progress.
        /// </summary>
        private string LevelKey(string k)
        {
            // "Renrovia.Coins" for song id x becomes "Renrovia.Coins.x". With no entry, or for
            // bitrush, the bare key is used.
            return levelEntry != null && levelEntry.id != "bitrush" ? k + "." + levelEntry.id : k;
        }

        private List<LevelEntry> Songs
        {
            // Built once and cached in songList: the catalogue's visible list, with
            // Application.isEditor passed in, put in campaign order.
            get { return songList ?? (songList = Campaign.Order(LevelCatalog.Load().Visible(Application.isEditor))); }
        }

        private string[] TitleItems()
        {
            // Mobile and WebGL builds use the menu without quit. With a custom song loaded, the
            // song item is inserted at index 1.
            var list = new List<string>(Application.isMobilePlatform || Application.platform == RuntimePlatform.WebGLPlayer ? TitleMenuNoQuit : TitleMenu);
            if (CustomSong.Active && levelEntry != null)
            {
                list.Insert(1, SongItemPrefix);
            }

            return list.ToArray();
        }
    }
}
