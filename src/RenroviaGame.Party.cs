/*
 * Runs party play: a menu that gathers controllers and picks the rules, a step loop that advances
 * each player's own simulation beside one shared world simulation, and a results summary.
 * PartyBegin must run before any stepping: it sizes the per-entity flag arrays, grows or trims the
 * player list, seeds bots and resets the world sim. Each frame PartyTakeInput turns timestamped
 * presses into step-indexed taps. PartyStep then advances every player one step at a time, sends
 * each sim's events through PartyEvents to the scoring, revive and flock handlers, and applies
 * mode rules through PartyRules. PartyFinish and BuildPartyResults produce at most six summary
 * lines and update series wins.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Renrovia
{
    // Party mode: several players share one course.  Each player owns his own
    // simulation and his own dove.  Duet and relay hand the course on in turns,
    // so only one of them flies at a time.
    public sealed partial class RenroviaGame
    {
        // The menu that precedes a party game: which rules, then SONGS.
        // Another controller can join right here.
        void TickParty()
        {
            // PollJoin yields the slot that just joined, or null. A join counts as that frame's
            // whole input, so the joining press cannot also confirm a row.
            var fresh = Party.PollJoin();
            if (fresh != null)
            {
                snd.Play("ui_select", 0.8f);
                flash = Mathf.Max(flash, 0.2f);
                flashColor = Party.ColorOf(fresh.Index);
                // Once a second player is in, the highlight jumps from the mode row to the start
                // row, so the next press begins the game.
                if (Party.Count >= 2 && partySel < PartyStartRow) partySel = PartyStartRow;
            }

            var rows = PartyRows();
            int nav = Controls.NavY();
            if (nav != 0)
            {
                // Up and down visit only three rows: mode (0), start, and the row after start.
                // Rows between 0 and PartyStartRow are skipped. From index 2, down gives (2+1+3)%3
                // = 0 and wraps to the mode row. From index 0, up gives (0-1+3)%3 = 2.
                int[] sel = { 0, PartyStartRow, PartyStartRow + 1 };
                int at = Array.IndexOf(sel, partySel);
                // A selection outside the three rows counts as the mode row.
                if (at < 0) at = 0;
                at = (at + nav + sel.Length) % sel.Length;
                partySel = sel[at];
                snd.Play("ui_move", 0.5f);
                pointerMode = false;
            }
            int side = Controls.NavX();
            // Left and right change the rules only while the mode row is highlighted.
            if (side != 0 && partySel == 0) CycleMode(side);

            // Any press from a joined controller confirms, except in the frame in which someone
            // joins.
            bool confirm = fresh == null && Party.AnyPress();
            Vector2 p;
            if (Controls.PointerDown(out p))
            {
                // Pointer taps select and confirm in one go, but only on the mode row or on the
                // start row and beyond. Taps on rows in between are ignored.
                int at = hud.ItemAt(ScreenToCamLocal(p), rows.Length);
                if (at == 0 || at >= PartyStartRow) { partySel = at; confirm = true; }
            }
            // With no controller joined, the generic confirm control still works, so the menu
            // cannot lock up.
            if (!confirm && fresh == null && Party.Count == 0 && Controls.Confirm()) confirm = true;
            if (Controls.Back())
            {
                snd.Play("ui_back", 0.6f);
                partyOpen = false;
                // Party.Leave runs on Back only when no party game is active.
                if (!Party.Active) Party.Leave();
                return;
            }
            // Confirms in the first quarter second of this state are ignored, so the press that
            // opened the menu cannot also act on it.
            if (!confirm || stateTime < 0.25f) return;
            // Confirming on the mode row moves the mode forward, the same as a right press.
            if (partySel == 0) { CycleMode(1); return; }
            // The row after start closes the menu and always calls Party.Leave, unlike Back.
            if (partySel == PartyStartRow + 1)
            {
                snd.Play("ui_back", 0.6f);
                partyOpen = false;
                Party.Leave();
                return;
            }
            if (partySel == PartyStartRow)
            {
                // Starting needs at least two joined players. Otherwise only a back sound plays
                // and nothing changes.
                if (Party.Count < 2) { snd.Play("ui_back", 0.5f); return; }
                snd.Play("ui_select", 0.8f);
                Party.Active = true;
                // A new party starts its series with every win count at zero.
                for (int w = 0; w < Party.Wins.Length; w++) Party.Wins[w] = 0;
                partyOpen = false;
                OpenSongsForParty();
            }
        }

        void CycleMode(int dir)
        {
            int at = Array.IndexOf(Party.Modes, Party.Mode);
            // Adding Modes.Length before the modulo keeps the index non-negative when dir is -1.
            // With 5 modes at index 0, (0-1+5)%5 = 4 wraps to the last mode. An unknown Mode gives
            // IndexOf -1, so +1 lands on the first mode.
            Party.Mode = Party.Modes[((at + dir) + Party.Modes.Length) % Party.Modes.Length];
            snd.Play("ui_move", 0.6f);
        }

        void OpenSongsForParty()
        {
            // Song select opens only when there is more than one song and no custom song. If it
            // opens, the run starts from there; otherwise the current level starts at once below.
            if (Songs.Count > 1 && !CustomSong.Active)
            {
                snd.Pause();
                songSelect.Open(Songs, levelEntry, map, snd.Clip, false, DailyRemix.Active);
                if (songSelect.IsOpen) return;
            }
            // Zen mode is switched off whenever the run starts directly, without song select.
            ZenMode = false;
            EnterTitle();
            StartRun(false, true);
        }

        void PartyBegin(int startStep)
        {
            var lvl = Level;
            int n = PartyDoves;
            // The per-entity arrays are reallocated only when the entity count changes. pShared
            // and pTeamMissed are cleared on every call; pDisplay is only allocated here.
            if (pShared == null || pShared.Length != lvl.Ents.Count)
            {
                pShared = new bool[lvl.Ents.Count];
                pTeamMissed = new bool[lvl.Ents.Count];
                pDisplay = new bool[lvl.Ents.Count];
            }
            Array.Clear(pShared, 0, pShared.Length);
            Array.Clear(pTeamMissed, 0, pTeamMissed.Length);
            // Entities before startStep are marked both shared and team-missed. A run started
            // mid-course therefore never counts earlier notes as misses, because OnPartyMiss
            // returns early on pShared.
            for (int i = 0; i < lvl.Ents.Count; i++)
                if (lvl.Ents[i].Step < startStep) pShared[i] = pTeamMissed[i] = true;

            // Players left over from a larger earlier party are removed from the end. Their
            // avatars are destroyed unless it is the borrowed solo dove.
            while (pp.Count > n)
            {
                var old = pp[pp.Count - 1];
                if (old.Avatar != dove) Destroy(old.Avatar.gameObject);
                old.Flock?.Reset();
                HideFeather(old);
                pp.RemoveAt(pp.Count - 1);
            }
            while (pp.Count < n) pp.Add(new PartyPlayer());

            for (int i = 0; i < n; i++)
            {
                var p = pp[i];
                // Each player's sim is built once and reused across runs. Every player sim
                // references the same pShared array.
                p.Sim ??= new RunSim(lvl);
                p.Sim.Reset(startStep, startStep + 1);
                p.Sim.Invincible = false;
                p.Sim.Shared = pShared;
                if (p.Avatar == null)
                    // the solo avatar must survive solo — party borrows it, parties add more
                    p.Avatar = i == 0 ? dove : DoveAvatar.Create(transform);
                p.Avatar.ClearTrail();
                p.Avatar.SetVisible(true);
                p.Avatar.SetGhost(1f);
                // Versus modes give each player his own flock. In other modes an existing flock is
                // only reset.
                if (Party.Versus)
                {
                    p.Flock ??= new Flock(transform);
                    p.Flock.Reset();
                }
                else if (p.Flock != null) p.Flock.Reset();
                p.Taps.Clear();
                p.Feather = p.Out = false;
                // -1 means no host and no pending revive or respawn. LastTap -100000 lies far
                // outside the 7-step window that OnPartyTap checks, so no harmony can match before
                // a real tap.
                p.Host = -1; p.HostNotes = 0; p.ReviveStep = p.RespawnStep = -1;
                p.Falls = p.Notes = p.BestCombo = p.Stolen = p.Harmonies = 0; p.LastTap = -100000;
                p.SnapBlend = 0f;
                HideFeather(p);

                // A joined slot with no device becomes a bot, and under ManualClock every player
                // does. Both generators are seeded from the player index and attempt, so bot taps
                // and hold jitter repeat for the same attempt and differ between players.
                if ((i < Party.Count && Party.Slots[i].Device == null) || ManualClock)
                {
                    p.BotRng = new System.Random(7919 * (i + 1) + attempt);
                    p.BotJitter = BotJitters[i % BotJitters.Length];
                    // Hold jitter is half the tap jitter, using integer division.
                    p.Sim.HoldJitter = p.BotJitter / 2;
                    p.Sim.HoldRng = new System.Random(31 * (i + 1) + attempt);
                    // BotK starts at -1 so NextBotTap begins at the first tap step.
                    p.BotK = -1; p.BotNext = int.MaxValue;
                    NextBotTap(p, startStep + 1);
                }
                else p.BotRng = null;
            }

            // the world allows everything — it is the people who can fail
            Sim.Reset(startStep, int.MaxValue);
            // Only player sims can fail. World-sim events still go through HandleEvents in
            // PartyStep.
            Sim.Invincible = true;

            pTeamCombo = pTeamNotes = pTeamBest = pCoinMask = pHarmonyCount = 0;
            // pHarmonyStep lies far back so the spacing rule in OnPartyTap cannot block the first
            // harmony.
            pHarmonyStep = -100000;
            Array.Clear(relayFalls, 0, relayFalls.Length);
            // pTurn is -1 in modes without turns.
            pTurn = Party.Mode == PartyMode.Duet || Party.Mode == PartyMode.Relay
                ? TurnAt(startStep) : -1;
            // In Duet only the player whose turn it is starts under his own control; the rest are
            // handed to autopilot.
            if (Party.Mode == PartyMode.Duet)
                for (int i = 0; i < n; i++) SetDuetControl(i, i == pTurn);
            partyLines = null;
            // Presses queued before the run are dropped.
            Party.ClearPresses();
        }

        void NextBotTap(PartyPlayer p, int from)
        {
            // Walks BotK through Level.TapSteps. To each tap step it adds a random offset in
            // [-BotJitter, BotJitter] and keeps the first result at or after `from`. Example: tap
            // 100, jitter 3, from 99; a roll of -2 gives 98, which is skipped for the next tap. At
            // the end of the list BotNext becomes int.MaxValue and the bot never taps again.
            var taps = Level.TapSteps;
            while (true)
            {
                p.BotK++;
                if (p.BotK >= taps.Count) { p.BotNext = int.MaxValue; return; }
                // The upper bound of Next is exclusive, hence BotJitter + 1.
                int want = taps[p.BotK] + p.BotRng.Next(-p.BotJitter, p.BotJitter + 1);
                if (want >= from) { p.BotNext = want; return; }
            }
        }

        int TurnAt(int step)
        {
            // Math.Max keeps the modulo below from dividing by zero when no one is joined.
            int n = Math.Max(1, Party.Count);
            double b = map.ToBar(Flight.ToTime(step));
            if (Party.Mode == PartyMode.Relay)
            {
                // In Relay the turn changes with each song section, cycling through the joined
                // slots.
                int sec = Math.Max(0, map.SectionIndexAtBar(Math.Max(0.0, b)));
                return sec % n;
            }
            // In Duet the turn changes every two bars. At bar 5.3 with 2 players, floor(5.3/2) = 2
            // and 2 % 2 = 0, so it is player 0's turn. Negative bars clamp to 0.
            return (int)Math.Floor(Math.Max(0.0, b) / 2.0) % n;
        }

        // Whose turn it is flies himself; the others are flown for him.
        void SetDuetControl(int i, bool flying)
        {
            var p = pp[i];
            if (flying)
            {
                // Setting AutoUntil to the current step ends the autopilot at once.
                p.Sim.AutoUntil = p.Sim.Step;      // stop whatever was done for him
                p.Sim.Invincible = false;
                p.Sim.Shared = pShared;
            }
            else
            {
                // A player leaving his turn is caught up to the world step if alive, then snapped
                // and flown on autopilot with no end, invincible and detached from pShared. His
                // pending respawn is cancelled.
                if (p.Sim.Alive) p.Sim.Recover(Sim.Step);
                p.SnapBlend = 1f;
                p.Sim.AutoUntil = int.MaxValue;
                p.Sim.Invincible = true;
                p.Sim.Shared = null;
                p.RespawnStep = -1;
            }
        }

        /// <summary>
        /// Maps a controller slot to the player index its presses drive, or to -1 so they are
        /// dropped.
        /// </summary>
        int PlayerForSlot(int slot)
        {
            switch (Party.Mode)
            {
                case PartyMode.Duet:
                    return slot == pTurn ? pTurn : -1;     // only whose turn it is
                case PartyMode.Relay:
                    return slot == pTurn ? 0 : -1;         // every hand flies the same dove
                default:
                    return slot < pp.Count ? slot : -1;
            }
        }
        /// <summary>
        /// Maps a player back to the slot used for colour and held-button checks. In Relay every
        /// player maps to the current turn's slot, or to 0 when there is no turn.
        /// </summary>
        int SlotOf(int player) => Party.Mode == PartyMode.Relay ? Math.Max(0, pTurn) : player;

        // Presses carry the instant they were made; a stamp from the future or
        // older than a tenth of a second counts as now.  Presses from before
        // control is handed over are dropped.
        void PartyTakeInput(bool live)
        {
            for (int i = 0; i < Party.Count; i++)
            {
                // Queues are drained even when not live, so old presses never pile up for later.
                var q = Party.Slots[i].Presses;
                while (q.Count > 0)
                {
                    double at = q.Dequeue();
                    if (!live) continue;
                    double now = Time.realtimeSinceStartupAsDouble;
                    if (at > now || now - at > 0.1) at = now;
                    // Presses are turned into song time. Any press before controlT, the hand-over
                    // moment, is dropped.
                    double t = snd.SongTimeAt(at);
                    if (t < controlT) continue;
                    int pn = PlayerForSlot(i);
                    if (pn < 0) continue;
                    // The step is floor(t / Flight.Step), raised to Sim.Step. A press that falls
                    // in an already simulated step takes effect on the current step rather than in
                    // the past.
                    pp[pn].Taps.Add(Math.Max(Sim.Step, (int)Math.Floor(t / Flight.Step)));
                }
            }
        }

        void PartyStep(int target)
        {
            // guard caps one call at 6000 steps, so a large jump in target cannot stall a frame.
            int guard = 0;
            while (Sim.Step < target && guard++ < 6000)
            {
                int s = Sim.Step;
                for (int i = 0; i < pp.Count; i++)
                {
                    var p = pp[i];
                    bool tap = false;
                    // All taps due at or before this step merge into one tap.
                    while (p.Taps.Count > 0 && p.Taps[0] <= s) { tap = true; p.Taps.RemoveAt(0); }
                    // A bot taps when its scheduled step arrives, then schedules the next tap from
                    // s + 1.
                    if (p.BotRng != null && s >= p.BotNext) { tap = true; NextBotTap(p, s + 1); }

                    if (!p.Sim.Alive)
                    {
                        if (p.Out) continue;
                        // A dead player returns at his respawn step, or, while feathered, at his
                        // revive step. Nobody returns in the last two steps before the finish, and
                        // players who are out stay down.
                        bool back = (p.RespawnStep >= 0 && s >= p.RespawnStep)
                                 || (p.Feather && p.ReviveStep >= 0 && s >= p.ReviveStep);
                        if (!back || s >= Level.FinishStep - 2) continue;
                        Revive(i, s);
                    }
                    else if (p.Sim.Step != s) p.Sim.Recover(s);

                    // Only human players not on autopilot pass a held flag: true on a tap or while
                    // their slot's button is held. Bots and autopilot sims pass null.
                    bool? hold = p.BotRng == null && !p.Sim.IsAuto
                        ? (bool?)(tap || Party.Held(SlotOf(i))) : null;
                    p.Sim.Advance(tap, hold);
                    PartyEvents(i);
                    // Event handlers can end the run, for example Die in Coop, so the loop stops
                    // as soon as the state leaves Playing and Complete.
                    if (state != State.Playing && state != State.Complete) return;
                }

                // The world advances after every player, with no tap.
                Sim.Advance(false);
                HandleEvents();
                if (state != State.Playing && state != State.Complete) return;
                // Mode rules apply only while Playing. After Complete the sims keep stepping, but
                // no rule fires.
                if (state == State.Playing) PartyRules();
                if (state != State.Playing && state != State.Complete) return;
            }
        }

        void Revive(int i, int s)
        {
            var p = pp[i];
            // Resyncs the sim at step s and clears all feather, host, revive and respawn
            // bookkeeping before showing the avatar again.
            p.Sim.Recover(s);
            p.Feather = false; p.ReviveStep = p.RespawnStep = -1;
            p.Host = -1; p.SnapBlend = 1f;
            p.Avatar.SetVisible(true);
            p.Avatar.ClearTrail();
            HideFeather(p);
            var c = Party.ColorOf(SlotOf(i));
            var at = new Vector2((float)Level.XAtStep(s), (float)p.Sim.Bird.Y);
            Fx.Burst(at, 18, Color.Lerp(c, Color.white, 0.3f), 2f, 7f, 0.6f, 0.2f, Shape.Sparkle,
                2.5f, 0f, 0f, 360f, false, true);
            Fx.Shockwave(at, c, 0.1f, 1.8f, 0.45f);
            if (!ManualClock) snd.Play("checkpoint", 0.45f);
        }

        void PartyEvents(int i)
        {
            var p = pp[i];
            var evs = p.Sim.Events;
            // Here bot means the sim is on autopilot (IsAuto), not that BotRng is set. A BotRng
            // player still counts as a real tapper for effects and scoring.
            bool bot = p.Sim.IsAuto;
            var col = Party.ColorOf(SlotOf(i));
            for (int k = 0; k < evs.Count; k++)
            {
                var ev = evs[k];
                var e = ev.Ent >= 0 ? Level.Ents[ev.Ent] : null;
                var at = new Vector2((float)Level.XAtStep(p.Sim.Step), (float)p.Sim.Bird.Y);
                switch (ev.Type)
                {
                    case SimEventType.Flap:
                        p.Avatar.OnFlap(false);
                        // Autopilot flaps skip the burst and the harmony bookkeeping.
                        if (bot) break;
                        Fx.Burst(at + new Vector2(-0.15f, -0.05f * p.Sim.Bird.Grav), 3, Gfx.WithA(col, 0.8f), 1.5f, 3.5f, 0.4f,
                            0.12f, Shape.Triangle, 3f, 4f * p.Sim.Bird.Grav, p.Sim.Bird.Grav > 0 ? 220f : 140f, 70f, false, false);
                        OnPartyTap(i, ev.Step);
                        break;
                    case SimEventType.Orb:
                    case SimEventType.Ring:
                        p.Avatar.OnFlap(true);
                        world.OnHit(ev.Ent);
                        if (!bot && !ManualClock) snd.Play(ev.Type == SimEventType.Orb ? "orb" : "ring", 0.6f, 1f);
                        var c = ev.Type == SimEventType.Orb ? WorldView.OrbColor : WorldView.RingColor;
                        Fx.Shockwave(new Vector2(e.X, e.Y), c, 0.3f, 2.2f, 0.4f);
                        Fx.Burst(new Vector2(e.X, e.Y), 10, Color.Lerp(c, col, 0.4f), 3f, 8f, 0.45f, 0.2f,
                            Shape.Sparkle, 3f, 0f, 0f, 360f, false, true);
                        // Orb hits count as taps for harmony; ring hits do not.
                        if (!bot && ev.Type == SimEventType.Orb) OnPartyTap(i, ev.Step);
                        break;
                    case SimEventType.NearMiss:
                        Fx.Burst(new Vector2(ev.X, ev.Y), 10, Color.white, 4f, 11f, 0.35f, 0.26f, Shape.Streak,
                            3f, 0f, 180f, 120f, true, true);
                        break;
                    case SimEventType.Note:
                        // in Duet the notes a bot flies for a player are not his
                        if (bot && Party.Mode == PartyMode.Duet) break;
                        OnPartyNote(i, e);
                        break;
                    case SimEventType.NoteMissed:
                        // Misses while on autopilot are nobody's fault and are not scored.
                        if (!bot) OnPartyMiss(i, ev.Ent);
                        break;
                    case SimEventType.Coin:
                        // Each coin sets the bit for its tag in the team's shared mask.
                        pCoinMask |= 1 << e.Tag;
                        if (!ManualClock) snd.Play("coin", 0.8f);
                        var cp = new Vector2(e.X, e.Y);
                        Fx.Burst(cp, 24, WorldView.CoinColor, 3f, 10f, 0.8f, 0.24f, Shape.Sparkle, 2f, 0f, 0f, 360f, false, true);
                        Fx.Shockwave(cp, col, 0.3f, 2.6f, 0.5f);
                        hud.CoinPop(e.Tag);
                        break;
                    case SimEventType.Death:
                        OnPartyDeath(i, ev);
                        break;
                }
            }
            // Events are cleared once handled, so the next Advance starts with an empty list.
            evs.Clear();
        }

        void OnPartyTap(int i, int step)
        {
            pp[i].LastTap = step;
            // Harmony counts only in Coop with at least two players. Another living player must
            // have tapped within 7 steps.
            if (Party.Mode != PartyMode.Coop || pp.Count < 2) return;
            for (int o = 0; o < pp.Count; o++)
            {
                if (o == i || !pp[o].Sim.Alive) continue;
                if (Math.Abs(pp[o].LastTap - step) > 7) continue;
                double bt = map.ToBeat(Flight.ToTime(step));
                // The tap must land within 0.04 s of a beat. With a 0.5 s beat, bt = 12.06 gives
                // 0.06 × 0.5 = 0.03, which passes.
                if (Math.Abs(bt - Math.Round(bt)) * map.Beat > 0.04) continue;   // on the beat
                // Harmonies must be at least three quarters of a beat apart. Only the first
                // matching partner counts, because of the break below.
                if (step - pHarmonyStep < Flight.ToStep(map.Beat * 0.75)) continue;
                pHarmonyStep = step; pHarmonyCount++;
                pp[i].Harmonies++; pp[o].Harmonies++;
                float x = (float)Level.XAtStep(step);
                var aa = new Vector2(x, (float)pp[i].Sim.Bird.Y);
                var bb = new Vector2(x, (float)pp[o].Sim.Bird.Y);
                var hc = Color.Lerp(Party.ColorOf(i), Party.ColorOf(o), 0.5f);
                // The link is drawn with one particle per 0.12 units, clamped to 4–40. A 0.6-unit
                // gap gives 5.
                int hn = Mathf.Clamp(Mathf.CeilToInt(Vector2.Distance(aa, bb) / 0.12f), 4, 40);
                for (int a = 0; a <= hn; a++)
                    Fx.Emit(Vector2.Lerp(aa, bb, a / (float)hn), new Vector2(-1.2f, 0f), 0.32f,
                        0.07f, 0.010f, Gfx.WithA(Color.Lerp(hc, Color.white, 0.45f), 0.85f),
                        Gfx.WithA(hc, 0f), Shape.Glow, true, 0, 0, 0, 0, false, false);
                // Every 16th harmony adds a dove to the shared flock.
                if (pHarmonyCount % 16 == 0)
                {
                    flock?.Add();
                    Fx.Shockwave(Vector2.Lerp(aa, bb, 0.5f), Color.Lerp(hc, Color.white, 0.4f), 0.1f, 1.6f, 0.4f);
                }
                break;
            }
        }

        void OnPartyNote(int i, Ent e)
        {
            var p = pp[i];
            p.Notes++;
            p.BestCombo = Math.Max(p.BestCombo, p.Sim.Combo);
            var c = Party.ColorOf(SlotOf(i));
            var at = new Vector2(e.X, e.Y);
            Fx.Burst(at, 8, Color.Lerp(c, Color.white, 0.4f), 2f, 6f, 0.4f, 0.17f, Shape.Sparkle, 4f, 0, 0, 360f, false, true);
            Fx.Shockwave(at, c, 0.15f, 1.0f, 0.28f);
            hud.NotePop();

            pTeamNotes++;
            if (Party.Versus)
            {
                // In versus, every eighth note of a player's own combo gains him a dove.
                if (p.Sim.Combo > 0 && p.Sim.Combo % 8 == 0) GainDove(i);
            }
            else
            {
                pTeamCombo++; pTeamBest = Math.Max(pTeamBest, pTeamCombo);
                flock?.OnNote(pTeamCombo);
                // four notes by his host bring a feathered player back
                foreach (var f in pp)
                {
                    // A feathered player whose host has just made a note counts toward revival.
                    // ReviveStep >= 0 means a revive is already set and is not moved.
                    if (!f.Feather || f.Host != i || f.ReviveStep >= 0) continue;
                    if (++f.HostNotes >= 4)
                    {
                        int bar = (int)Math.Floor(map.ToBar(Flight.ToTime(Sim.Step)));
                        // Revival waits for the next even bar. Bar 5 gives (5/2+1)*2 = 6; bar 6
                        // gives 8.
                        f.ReviveStep = Level.StepAtBar((bar / 2 + 1) * 2);
                    }
                }
            }
        }

        // One dove out of another player's flock joins his own.
        void GainDove(int i)
        {
            // In FlockFight the dove comes from the opponent with the largest non-empty flock. On
            // a tie the lower index stays, since the test is strict.
            int from = -1;
            if (Party.Mode == PartyMode.FlockFight)
                for (int j = 0; j < pp.Count; j++)
                    if (j != i && pp[j].Flock != null && pp[j].Flock.Count > 0
                        && (from < 0 || pp[j].Flock.Count > pp[from].Flock.Count)) from = j;
            if (from >= 0)
            {
                // The victim's flock takes an OnMiss, the same call used for misses.
                pp[from].Flock.OnMiss();
                pp[i].Stolen++;
                float x = (float)Level.XAtStep(Sim.Step);
                var a = new Vector2(x, (float)pp[from].Sim.Bird.Y);
                var b = new Vector2(x, (float)pp[i].Sim.Bird.Y);
                var c = Party.ColorOf(i);
                for (int k = 0; k <= 10; k++)
                    Fx.Emit(Vector2.Lerp(a, b, k / 10f), (b - a).normalized * 3f, 0.4f, 0.09f, 0.02f,
                        c, Gfx.WithA(c, 0f), Shape.Diamond, true, 0, 0, 0, 0, false, false);
            }
            pp[i].Flock?.Add();
            // After a steal the thief gains two doves; otherwise he gains one.
            if (from >= 0) pp[i].Flock?.Add();
            if (!ManualClock) snd.Play("combo", 0.4f, 1f);
        }

        void OnPartyMiss(int i, int ent)
        {
            if (ent < 0 || pShared[ent]) return;      // a thing you cannot reach is nobody's mistake
            // Versus misses hit only the player's own flock; team flags are not used.
            if (Party.Versus) { pp[i].Flock?.OnMiss(); return; }
            // A team miss counts once per entity, even if several players miss it.
            if (pTeamMissed[ent]) return;
            pTeamMissed[ent] = true;
            pTeamCombo = 0;
            flock?.OnMiss();
        }

        void OnPartyDeath(int i, SimEvent ev)
        {
            var p = pp[i];
            p.Falls++;
            var at = new Vector2(ev.X, ev.Y);
            var c = Party.ColorOf(SlotOf(i));
            for (int k = 0; k < 14; k++)
            {
                float ang = UnityEngine.Random.Range(0f, Mathf.PI * 2);
                Fx.Emit(at, new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * UnityEngine.Random.Range(3f, 9f),
                    UnityEngine.Random.Range(0.5f, 1f), UnityEngine.Random.Range(0.1f, 0.22f), 0.02f,
                    c, Gfx.WithA(c, 0f), Shape.Triangle, false, 1.4f, 7f,
                    UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(-720f, 720f), false, false);
            }
            Fx.Shockwave(at, c, 0.1f, 2.2f, 0.4f);
            shake = Mathf.Max(shake, ZenMode ? 0.10f : 0.25f);
            if (!ManualClock) snd.Play("death", ZenMode ? 0.30f : 0.55f);
            Controls.Rumble(0.40f, 0.30f, 0.15f);
            p.Avatar.SetVisible(false);
            p.FeatherPos = at;
            // Half a beat, in steps, is the respawn delay for modes without elimination.
            int halfBeat = Flight.ToStep(map.Beat * 0.5);

            // Zen, Relay and Duet never eliminate anyone; the player respawns half a beat later.
            // Relay charges the fall to the current turn's slot and to the shared flock. Duet
            // charges the player's own flock.
            if (ZenMode || Party.Mode == PartyMode.Relay || Party.Mode == PartyMode.Duet)
            {
                if (Party.Mode == PartyMode.Relay) { relayFalls[Math.Max(0, pTurn)]++; flock?.OnMiss(); }
                else if (Party.Mode == PartyMode.Duet) p.Flock?.OnMiss();
                else if (Party.Versus) p.Flock?.OnMiss();
                else flock?.OnMiss();
                p.RespawnStep = ev.Step + halfBeat;
                return;
            }

            switch (Party.Mode)
            {
                case PartyMode.Coop:
                    p.Feather = true;
                    // In Coop the fallen player becomes a feather tied to the living player
                    // nearest in height. With no one alive the run ends, and the entity that
                    // caused the death is recorded.
                    p.Host = NearestLiving(i);
                    p.HostNotes = 0;
                    p.ReviveStep = -1;
                    flock?.OnMiss();
                    if (p.Host < 0)
                    {
                        world.Killer = ev.Ent;
                        Die();
                    }
                    break;
                case PartyMode.FlockFight:
                    if (p.Flock != null)
                        for (int hlf = (p.Flock.Count + 1) / 2; hlf > 0; hlf--) p.Flock.OnMiss();
                    p.RespawnStep = ev.Step + Flight.ToStep(map.Bar);
                    break;
                case PartyMode.LastWing:
                    // LastWing removes the player for the rest of the song. OutStep is kept for
                    // ranking at the end.
                    p.Out = true; p.OutStep = ev.Step;
                    p.Flock?.Scatter();
                    break;
            }
        }

        int NearestLiving(int i)
        {
            // Picks the nearest living player by vertical distance only. Ties keep the lower
            // index; -1 means no one else is alive.
            int best = -1; double bd = double.MaxValue;
            double y = pp[i].Sim.Bird.Y;
            for (int k = 0; k < pp.Count; k++)
            {
                if (k == i || !pp[k].Sim.Alive) continue;
                double d = Math.Abs(pp[k].Sim.Bird.Y - y);
                if (d < bd) { bd = d; best = k; }
            }
            return best;
        }

        int AliveCount()
        {
            int n = 0;
            for (int i = 0; i < pp.Count; i++) if (pp[i].Sim.Alive) n++;
            return n;
        }

        // ---------------------------------------------------------------- Rules

        void PartyRules()
        {
            int s = Sim.Step;
            if (Party.Mode == PartyMode.Duet || Party.Mode == PartyMode.Relay)
            {
                int turn = TurnAt(s);
                // On a turn change Duet hands control over and revives the new turn's player if he
                // is down.
                if (turn != pTurn)
                {
                    int old = pTurn;
                    pTurn = turn;
                    if (Party.Mode == PartyMode.Duet && turn < pp.Count)
                    {
                        if (old >= 0 && old < pp.Count) SetDuetControl(old, false);
                        if (!pp[turn].Sim.Alive) Revive(turn, s);
                        SetDuetControl(turn, true);
                    }
                    // pp[0] is the dove every Relay hand flies, so its queued taps are cleared on
                    // each change of turn.
                    pp[0].Taps.Clear();     // taps aimed at the old turn do not count
                    var at = new Vector2((float)Level.XAtStep(s),
                        (float)pp[Party.Mode == PartyMode.Relay ? 0 : Math.Min(turn, pp.Count - 1)].Sim.Bird.Y);
                    var tc = Party.ColorOf(turn);
                    Fx.Shockwave(at, tc, 0.2f, 2.6f, 0.5f);
                    Fx.Burst(at, 14, Color.Lerp(tc, Color.white, 0.3f), 3f, 8f, 0.5f, 0.2f,
                        Shape.Diamond, 3f, 0f, 0f, 360f, false, true);
                    if (!ManualClock) snd.Play("ui_select", 0.35f);
                }
            }
            if (Party.Mode == PartyMode.Coop && !ZenMode)
                foreach (var p in pp)
                {
                    // a feathered player whose host has fallen finds another
                    if (!p.Feather) continue;
                    // The host is chosen again when missing or dead, and HostNotes restarts, so
                    // progress toward revival starts over.
                    if (p.Host < 0 || !pp[p.Host].Sim.Alive) { p.Host = NearestLiving(pp.IndexOf(p)); p.HostNotes = 0; }
                }
            // LastWing ends once at most one player is still alive.
            if (Party.Mode == PartyMode.LastWing && pp.Count >= 2 && AliveCount() <= 1)
                PartyFinish();
        }

        void PartyFinish()
        {
            // The state check means results are built and Complete runs only once per run.
            if (state != State.Playing) return;
            BuildPartyResults();
            Complete();
        }

        /// <summary>
        /// Fraction of the course reached, clamped to 0–1. Step 500 of a 2000-step course gives
        /// 0.25, shown as 25%.
        /// </summary>
        float Pct(int step) => Mathf.Clamp01(step / (float)Level.FinishStep);

        void BuildPartyResults()
        {
            var lines = new List<string>();
            int n = pp.Count;
            int winner = -1;
            // Only LastWing can end the series, so every other mode leaves this false.
            partySeriesOver = false;
            switch (Party.Mode)
            {
                case PartyMode.Coop:
                {
                    lines.Add(ZenMode ? "FLOWN TOGETHER" : "TEAM CLEAR");
                    lines.Add("NOTES " + pTeamNotes + " / " + Level.NoteCount + "   DOVES HOME " + (flock != null ? flock.Count : 0) + "   HARMONY " + pHarmonyCount);
                    for (int i = 0; i < n; i++)
                        lines.Add("P" + (i + 1) + "   NOTES " + pp[i].Notes + "   " + (ZenMode ? "FALLS " : "CRASHES ") + pp[i].Falls
                            + (pp[i].Feather ? "   FEATHER" : ""));
                    partyHead = Color.white;
                    break;
                }
                case PartyMode.Relay:
                {
                    // The sum covers every joined slot. The per-player lines below stop once six
                    // lines exist.
                    int fell = 0; for (int i = 0; i < Party.Count; i++) fell += relayFalls[i];
                    lines.Add("RELAY COMPLETE");
                    lines.Add("TEAM FALLS " + fell + "   NOTES " + pTeamNotes + " / " + Level.NoteCount);
                    for (int i = 0; i < Party.Count && lines.Count < 6; i++)
                        lines.Add("P" + (i + 1) + "   FALLS " + relayFalls[i]);
                    partyHead = Color.white;
                    break;
                }
                case PartyMode.LastWing:
                {
                    // The winner is the survivor with the most notes. If every player is out, it
                    // is the one who went down last, with notes as the tie-break.
                    for (int i = 0; i < n; i++) if (!pp[i].Out && (winner < 0 || pp[i].Notes > pp[winner].Notes)) winner = i;
                    if (winner < 0)
                        for (int i = 0; i < n; i++)
                            if (winner < 0 || pp[i].OutStep > pp[winner].OutStep
                                || (pp[i].OutStep == pp[winner].OutStep && pp[i].Notes > pp[winner].Notes)) winner = i;
                    Party.Wins[winner]++;
                    // The series ends when the winner reaches Party.SeriesWins.
                    partySeriesOver = Party.Wins[winner] >= Party.SeriesWins;
                    lines.Add("P" + (winner + 1) + (partySeriesOver ? " TAKES THE SERIES" : " WINS THE SONG"));
                    var sb = new System.Text.StringBuilder("WINS  ");
                    for (int i = 0; i < n; i++) sb.Append("P" + (i + 1) + " " + Party.Wins[i] + (i < n - 1 ? "   " : ""));
                    lines.Add(sb.ToString());
                    for (int i = 0; i < n; i++)
                        lines.Add("P" + (i + 1) + "   " + (pp[i].Out ? "DOWN AT " + Mathf.FloorToInt(Pct(pp[i].OutStep) * 100f) + "%" : "FLYING")
                            + "   NOTES " + pp[i].Notes);
                    partyHead = Party.ColorOf(winner);
                    break;
                }
                default:
                {
                    // The winner has the largest flock, then the fewest falls, then the most
                    // notes. A full tie keeps the lower index.
                    for (int i = 0; i < n; i++)
                    {
                        int fc = pp[i].Flock != null ? pp[i].Flock.Count : 0;
                        int fw = winner >= 0 && pp[winner].Flock != null ? pp[winner].Flock.Count : -1;
                        if (winner < 0 || fc > fw
                            || (fc == fw && (pp[i].Falls < pp[winner].Falls
                                || (pp[i].Falls == pp[winner].Falls && pp[i].Notes > pp[winner].Notes)))) winner = i;
                    }
                    lines.Add("P" + (winner + 1) + " WINS" + (Party.Mode == PartyMode.Duet ? " THE DUET" : ""));
                    lines.Add(Party.ModeName(Party.Mode) + "   "
                        + (levelEntry != null && !string.IsNullOrEmpty(levelEntry.title) ? levelEntry.title.ToUpperInvariant() : map.title));
                    for (int i = 0; i < n; i++)
                        lines.Add("P" + (i + 1) + "   DOVES " + (pp[i].Flock != null ? pp[i].Flock.Count : 0)
                            + "   NOTES " + pp[i].Notes + "   FALLS " + pp[i].Falls
                            + (Party.Mode == PartyMode.FlockFight && pp[i].Stolen > 0 ? "   WON " + pp[i].Stolen : ""));
                    partyHead = Party.ColorOf(winner);
                    break;
                }
            }
            while (lines.Count > 6) lines.RemoveAt(lines.Count - 1);
            // Only the first six lines are kept, matching the result panel.
            partyLines = lines.ToArray();
            // The result is also logged when the clock is driven manually or under autotest.
            if (ManualClock || autotest) Debug.Log("RENROVIA party result (" + Party.ModeName(Party.Mode) + "): " + string.Join(" | ", partyLines));
        }
    }
}
