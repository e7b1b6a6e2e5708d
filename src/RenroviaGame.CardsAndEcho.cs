/*
 * Runs several in-game systems of one partial MonoBehaviour: a spectrum-driven ambient layer for
 * zen mode, the Cards menu of run modifiers with a dove-colour picker kept in PlayerPrefs, an echo
 * that records this run's input and replays the saved best through a second RunSim, glide-gap
 * particles with a clean-hold reward, and the party setup rows. Recording and replay share one
 * integer encoding: RecordInput appends to runInput, SaveReplay writes it as a comma line under
 * the completion percent, LoadReplay parses it back and EchoStep decodes it step by step.
 * EchoSetup must run before EchoStep and EchoDraw, because it clears runInput, loads echoInput and
 * resets echoSim. Card rules live in static holders; TickCards saves them on close and reloads
 * when the layout mask changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Renrovia
{
    public sealed partial class RenroviaGame : MonoBehaviour
    {
        // Zen mode's calm layer: bands of beads driven by the spectrum, motes on sudden rises in
        // energy and ripples from the dove on strong bass hits.
        private void CalmTick(double t, float dt)
        {
            // The layer is wanted only in zen mode outside party runs and in the four listed
            // states; MoveTowards with a step of dt/2 or dt/0.6 crosses the full 0..1 range in 2
            // seconds fading in and 0.6 seconds fading out.
            bool want = ZenMode && !partyRun
                && (state == State.Playing || state == State.Complete || state == State.Dead || state == State.Paused);
            calmA = Mathf.MoveTowards(calmA, want ? 1f : 0f, dt / (want ? 2f : 0.6f));
            // Objects are built lazily, only once calmA first rises above zero, so a session that
            // never enters zen mode creates none of them.
            if (calmRoot == null)
            {
                if (calmA <= 0f) return;
                CalmBuild();
            }
            // Deactivating the root once fully faded hides every bead, mote and ripple at once and
            // skips the rest of the frame's work.
            bool show = calmA > 0.001f;
            if (calmRoot.gameObject.activeSelf != show) calmRoot.gameObject.SetActive(show);
            if (!show) return;
            // Capping dt at 50 ms keeps a frame hitch from jumping the smoothing filters, mote
            // positions and ripple ages far in one step.
            dt = Mathf.Min(dt, 0.05f);
            bool paused = state == State.Paused;
            snd.Spectrum(calmSpec);
            int n = calmBand.Length;
            float flux = 0f, total = 0f, wsum = 0f;
            // Bands are log-spaced over spectrum bins: band b spans bins 2^(b*9/n) up to
            // 2^((b+1)*9/n), at least one bin wide and starting at bin 1. With 24 bands (the 7 + 8
            // + 9 averaging below assumes that), band 0 is bin 1 alone and band 23 is bins 395 to
            // 511, further cut by calmSpec.Length.
            for (int b = 0; b < n; b++)
            {
                int i0 = Mathf.Max(1, Mathf.RoundToInt(Mathf.Pow(2f, b * 9f / n)));
                int i1 = Mathf.Max(i0 + 1, Mathf.RoundToInt(Mathf.Pow(2f, (b + 1) * 9f / n)));
                float e = 0f;
                for (int k = i0; k < i1 && k < calmSpec.Length; k++) e += calmSpec[k];
                // The square root compresses loud bins; the Lerp factor 1 - exp(-30 dt) is
                // frame-rate-independent smoothing, about 0.39 of the gap per frame at 60 fps.
                float target = Mathf.Sqrt(e) * 6f;
                calmBandPrev[b] = calmBand[b];
                calmBand[b] = Mathf.Lerp(calmBand[b], target, 1f - Mathf.Exp(-dt * 30f));
                // flux sums only rising bands, so it spikes on onsets and ignores decays; wsum
                // over total gives the energy-weighted centre band used as the centroid.
                float up = calmBand[b] - calmBandPrev[b];
                if (up > 0f) flux += up;
                total += calmBand[b];
                wsum += calmBand[b] * b;
            }
            // Low, mid and high average 7, 8 and 9 bands; each gets its own gain before clamping
            // to 0..1, then eases at rate 4 per second, while overall loudness eases more slowly
            // at rate 2.
            float low = 0f, mid = 0f, high = 0f;
            for (int b = 0; b < 7; b++) low += calmBand[b];
            for (int b = 7; b < 15; b++) mid += calmBand[b];
            for (int b = 15; b < n; b++) high += calmBand[b];
            low /= 7f; mid /= 8f; high /= 9f;
            float ea = 1f - Mathf.Exp(-dt * 4f);
            calmLow = Mathf.Lerp(calmLow, Mathf.Clamp01(low * 1.4f), ea);
            calmMid = Mathf.Lerp(calmMid, Mathf.Clamp01(mid * 2.2f), ea);
            calmHigh = Mathf.Lerp(calmHigh, Mathf.Clamp01(high * 4f), ea);
            calmLoud = Mathf.Lerp(calmLoud, Mathf.Clamp01((low + mid + high) * 1.1f), 1f - Mathf.Exp(-dt * 2f));
            // Centroid normalised to 0 for the lowest band and 1 for the highest; near-silence
            // falls back to 0.5.
            float cent = total > 0.0001f ? wsum / total / (n - 1) : 0.5f;
            Vector3 cp = Cam.transform.position;
            float halfH = Cam.orthographicSize, halfW = halfH * Cam.aspect;
            // Motes and ripples are stored relative to the camera; subtracting part of the
            // camera's horizontal move makes motes follow 85% of the scroll and ripples 40%, so
            // they drift back across the screen.
            float carryX = cp.x - calmLastCam.x;
            calmLastCam = cp;
            // The scroll clock stops while paused, which freezes the bead waves in place.
            if (!paused) calmScroll += dt;
            Color c1 = pal.Primary, c2 = pal.Secondary;
            calmGlow.transform.position = new Vector3(cp.x, cp.y + halfH * 0.15f, 0f);
            calmGlow.transform.localScale = new Vector3(halfW * 2.6f, halfH * 1.8f, 1f);
            calmGlow.color = Gfx.WithA(Color.Lerp(c1, c2, 0.5f), (0.05f + 0.16f * calmLoud) * calmA);
            // Ribbon 0 follows lows, 1 mids and 2 highs; these three-entry arrays are indexed by
            // b, so CalmRibbons can be at most 3.
            float[] bandHs = { calmLow, calmMid, calmHigh };
            float[] bandYs = { 0.42f, 0.6f, 0.76f };
            float[] speeds = { 0.18f, 0.3f, 0.5f };
            float[] waves = { 0.55f, 0.9f, 1.5f };
            Color[] tints = { Color.Lerp(c1, Color.black, 0.15f), Color.Lerp(c1, c2, 0.5f), Color.Lerp(c2, Color.white, 0.35f) };
            for (int b = 0; b < CalmRibbons; b++)
            {
                float h = bandHs[b];
                float baseY = cp.y + halfH * bandYs[b];
                // The high ribbon's swing is cut to 60% on top of its height-driven amplitude of
                // 0.06 to 0.28 half-heights.
                float amp = halfH * (0.06f + 0.22f * h) * (b == 2 ? 0.6f : 1f);
                float sp = speeds[b];
                float wav = waves[b];
                Color tint = tints[b];
                float baseA = (0.035f + 0.2f * h) * calmA * (GameSettings.ReducedFlashes ? 0.8f : 1f);
                float sz = (b == 0 ? 1.5f : b == 1 ? 1.05f : 0.6f) * (0.8f + 0.5f * h);
                for (int i = 0; i < CalmBeads; i++)
                {
                    SpriteRenderer r = calmBeads[b * CalmBeads + i];
                    // u runs from 0 to 1 across a ribbon, which needs CalmBeads of at least 2; x
                    // then spans 1.1 half-widths each side of the camera, just past both screen
                    // edges.
                    float u = i / (float)(CalmBeads - 1);
                    float x = cp.x - halfW * 1.1f + u * halfW * 2.2f;
                    // 6.2832 is 2π: the scroll term moves each wave at sp cycles per second, the u
                    // term fits wav cycles across the screen and b*1.7 staggers the ribbons; a
                    // second sine at 0.43 of the phase adds a slow 60% swell.
                    float ph = calmScroll * sp * 6.2832f + u * wav * 6.2832f + b * 1.7f;
                    float y = baseY + Mathf.Sin(ph) * amp + Mathf.Sin(ph * 0.43f + calmScroll * 0.21f) * amp * 0.6f;
                    r.transform.position = new Vector3(x, y, 0f);
                    r.transform.localScale = new Vector3(sz, sz * (1.6f + 2.2f * h), 1f);
                    // edge is 0 at both ends and 1 mid-screen so ribbons fade out at the sides; tw
                    // twinkles each bead between 0.5 and 1.0 of its alpha.
                    float edge = Mathf.Sin(u * Mathf.PI);
                    float tw = 0.75f + 0.25f * Mathf.Sin(ph * 2.3f + i);
                    r.color = Gfx.WithA(tint, baseA * edge * tw);
                }
            }
            // The flux baseline is updated before the test, so it includes part of this frame. A
            // burst fires when flux beats 1.7 times the baseline plus 0.015, at most once per 70
            // ms, only while Playing and unpaused.
            calmFluxAvg = Mathf.Lerp(calmFluxAvg, flux, 1f - Mathf.Exp(-dt * 1.5f));
            calmCool -= dt;
            if (!paused && calmCool <= 0f && flux > calmFluxAvg * 1.7f + 0.015f && state == State.Playing)
            {
                // Example: flux 0.1 above the baseline gives strength 0.6 and 1 + round(2.4) = 3
                // motes, or 1 + round(1.2) = 2 with reduced motion; the range is 1 to 5.
                float strength = Mathf.Clamp01((flux - calmFluxAvg) * 6f);
                int count = 1 + Mathf.RoundToInt(strength * (GameSettings.ReducedMotion ? 2f : 4f));
                // Spawn height follows the centroid: bright sound spawns motes near the top, at up
                // to 0.75 half-heights, and bass-heavy sound low, at -0.55.
                float runY = Mathf.Lerp(-0.55f, 0.75f, cent) * halfH;
                for (int i = 0; i < count; i++)
                {
                    // Mote slots form a ring: moteNext wraps at CalmMotes, so a large burst
                    // overwrites the oldest live motes.
                    int s = moteNext;
                    moteNext = (moteNext + 1) % CalmMotes;
                    moteRel[s] = new Vector2(Mathf.Lerp(-0.1f, 0.95f, R01()) * halfW, runY + (R01() - 0.5f) * halfH * 0.25f);
                    moteVel[s] = new Vector2(-(0.25f + 0.4f * R01()), 0.15f + 0.35f * R01());
                    moteAge[s] = 0f;
                    moteLife[s] = 2.4f + 2.2f * R01();
                    moteSize[s] = (0.18f + 0.42f * strength) * (0.7f + 0.6f * R01());
                    moteCol[s] = Color.Lerp(c2, Color.white, 0.25f + 0.5f * cent);
                }
                calmCool = 0.07f;
                // A ripple also needs raw low-band energy at 1.8 times its running average;
                // calmLowAvg is only updated after this test, so the comparison uses last frame's
                // average. It starts at the dove's current offset from the camera.
                if (low > calmLowAvg * 1.8f && strength > 0.35f)
                {
                    int s = rippleNext;
                    rippleNext = (rippleNext + 1) % CalmRipples;
                    Vector3 db = dove.transform.position;
                    rippleRel[s] = new Vector2(db.x - cp.x, db.y - cp.y);
                    rippleAge[s] = 0f;
                }
            }
            calmLowAvg = Mathf.Lerp(calmLowAvg, low, 1f - Mathf.Exp(-dt * 0.8f));
            for (int i = 0; i < CalmMotes; i++)
            {
                SpriteRenderer r = calmMoteR[i];
                // A mote whose age has reached its life stays hidden until a burst reuses its
                // slot.
                if (moteAge[i] >= moteLife[i])
                {
                    if (r.enabled) r.enabled = false;
                    continue;
                }
                if (!paused)
                {
                    moteAge[i] += dt;
                    moteRel[i] += moteVel[i] * dt;
                    moteRel[i].x -= carryX * 0.15f;
                    // A per-mote sine nudges the horizontal speed so paths sway instead of running
                    // straight.
                    moteVel[i].x += Mathf.Sin(moteAge[i] * 1.7f + i) * 0.08f * dt;
                }
                float p = moteAge[i] / moteLife[i];
                // sin(pπ) fades each mote in and out over its life, and the whole layer's fade
                // calmA scales it too.
                float life = Mathf.Sin(Mathf.Clamp01(p) * Mathf.PI) * calmA;
                r.enabled = true;
                r.transform.position = new Vector3(cp.x + moteRel[i].x, cp.y + moteRel[i].y, 0f);
                float msz = moteSize[i] * (1f + 0.6f * calmHigh) * (0.6f + 0.4f * Mathf.Sin(p * Mathf.PI));
                r.transform.localScale = new Vector3(msz, msz, 1f);
                r.color = Gfx.WithA(moteCol[i], 0.75f * life);
            }
            for (int i = 0; i < CalmRipples; i++)
            {
                SpriteRenderer r = calmRippleR[i];
                // Ripples live 2.2 seconds, growing with an ease-out cubic from 0.6 to 0.9
                // half-heights while alpha falls quadratically from 0.32.
                if (rippleAge[i] > 2.2f)
                {
                    if (r.enabled) r.enabled = false;
                    continue;
                }
                if (!paused)
                {
                    rippleAge[i] += dt;
                    rippleRel[i].x -= carryX * 0.6f;
                }
                float p = rippleAge[i] / 2.2f;
                r.enabled = true;
                r.transform.position = new Vector3(cp.x + rippleRel[i].x, cp.y + rippleRel[i].y, 0f);
                float rsz = Mathf.Lerp(0.6f, halfH * 0.9f, Gfx.EaseOutCubic(p));
                r.transform.localScale = new Vector3(rsz, rsz, 1f);
                r.color = Gfx.WithA(Color.Lerp(c1, Color.white, 0.4f), 0.32f * (1f - p) * (1f - p) * calmA);
            }
        }

        // The Cards table: the run rules. Left/right changes a rule, confirm toggles.
        string[] CardRows()
        {
            // Row order must match CardExplain's cases and TickCards' switch; the last row, DONE,
            // closes the table. Tier & 3 keeps the difficulty index in 0..3.
            return new string[]
            {
                "DIFFICULTY  " + TierPlain[LevelGen.Tier & 3],
                "SMALL DOVE  " + (LevelGen.Featherweight ? "ON" : "OFF"),
                "UPSIDE DOWN  " + (LevelGen.Mirror ? "ON" : "OFF"),
                "LIGHTS OUT  " + (WorldView.Nightfall ? "ON" : "OFF"),
                "HIDDEN NOTES  " + (WorldView.NoDots ? "ON" : "OFF"),
                "SHORT SIGHT  " + (WorldView.EchoOnly ? "ON" : "OFF"),
                "NONSTOP  " + (Cards.LongHaul ? "ON" : "OFF"),
                "DOVE COLOURS  " + PlumageName(),
                "DONE",
            };
        }

        // What each card rule does, under the table.
        string CardExplain(int row)
        {
            // Tier 1 hits the default branch, the levels as designed. Row 8, DONE, warns about
            // separate records unless every card is at its default.
            switch (row)
            {
                case 0: switch (LevelGen.Tier & 3)
                {
                    case 0: return "WIDER GAPS, GENTLER CLIMBS. GOOD FOR LEARNING A SONG";
                    case 2: return "TIGHTER GAPS. NO CHECKPOINTS INSIDE SONGS";
                    case 3: return "THE TIGHTEST GAPS THE MUSIC ALLOWS. NO CHECKPOINTS";
                    default: return "THE LEVELS AS DESIGNED";
                }
                case 1: return "THE WHOLE SONG IN THE TINY DOVE FORM: LIGHTER, FASTER TAPS";
                case 2: return "EVERY LEVEL FLIPPED TOP TO BOTTOM. A TAP STILL MEANS UP";
                case 3: return "GATES GO DARK. ONLY THEIR EDGES GLOW";
                case 4: return "THE NOTE DOTS ARE HIDDEN. FLY BY EAR";
                case 5: return "GATES ONLY APPEAR WHEN THE DOVE GETS CLOSE";
                case 6: return "A CLEAR FLIES STRAIGHT INTO THE NEXT SONG OF THE WORLD";
                case 7: return "EARN COLOURS WITH AN A OR S CLEAR OF A SONG, THEN WEAR THEM HERE";
                default: return Cards.Default ? "" : "MODIFIED RUNS KEEP THEIR OWN RECORDS";
            }
        }

        // Dove colours come only from campaign songs you have got an A or S on.
        List<string> PlumageIds()
        {
            // The empty id comes first and means the song's own colours; after it come songs in
            // Songs order that belong to a campaign world and have a best grade of S or A.
            List<string> ids = new List<string>();
            ids.Add("");
            foreach (LevelEntry e in Songs)
            {
                if (Campaign.WorldIndexOf(e.id) < 0) continue;
                string g = Progress.Peek(e.id).bestGrade;
                if (g == "S" || g == "A") ids.Add(e.id);
            }
            return ids;
        }

        string PlumageName()
        {
            // A stored id missing from Songs is still shown, upper-cased, and a song without a
            // title shows its id.
            if (string.IsNullOrEmpty(plumageId)) return "THE SONG'S OWN";
            foreach (LevelEntry e in Songs) if (e.id == plumageId) return (e.title ?? e.id).ToUpperInvariant();
            return plumageId.ToUpperInvariant();
        }

        /// <summary>
        /// Reads the stored choice once per session; a PlayerPrefs failure falls back to the song's
        /// own colours. SetPlumage then validates the id and writes it back.
        /// </summary>
        void LoadPlumage()
        {
            if (plumageLoaded) return;
            plumageLoaded = true;
            try { plumageId = PlayerPrefs.GetString(PrefPlumage, ""); } catch (Exception) { plumageId = ""; }
            SetPlumage(plumageId);
        }

        /// <summary>
        /// An id whose catalog entry or map cannot be loaded resets to "", so a stale stored choice
        /// clears itself. The colours come from the song's "drop" palette, and the result is always
        /// saved.
        /// </summary>
        void SetPlumage(string id)
        {
            plumageId = id ?? "";
            if (plumageId.Length > 0)
            {
                LevelEntry e = LevelCatalog.Load().Find(plumageId);
                SongMap m = null;
                try { if (e != null) m = LevelCatalog.LoadMap(e); } catch (Exception) { }
                if (m == null) { plumageId = ""; }
                else { Palette p = SongLook.Peek(m).PaletteFor("drop"); plumageA = p.Primary; plumageB = p.Secondary; }
            }
            PlayerPrefs.SetString(PrefPlumage, plumageId);
        }

        /// <summary>
        /// A chosen plumage keeps 75% of its own colours and takes 25% of the current scene
        /// colours.
        /// </summary>
        void ApplyPlumage(DoveAvatar d, Color primary, Color secondary)
        {
            LoadPlumage();
            if (plumageId.Length > 0)
                d.SetEnv(Color.Lerp(plumageA, primary, 0.25f), Color.Lerp(plumageB, secondary, 0.25f));
            else
                d.SetEnv(primary, secondary);
        }

        // The next song of this world in order, but only if it is open.
        bool NextInWorld(out LevelEntry next)
        {
            // Fails when the current song is not in a campaign world, is the last song of its
            // world, the next one is locked, or the next id is missing from Songs.
            next = null;
            if (levelEntry == null) return false;
            int wi = Campaign.WorldIndexOf(levelEntry.id);
            if (wi < 0) return false;
            List<string> songs = Campaign.SongsOf(Campaign.Data.worlds[wi], false);
            int i = songs.IndexOf(levelEntry.id);
            if (i < 0 || i + 1 >= songs.Count) return false;
            string id = songs[i + 1];
            if (Campaign.Status(id).Locked) return false;
            foreach (LevelEntry e in Songs) if (e.id == id) { next = e; return true; }
            return false;
        }

        /// <summary>
        /// The layout mask is recorded on opening so closing can tell whether a layout-affecting
        /// card changed.
        /// </summary>
        void OpenCards()
        {
            cardsOpen = true;
            cardsSel = 0;
            cardsLayoutAtOpen = Cards.LayoutMask;
        }

        void TickCards()
        {
            string[] rows = CardRows();
            int navY = Controls.NavY();
            // Adding rows.Length before the modulo wraps up from row 0 to DONE instead of going
            // negative. Any keyboard or pad navigation leaves pointer mode.
            if (navY != 0) { cardsSel = (cardsSel + navY + rows.Length) % rows.Length; snd.Play("ui_move", 0.5f, 1f); pointerMode = false; }
            int navX = Controls.NavX();
            bool ok = Controls.Confirm();
            Vector2 ptrDown;
            if (Controls.PointerDown(out ptrDown))
            {
                // A pointer press on a row both selects and confirms it.
                int hit = hud.ItemAt(ScreenToCamLocal(ptrDown), rows.Length);
                if (hit >= 0) { cardsSel = hit; ok = true; }
            }
            // Back, the alt action, or confirming DONE all close the table and save the cards.
            if (Controls.Back() || Controls.AltAction() || (ok && cardsSel == rows.Length - 1))
            {
                snd.Play("ui_back", 0.6f, 1f);
                cardsOpen = false;
                Cards.Save();
                // While song select is open the reload is deferred by marking the level stale;
                // otherwise the whole scene reloads with RebootAfterLoad hooked to sceneLoaded.
                if (Cards.LayoutMask != cardsLayoutAtOpen)
                {
                    // the layout is baked into the loaded song and the album at load
                    if (songSelect.IsOpen) levelStale = true;
                    else { SceneManager.sceneLoaded += RebootAfterLoad; SceneManager.LoadScene(SceneName); }
                }
                if (songSelect.IsOpen) songSelect.Suspend(false);
                return;
            }
            // Confirm alone counts as a step of +1, so it toggles the switches and steps the
            // cycling rows forward.
            if (!ok && navX == 0) return;
            int dir = navX != 0 ? navX : 1;
            switch (cardsSel)
            {
                // Adding 4 keeps the modulo non-negative: tier 0 stepped left becomes 3.
                case 0: LevelGen.Tier = (LevelGen.Tier + dir + 4) % 4; break;
                case 1: LevelGen.Featherweight = !LevelGen.Featherweight; break;
                case 2: LevelGen.Mirror = !LevelGen.Mirror; break;
                case 3: WorldView.Nightfall = !WorldView.Nightfall; break;
                case 4: WorldView.NoDots = !WorldView.NoDots; break;
                case 5: WorldView.EchoOnly = !WorldView.EchoOnly; break;
                case 6: Cards.LongHaul = !Cards.LongHaul; break;
                case 7:
                    LoadPlumage();
                    List<string> ids = PlumageIds();
                    // A current id not in the earned list counts as index 0, so the next step
                    // starts from the song's own colours.
                    int at = Math.Max(0, ids.IndexOf(plumageId));
                    SetPlumage(ids[(at + dir + ids.Count) % ids.Count]);
                    break;
            }
            snd.Play("ui_move", 0.6f, 1f);
        }

        // ---- Echo: your best clear of a song flies ghostly with you. ----
        static string ReplayPath(string id)
        {
            // Slashes in the id become underscores so an id cannot create subfolders under the
            // replays folder.
            return Path.Combine(Application.persistentDataPath, "replays", id.Replace('/', '_') + ".txt");
        }

        // Records taps as their step and held-state changes as events: a press as -(step + 1),
        // a release as the step with the release bit set.
        void RecordInput(int step, bool tap, bool held)
        {
            // Nothing is recorded in party, practice, manual-clock or auto runs. A tap is added
            // before a same-step press, so a tap and press at step 10 and a release at step 25
            // give 10, -11, 1073741849. Steps must stay below 2^30 or they would reach the release
            // bit.
            if (partyRun || practice || ManualClock || Sim.IsAuto) return;
            if (tap) runInput.Add(step);
            if (held != lastHeldRec) { runInput.Add(held ? (-(step + 1)) : step | 0x40000000); lastHeldRec = held; }
        }

        // Called on a clear. Only written when the stored best is beaten.
        void SaveReplay(float pct)
        {
            // Only runs that started at FirstFlapStep are kept, which matches EchoSetup replaying
            // from that step; an empty recording is never written.
            if (partyRun || practice || ManualClock) return;
            if (runInput.Count == 0) return;
            if (runStartStep != FirstFlapStep()) return;
            try
            {
                string path = ReplayPath(SaveId);
                // With no file or an unreadable first line, best stays -1 and any clear is saved;
                // an equal percentage does not overwrite.
                float best = -1f;
                if (File.Exists(path))
                {
                    string[] old = File.ReadAllLines(path);
                    if (old.Length > 0) float.TryParse(old[0], NumberStyles.Float, CultureInfo.InvariantCulture, out best);
                }
                if (pct <= best) return;
                string dir = Path.GetDirectoryName(path);
                Directory.CreateDirectory(dir);
                StringBuilder sb = new StringBuilder();
                // Invariant culture with four decimals keeps the percentage readable back under
                // any locale. Input and output errors are logged as warnings instead of escaping.
                sb.AppendLine(pct.ToString("F4", CultureInfo.InvariantCulture));
                sb.AppendLine(string.Join(",", runInput));
                File.WriteAllText(path, sb.ToString());
            }
            catch (Exception e) { Debug.LogWarning("Renrovia replay: " + e.Message); }
        }

        // Arms the echo for a song of the Hollow world, only when a saved best exists.
        void EchoSetup()
        {
            // The recording is reset on every call, even when no echo will fly.
            runInput.Clear();
            lastHeldRec = false;
            echoOn = false;
            int wi = levelEntry != null ? Campaign.WorldIndexOf(levelEntry.id) : -1;
            // Only songs of the hollow world get an echo, and never in party or manual-clock runs;
            // without a saved, non-empty recording the doves stay hidden.
            bool hollow = wi >= 0 && Campaign.Data.worlds[wi].id == "hollow";
            if (!hollow || partyRun || ManualClock) { EchoHide(); return; }
            echoInput = LoadReplay(SaveId);
            if (echoInput == null || echoInput.Count == 0) { EchoHide(); return; }
            if (echoSim == null) echoSim = new RunSim(Level);
            // The echo sim restarts at the first flap step, the same step saved recordings must
            // have begun at, so recorded step numbers line up.
            echoSim.Reset(FirstFlapStep(), FirstFlapStep() + 1);
            // The echo can die; EchoDraw then hides its doves.
            echoSim.Invincible = false;
            echoPtr = 0;
            echoHeld = false;
            echoOn = true;
            // The three doves are made once and reused across songs.
            if (echoDoves == null)
            {
                // [0] trails and is the larger; [1] and [2] are smaller extras
                echoDoves = new DoveAvatar[3];
                for (int i = 0; i < 3; i++)
                {
                    echoDoves[i] = DoveAvatar.Create(transform);
                    echoDoves[i].TrailOn = i == 0;
                    echoDoves[i].transform.localScale = Vector3.one * (i == 0 ? 0.9f : 0.6f);
                    echoDoves[i].SetSortingOffset(-8);
                }
            }
        }

        // The saved best: line one the completion %, line two the input event stream.
        static List<int> LoadReplay(string id)
        {
            // Missing files, unreadable files and a missing or empty second line all give null;
            // tokens that are not integers are skipped. The percentage on the first line is not
            // used here.
            try
            {
                string path = ReplayPath(id);
                if (!File.Exists(path)) return null;
                string[] lines = File.ReadAllLines(path);
                if (lines.Length < 2 || lines[1].Length == 0) return null;
                List<int> evs = new List<int>();
                foreach (string s in lines[1].Split(','))
                {
                    int v;
                    if (int.TryParse(s, out v)) evs.Add(v);
                }
                return evs;
            }
            catch (Exception) { return null; }
        }

        void EchoHide()
        {
            if (echoDoves != null) foreach (DoveAvatar d in echoDoves) d.SetVisible(false);
        }

        // Advance the echo sim up to one bar ahead of the dove, replaying the recorded input.
        void EchoStep()
        {
            if (!echoOn || echoSim == null || state != State.Playing) return;
            // In the song "no_escape", once the current bar reaches the last drop bar the echo
            // switches off for the rest of the run; each of the three doves bursts, hides and adds
            // to the flock.
            if (levelEntry != null && levelEntry.id == "no_escape" && Level.DropBars.Count > 0
                && map.ToBar(Flight.ToTime(Sim.Step)) >= Level.DropBars[Level.DropBars.Count - 1])
            {
                // the echo bursts away at the last drop and you fly alone to the end
                echoOn = false;
                if (echoDoves != null)
                    foreach (DoveAvatar g in echoDoves)
                    {
                        Fx.Burst(g.transform.position, 14, Color.Lerp(pal.Primary, Color.white, 0.5f),
                            2f, 7f, 0.7f, 0.2f, Shape.Sparkle, 2f, 0f, 0f, 360f, false, true);
                        g.SetVisible(false);
                        flock?.Add();
                    }
                flash = Mathf.Max(flash, 0.3f);
                flashColor = Color.white;
                return;
            }
            int target = Sim.Step + Flight.ToStep(map.Bar);
            int guard = 0;
            // guard caps the catch-up at 4000 sim steps in one frame, and the loop stops early if
            // the echo dies.
            while (echoSim.Alive && echoSim.Step < target && guard++ < 4000)
            {
                int step = echoSim.Step;
                bool tapHere = false;
                // Consumes every event at or before the current step, in order: -11 decodes to a
                // press at step 10, 1073741849 to a release at step 25, and a plain 10 to a tap
                // only if the sim is at exactly step 10; an older tap is dropped unused.
                while (echoPtr < echoInput.Count)
                {
                    int ev = echoInput[echoPtr];
                    int es = ev >= 0 ? (ev & ~0x40000000) : (-ev - 1);
                    if (es > step) break;
                    if (ev < 0) echoHeld = true;
                    else if ((ev & 0x40000000) != 0) echoHeld = false;
                    else if (es == step) tapHere = true;
                    echoPtr++;
                }
                // A tap also counts as held for that step; the echo's own events are cleared so
                // they do not pile up between frames.
                echoSim.Advance(tapHere, tapHere || echoHeld);
                echoSim.Events.Clear();
            }
        }

        // Position the echo doves at the echo's position; [1] and [2] sit half a unit apart
        // behind and are offset above and below along gravity.
        void EchoDraw(float dt)
        {
            if (!echoOn || echoDoves == null) return;
            // Hidden during preroll, outside Playing and Paused, and once the echo sim has died.
            bool show = echoSim.Alive && (state == State.Playing || state == State.Paused) && !preroll;
            for (int i = 0; i < 3; i++)
            {
                DoveAvatar ev = echoDoves[i];
                ev.SetVisible(show);
                if (!show) continue;
                float dx = (float)Level.XAtStep(echoSim.Step) - (i * 0.5f);
                float dy = (float)echoSim.Bird.Y + (i == 0 ? 0f : (i == 1 ? 0.35f : -0.35f)) * (float)echoSim.Bird.Grav;
                // Colours come from the palette's top colour darkened by 60%, so the echo reads as
                // a dark ghost; the lead is more opaque than the two extras.
                Color ec = Color.Lerp(pal.Top, Color.black, 0.6f);
                ev.SetEnv(ec, Color.Lerp(ec, pal.Primary, 0.25f));
                ev.SetGhost(i == 0 ? 0.55f : 0.35f);
                ev.ScrollSpeed = (float)Level.SpeedAt(Flight.ToTime(echoSim.Step));
                ev.Pose(new Vector2(dx, dy), (float)echoSim.Bird.Vy, echoSim.Bird.Grav, echoSim.Bird.Mini, dt, kick * 0.5f);
            }
        }

        // The Hollow world blinks during drop and final sections.
        void EchoBlink(string style)
        {
            // WorldView.Blink is assigned on every call, so it also turns off for other styles,
            // other worlds and the Idle state.
            int wi = levelEntry != null ? Campaign.WorldIndexOf(levelEntry.id) : -1;
            WorldView.Blink = wi >= 0 && Campaign.Data.worlds[wi].id == "hollow" && state != State.Idle
                && (style == "drop" || style == "drop2" || style == "final" || style == "final2");
        }

        // True when the hats are open on at least 12 of the bar's 16 sixteenths.
        bool TailwindAt(double t)
        {
            // The result is cached per bar: hats are counted only when the bar changes, a
            // sixteenth counting as open above 0.45, so 11 open sixteenths give no tailwind and 12
            // do.
            if (world.Look.Classic) return false;
            int bar = (int)Math.Floor(map.ToBar(t));
            if (bar != tailBar)
            {
                tailBar = bar;
                int open = 0;
                for (int s = 0; s < 16; s++) if (map.Hat16(bar * 16 + s) > 0.45f) open++;
                tailOn = open >= 12;
            }
            return tailOn;
        }

        // Glide gaps: a flow of glowing dots along the gaps ahead, brighter while the dove holds
        // through one.
        void DrawGlideRibbons(double t, float dt, float renderX, float halfW)
        {
            // Nothing is drawn without zone data, or while idle unless autopilot flies. fore is
            // how many steps cover 1.6 half-widths at the current speed; the speed floor of 4
            // keeps it bounded.
            if (Level.Zone == null || (state == State.Idle && !Sim.Autopilot)) return;
            int s = Flight.ToStep(t);
            double speed = Math.Max(4.0, Level.SpeedAt(t));
            int fore = (int)(halfW * 1.6 / speed / Flight.Step);
            bool armed = Sim.Bird.Held && (Level.ZoneAt(s) & Flight.ZoneGlide) != 0;
            Color gold = Color.Lerp(pal.Secondary, Color.white, armed ? 0.55f : 0.3f);

            // One dot is due per 12 ms, at most 12 per frame; each lands on a random step from 60
            // behind to fore ahead, and a step outside a glide zone or the path still uses up its
            // slot.
            ribbonTimer += dt;
            int spawned = 0;
            while (ribbonTimer > 0.012f && spawned++ < 12)
            {
                ribbonTimer -= 0.012f;
                int sx = s - 60 + UnityEngine.Random.Range(0, fore + 60);
                if ((Level.ZoneAt(sx) & Flight.ZoneGlide) == 0) continue;
                if (sx < 0 || sx >= Level.PathY.Length) continue;
                float x = (float)Level.XAtStep(sx);
                // Dots rise and fall with the melody: the pitch of that step's sixteenth, less 0.5
                // and halved, shifts them off the path line.
                float y16 = map.pitch != null && map.pitch.Length > 0
                    ? (map.pitch[Mathf.Clamp(map.SixteenthAt(Flight.ToTime(sx)), 0, map.pitch.Length - 1)] - 0.5f) * 0.5f : 0f;
                float y = Level.PathY[sx] + y16 + UnityEngine.Random.Range(-0.28f, 0.28f);
                Fx.Emit(new Vector2(x, y),
                    new Vector2(UnityEngine.Random.Range(-0.3f, 0.3f), UnityEngine.Random.Range(-0.15f, 0.15f)),
                    UnityEngine.Random.Range(0.35f, 0.6f), UnityEngine.Random.Range(0.08f, 0.16f), 0.02f,
                    Gfx.WithA(gold, armed ? 0.55f : 0.32f), Gfx.WithA(gold, 0f), Shape.Glow, true, 0, 0, 0, 0, false, false);
            }

            // Glide tracking runs on every call that gets past the early return, after the dots
            // are emitted.
            TrackGlide(s);
        }

        // A glide gap held from start to end rewards the dove with a burst. Any release mid-gap spoils it.
        void TrackGlide(int step)
        {
            // Leaving Playing, autopilot or death resets tracking, so a glide interrupted that way
            // never rewards.
            if (state != State.Playing || Sim.IsAuto || !Sim.Alive) { inGlide = false; return; }
            bool glide = (Level.ZoneAt(step) & Flight.ZoneGlide) != 0;
            if (glide && !inGlide) { inGlide = true; glideClean = true; }
            // Sampled once per call: any frame inside a glide zone without hold spoils the reward.
            if (glide && !Sim.Bird.Held) glideClean = false;
            if (!glide && inGlide)
            {
                inGlide = false;
                // Party runs get no glide reward.
                if (glideClean && !partyRun)
                {
                    flock?.Add();
                    Vector2 p = BirdPos();
                    Fx.Burst(p, 12, Color.Lerp(pal.Secondary, Color.white, 0.5f), 2f, 6f, 0.6f, 0.18f,
                        Shape.Sparkle, 2.5f, 0f, 0f, 360f, false, true);
                    Fx.Shockwave(p, pal.Secondary, 0.1f, 1.6f, 0.4f);
                }
            }
        }

        // ---- Party play. ----

        // Doves actually flying: Relay is one dove passed between players, other modes fly everyone.
        int PartyDoves { get { return Party.Mode == PartyMode.Relay ? 1 : Party.Count; } }

        /// <summary>
        /// Rows are the mode, its hint line marked with "~", one row per slot, then START or the
        /// two-player notice, then BACK. A slot shows UNPLUGGED only when it has a device that is
        /// not connected; the first free slot invites a join.
        /// </summary>
        string[] PartyRows()
        {
            List<string> rows = new List<string>();
            rows.Add("MODE  " + Party.ModeName(Party.Mode));
            rows.Add("~" + Party.ModeLine(Party.Mode));
            for (int i = 0; i < Party.MaxPlayers; i++)
            {
                if (i < Party.Count) rows.Add("P" + (i + 1) + "  " + Party.Slots[i].Label + (!Party.Connected(i) && Party.Slots[i].Device != null ? "  (UNPLUGGED)" : ""));
                else if (i == Party.Count) rows.Add("P" + (i + 1) + "  PRESS A BUTTON TO JOIN");
                else rows.Add("P" + (i + 1) + "  -");
            }
            rows.Add(Party.Count >= 2 ? "START" : "NEEDS 2 PLAYERS");
            rows.Add("BACK");
            return rows.ToArray();
        }
        /// <summary>
        /// With four slots START is row 6 and BACK row 7.
        /// </summary>
        int PartyStartRow { get { return 2 + Party.MaxPlayers; } }   // mode, then the hint line, then four slots

        /// <summary>
        /// Opening always puts the selection back on the mode row.
        /// </summary>
        void OpenParty()
        {
            partyOpen = true; partySel = 0;
        }
    }
}
