/*
 * Turns an analysed song map into a playable level. Build retries BuildOnce with fresh seeds until
 * Verify's simulated run survives. BuildOnce works in stages: it picks a pattern and a Style for
 * each section, then lays out speed segments, portals and flight zones. Next it plans a flight
 * path one eighth note at a time, scoring choices with a brute-force lookahead and recording every
 * step. Finally it places gates, rings, coins, saws, notes, checkpoints and bolts around that
 * recorded path. The static settings Tier, Featherweight, Mirror, CueSource and CalmWorld are read
 * throughout. FinishBar and the per-thread restK are written by BuildOnce, so the helpers that
 * read them must run inside or after a build.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Renrovia
{
    /// <summary>
    /// All state here is static. Only restK is per thread, so FinishBar and the settings are shared
    /// by every caller.
    /// </summary>
    public static class LevelGen
    {
        // ===================== sizing =====================

        public const float GateWidth = 0.9f;
        public const int DefaultFinishBar = 76;

        // Difficulty tier: 0 widens gates, 2 and 3 narrow them (see TierGap).
        public static int Tier;

        /// <summary>Starts the song in the small (mini) form.</summary>
        public static bool Featherweight;

        // ===================== patterns =====================

        /// <summary>Pattern menus, keyed by section style. The random roll
        /// picks from the list; a repeat of the previous section's pick
        /// moves on to the next entry.</summary>
        static readonly Dictionary<string, string[]> PatternMenu =
            new Dictionary<string, string[]>
            {
                ["intro"]       = new[]{ "doorway", "needle_row", "canyon_808" },
                ["drop"]        = new[]{ "kick2" },
                ["drop2"]       = new[]{ "kick2" },
                ["breakdown"]   = new[]{ "rings3", "rings_tight2" },
                ["build"]       = new[]{ "slide2", "rings_build" },
                ["groove"]      = new[]{ "kick2", "slalom", "sliders2" },
                ["bridge"]      = new[]{ "kick2" },
                ["breath"]      = new[]{ "rings3", "rings_build2" },
                ["murmuration"] = new[]{ "rings3" },
                ["final"]       = new[]{ "kick2" },
                ["outro"]       = new[]{ "doorway" },
            };

        /// <summary>Genre-specific pattern menus, checked BEFORE the generic
        /// table. Only the styles listed are replaced; every other style
        /// falls through to the generic menu.</summary>
        static readonly Dictionary<string, Dictionary<string, string[]>> GenreMenus =
            new Dictionary<string, Dictionary<string, string[]>>
            {
                ["cobalt"] = new Dictionary<string, string[]>
                {
                    ["intro"]       = new[]{ "doorway", "needle_row", "canyon_808" },
                    ["verse"]       = new[]{ "kick2", "slalom", "sliders2", "echo_pair", "doorway", "needle_row", "backbeat_shutters" },
                    ["build"]       = new[]{ "slide2", "rings_build" },
                    ["drop"]        = new[]{ "kick2", "kick2_verbose" },
                    ["cobalt_dual"] = new[]{ "wide_hill", "mini_chute" },
                    ["breath"]      = new[]{ "rings3", "rings_build2" },
                    ["murmuration"] = new[]{ "rings3" },
                    ["final"]       = new[]{ "kick2", "slalom", "sliders2", "kick2_verbose", "cobalt_dual", "wide_hill" },
                    ["drop2"]       = new[]{ "kick2" },
                    ["bridge"]      = new[]{ "kick2" },
                    ["outro"]       = new[]{ "doorway" },
                },
                ["worldlight"] = new Dictionary<string, string[]>
                {
                    ["worldlight"] = new[]{ "slalom", "kick2" },
                },
            };

        /// <summary>
        /// Speeds for tiers 0 to 3. SectionSpeed and BuildOnce index this only when a section's
        /// tier is in that range; any other tier keeps the style's own speed.
        /// </summary>
        public static readonly float[] TierSpeeds = { 7f, 8f, 9.2f, 10.2f };

        /// <summary>Flips the flight targets upside down.</summary>
        public static bool Mirror;

        /// <summary>
        /// Display names in the same index order as TierSpeeds.
        /// </summary>
        public static readonly string[] TierNames = { "slow", "steady", "fast", "fastest" };

        /// <summary>
        /// Per-map cache of numbers read from cue text, keyed by cue key. The weak table ties each
        /// entry's lifetime to the SongMap object. A key that is missing or fails to parse is
        /// cached as 0, so a later change to CueSource is not seen for a map already queried.
        /// </summary>
        static readonly ConditionalWeakTable<SongMap, Dictionary<string, double>> cueNumCache =
            new ConditionalWeakTable<SongMap, Dictionary<string, double>>();

        // Decisions looked ahead by the path planner.
        const int Horizon = 5;

        /// <summary>
        /// One flag per decision, set for decisions that fall inside a wire rest, where ActionCost
        /// charges a fixed 3 for any tap. BuildOnce replaces it before path planning, and each
        /// thread keeps its own copy.
        /// </summary>
        [ThreadStatic]
        static bool[] restK;

        /// <summary>
        /// Maps a level id, or the slug of the title, to the song's cue text. Every caller treats
        /// null or a thrown exception as "no cues".
        /// </summary>
        public static Func<string, string> CueSource;
        /// <summary>
        /// When it returns true for the map's levelId, BuildOnce removes every saw from the
        /// finished level.
        /// </summary>
        public static Func<string, bool> CalmWorld;

        /// <summary>
        /// Copied from the plan at the start of each BuildOnce. PortalPieces, BuildTargets,
        /// GlideSpans, WireSpans, SongLines, PlaceGates and Direct all bound their loops by it, so
        /// calling them outside a build uses whatever the last build left here.
        /// </summary>
        public static int FinishBar { get; private set; }

        /// <summary>Extra portals for sustained songs: up to two mini
        /// "hatches" where the hi-hat suddenly fills a bar, and one gravity
        /// flip pair at the biggest energy jump after the first drop run.</summary>
        static void PortalPieces(SongMap map, LevelPlan plan, ref int[,] grav, ref int[,] mini, List<(string, double, double)> log)
        {
            // Copies the planned flips into a list so new ones can be appended, then sorted and
            // written back as an array.
            var gravList = new List<(int bar, int dir)>();
            for (int i = 0; i < grav.GetLength(0); i++)
                gravList.Add((grav[i, 0], grav[i, 1]));
            // Declared before Near so the local function can capture it; it is filled just below,
            // before Near is first called.
            var miniList = new List<(int bar, int on)>();

            // True when a planned flip or mini portal lies within two bars of [bar, bar+span], or
            // a drop bar lies in [bar-1, bar+span]. Example with bar 20 and span 2: a flip
            // anywhere from bar 18 to bar 24 blocks, and so does a drop at bar 19 to 22.
            bool Near(int bar, int span)
            {
                foreach (var p in gravList)
                    if (p.bar >= bar - 2 && p.bar <= bar + span + 2) return true;
                foreach (var p in miniList)
                    if (p.bar >= bar - 2 && p.bar <= bar + span + 2) return true;
                if (plan.DropBars != null)
                    foreach (int drop in plan.DropBars)
                        if (drop >= bar - 1 && drop <= bar + span) return true;
                return false;
            }

            for (int i = 0; i < mini.GetLength(0); i++)
                miniList.Add((mini[i, 0], mini[i, 1]));

            // Sections 0 and the last one are never searched, so an intro or outro cannot start
            // the hot run.
            int firstHot = -1;
            for (int si = 1; si < map.sections.Length - 1; si++)
            {
                if (IsHot(map.sections[si].style)) { firstHot = si; break; }
            }
            // Extends the run over directly following hot sections. afterHot is the run's end bar,
            // or 0 when the song has no hot section.
            int lastHot = firstHot;
            while (lastHot >= 0 && lastHot + 1 < map.sections.Length && IsHot(map.sections[lastHot + 1].style))
                lastHot++;
            int afterHot = lastHot >= 0 ? map.sections[lastHot].endBar : 0;

            int hatches = 0;
            // Looks for hatches after the first hot run, from bar 4 at the earliest, with three
            // bars of room before the finish, stopping after two hatches.
            for (int bar = Math.Max(4, afterHot); bar + 3 < FinishBar && hatches < 2; bar++)
            {
                int now = 0;
                int before = 0;
                // Counts the sixteenths in this bar and in the bar before whose hi-hat level is
                // above 0.45.
                for (int s = 0; s < 16; s++)
                {
                    if (map.Hat16(bar * 16 + s) > 0.45f) now++;
                    if (map.Hat16(bar * 16 - 16 + s) > 0.45f) before++;
                }
                // A hatch needs the hat to fill at least 12 of 16 sixteenths right after a bar
                // with 7 or fewer. Example: before 6 and now 13 qualifies, before 8 does not. The
                // mini portal opens at this bar and closes two bars later.
                if (now >= 12 && before <= 7 && !Near(bar, 2))
                {
                    miniList.Add((bar, 1));
                    miniList.Add((bar + 2, 0));
                    log.Add(("hatch", bar, bar + 2));
                    hatches++;
                    // Together with the loop's increment this moves the next check 9 bars on. The
                    // new pair is also in miniList, so Near keeps later pieces away from it.
                    bar += 8;
                }
            }

            double bestJump = 0;
            int bestBar = -1;
            float[] energy = map.energy;
            if (energy != null)
            {
                // Scores each bar start by how far energy there rises above the mean of the 8
                // sixteenths before it. Example: a prior mean of 0.3 and energy 0.9 at the bar
                // start give a jump of 0.6.
                for (int bar = Math.Max(afterHot, 6); bar + 5 < FinishBar; bar++)
                {
                    int k = bar * 16;
                    // Stops once the bar start reaches the end of the energy data.
                    if (k + 1 >= energy.Length || k < 8) break;
                    float sum = 0f;
                    for (int j = k - 8; j < k; j++) sum += energy[j];
                    double jump = energy[k] - sum / 8f;
                    // Only jumps out of a quiet stretch (prior mean below 0.45) count, and a
                    // four-bar flip must not crowd existing portals or drops.
                    if (jump > bestJump && sum / 8f < 0.45f && !Near(bar, 4))
                    {
                        bestJump = jump;
                        bestBar = bar;
                    }
                }
            }
            // At most one flip pair is added, and only when the best jump is above 0.45.
            if (bestBar > 0 && bestJump > 0.45)
            {
                // Gravity flips at the jump and turns back four bars later; -1 opens the flip and
                // 1 closes it.
                gravList.Add((bestBar, -1));
                gravList.Add((bestBar + 4, 1));
                log.Add(("funhouse_mirror", bestBar, bestBar + 4));
            }

            // Rows must be in bar order. BuildTargets and WireSpans take the last row at or before
            // a bar, and WithoutSpans pairs each opener with the row after it.
            gravList.Sort((x, y) => x.bar.CompareTo(y.bar));
            miniList.Sort((x, y) => x.bar.CompareTo(y.bar));
            // New arrays are assigned through the ref parameters, so the caller receives the grown
            // plans.
            grav = new int[gravList.Count, 2];
            for (int i = 0; i < gravList.Count; i++)
            {
                grav[i, 0] = gravList[i].bar;
                grav[i, 1] = gravList[i].dir;
            }
            mini = new int[miniList.Count, 2];
            for (int i = 0; i < miniList.Count; i++)
            {
                mini[i, 0] = miniList[i].bar;
                mini[i, 1] = miniList[i].on;
            }
        }

        /// <summary>From the second glide zone on, a long glide gets a roof
        /// shelf above its highest point, unless the bird is flipped or
        /// taps nearby.</summary>
        static void AddGlideShelves(Level level, SongMap map, List<Ent> gates)
        {
            // Without a zone array there are no glide runs to shelve.
            if (level.Zone == null) return;
            int glides = 0;
            int i = 0;
            int n = level.Zone.Length;
            // Walks the zone array in maximal runs of steps that carry the glide bit, counting
            // each run.
            while (i < n)
            {
                if ((level.Zone[i] & Flight.ZoneGlide) == 0) { i++; continue; }
                int end = i;
                while (end < n && (level.Zone[end] & Flight.ZoneGlide) != 0) end++;
                glides++;
                // The first glide run never gets a shelf. Later runs qualify when they last at
                // least 1.5 beats of steps and end inside the path arrays.
                if (glides >= 2 && end - i >= Flight.ToStep(map.Beat * 1.5) && end < level.PathY.Length)
                {
                    // The middle step of the run decides size and flip, read from PathFlags bits 2
                    // (small) and 1 (flipped).
                    int mid = (i + end) / 2;
                    bool small = (level.PathFlags[mid] & 2) != 0;
                    bool flipped = (level.PathFlags[mid] & 1) != 0;
                    float radius = (float)Flight.Radius(small);
                    // Half-window in steps: the time to cross half the gate width plus the bird
                    // radius plus 0.05, at the local speed (taken as at least 4), divided by
                    // Flight.Step.
                    int half = (int)Math.Ceiling((GateWidth / 2.0 + radius + 0.05) / Math.Max(4d, level.SpeedAt(Flight.ToTime(mid))) / Flight.Step);
                    float top = float.MinValue;
                    for (int s = mid - half; s <= mid + half; s++)
                        if (s >= 0 && s < level.PathY.Length) top = Math.Max(top, level.PathY[s]);
                    // The shelf's underside sits 0.7 above the top of the bird at its highest
                    // point within the window.
                    float shelf = top + radius + 0.7f;
                    bool tapped = false;
                    foreach (int tap in level.TapSteps)
                    {
                        // Any tap from one beat before the run through its end cancels the shelf.
                        if (tap >= i - Flight.ToStep(map.Beat) && tap <= end) { tapped = true; break; }
                    }
                    // The gate is centred 4.5 below the shelf with a half-opening of 4.5, so its
                    // upper edge is at the shelf. It is drawn 1.6 gate widths wide, and Tag -2
                    // marks it as a shelf.
                    if (!flipped && !tapped && shelf < 3.6f)
                        gates.Add(new Ent { Kind = EntKind.Gate, Step = mid, X = (float)level.XAtStep(mid), Y = shelf - 4.5f, A = 4.5f, B = GateWidth * 1.6f, Tag = -2 });
                }
                i = end;
            }
        }

        static bool StormSong(SongMap map)
        {
            // Hand-made, BIT RUSH and calm songs never get a storm.
            if (ClassicRisers(map) || MusicShape.IsCalm(map)) return false;
            // Any song with sustain data is stormy without consulting the cue.
            if (map.sustain != null) return true;
            string cue = null;
            // Without sustain data, the cue text must carry "storm": true. A failing CueSource
            // counts as no cue.
            try { cue = CueSource?.Invoke(map.levelId ?? Slug(map.title)); }
            catch (Exception) { }
            return cue != null && Regex.IsMatch(cue, "\"storm\"\\s*:\\s*true");
        }

        /// <summary>Lightning bolts on the snare of snare-heavy hot sections,
        /// above or below the path wherever there is room.</summary>
        static void PlaceBolts(Level level, SongMap map, Style[] styles, List<int> decisions, List<int> portalSteps)
        {
            // Runs only for storm songs that have snare data.
            if (!StormSong(map) || map.snare == null) return;
            int count = decisions.Count;
            int placed = 0;
            // Two beats in steps. Bolts keep this distance from every portal and checkpoint.
            int clear = Flight.ToStep(map.Beat * 2d);
            var checkpoints = new List<int>();
            foreach (Ent e in level.Ents)
                if (e.Kind == EntKind.Checkpoint) checkpoints.Add(e.Step);

            for (int si = 1; si < map.sections.Length; si++)
            {
                SectionData sec = map.sections[si];
                Style st = styles[si];
                // Bolts go only in hot sections that are not swoops, thermals or high holds.
                if (!IsHot(sec.style) || st.Swoop || st.Thermal || st.HoldHigh) continue;
                double snare = 0;
                int bars = 0;
                // Half time is detected when the felt beat is longer than the written beat.
                bool halfTime = Flight.FeelBeat(map.Beat) > map.Beat + 1e-9;
                for (int bar = sec.startBar; bar < sec.endBar; bar++)
                {
                    int k16 = bar * 16;
                    // Snare strength per bar: in half time, sixteenth 8 (beat 3); otherwise the
                    // mean of sixteenths 4 and 12 (beats 2 and 4). The section needs an average of
                    // at least 0.6.
                    snare += halfTime ? map.Snare16(k16 + 8) : (map.Snare16(k16 + 4) + map.Snare16(k16 + 12)) * 0.5;
                    bars++;
                }
                if (bars == 0 || snare / bars < 0.6) continue;

                for (int bar = sec.startBar + 1; bar < sec.endBar && bar < FinishBar - 1; bar++)
                {
                    // Picks one decision per bar: eighth 4 in half time, otherwise eighth 2 on
                    // even bars and eighth 6 on odd bars. Example: bar 10 gives k 82 and bar 11
                    // gives k 95.
                    int k = bar * 8 + (halfTime ? 4 : 2 + 4 * (bar % 2));
                    if (k >= count) break;
                    int step = decisions[k];
                    // Skips steps outside the path, steps within two beats of a portal, and steps
                    // in stoop or glide zones.
                    if (step < 0 || step >= level.PathY.Length || PortalWithin(portalSteps, step, clear) || (level.ZoneAt(step) & (Flight.ZoneStoop | Flight.ZoneGlide)) != 0) continue;
                    bool nearCheckpoint = false;
                    foreach (int cp in checkpoints)
                        if (Math.Abs(cp - step) < clear) nearCheckpoint = true;
                    if (nearCheckpoint || level.SwoopAt(step)) continue;

                    float lo = float.MaxValue;
                    float hi = float.MinValue;
                    // Takes the path's lowest and highest point 8 steps either side, so the bolt
                    // clears the whole local swing.
                    for (int s = step - 8; s <= step + 8; s++)
                    {
                        if (s >= 0 && s < level.PathY.Length)
                        {
                            lo = Math.Min(lo, level.PathY[s]);
                            hi = Math.Max(hi, level.PathY[s]);
                        }
                    }
                    float radius = (float)Flight.Radius((level.PathFlags[step] & 2) != 0);
                    // The first four bolts keep a wider margin (1.6) from the bird than later ones
                    // (1.05).
                    float margin = placed < 4 ? 1.6f : 1.05f;
                    float above = hi + radius + margin + 0.16f;
                    float below = lo - radius - margin - 0.16f;
                    bool fitsAbove = above < 3.3f;
                    bool fitsBelow = below > -3.3f;
                    if (!fitsAbove && !fitsBelow) continue;
                    // When only one side fits, that side is used. When both fit, the bolt goes
                    // above on bars divisible by 3 and below otherwise.
                    float y = fitsAbove && (!fitsBelow || bar % 3 == 0) ? above : below;
                    level.Ents.Add(new Ent { Kind = EntKind.Bolt, Step = step, X = (float)level.XAtStep(step), Y = y, A = 0.16f });
                    placed++;
                    // Skips the next bar, so bolts in one section are at least two bars apart.
                    bar++;
                }
            }
        }

        /// <summary>Genre tags: explicit "style" field only — the
        /// library started behind that contract and content-derived guesses
        /// would fight the authored menus.</summary>
        public static string GenreOf(SongMap map)
        {
            // Returns the lowercase letters of the cue's "style" value, or "" when there is no
            // cue, no match or an exception. The result is used as a GenreMenus key and compared
            // with "folk" in GenreGap.
            try
            {
                var src = CueSource?.Invoke(map.levelId ?? Slug(map.title));
                var m = src == null ? null : Regex.Match(src, "\"style\"\\s*:\\s*\"([a-z]+)\"");
                return m != null && m.Success ? m.Groups[1].Value : "";
            }
            catch (Exception) { return ""; }
        }

        /// <summary>Menu lookup: genre menu first (falls through to generic
        /// per style), generic second. False = plain fill in both.</summary>
        static bool MenuFor(string genre, string style, out string[] menu)
        {
            // A genre menu is used only when that genre has an entry for this exact style. For
            // example, "worldlight" defines only its own style, so every other style falls back to
            // PatternMenu. A null style is looked up as "".
            Dictionary<string, string[]> g;
            if (!string.IsNullOrEmpty(genre) && GenreMenus.TryGetValue(genre, out g)
                && g.TryGetValue(style ?? "", out menu)) return true;
            return PatternMenu.TryGetValue(style ?? "", out menu);
        }

        /// <summary>Folk songs get a slightly wider gate gap.</summary>
        static double GenreGap(SongMap map)
            => GenreOf(map) == "folk" ? 0.15 : 0;

        /// <summary>
        /// Changes the given Style in place and returns the same object. Names without a case here,
        /// such as the menu names "kick2" or "doorway", only set Pattern, and PlaceGates still
        /// treats a non-empty Pattern as patterned.
        /// </summary>
        static Style ApplyPattern(Style st, string pattern)
        {
            st.Pattern = pattern ?? "";
            switch (st.Pattern)
            {
                case "pillars":
                    if (st.GateEvery == 0) st.GateEvery = 4;
                    st.KickGates = false;
                    break;
                case "kick":
                    st.KickGates = true;
                    break;
                case "sliders":
                    st.KickGates = false;
                    // Gates at least every 4 eighths, made to slide, with the gap widened by 0.2.
                    st.GateEvery = System.Math.Max(4, st.GateEvery);
                    st.Slide = true;
                    st.Gap += 0.2f;
                    break;
                case "tunnel":
                    st.KickGates = false;
                    st.GateEvery = 1;
                    // A tunnel keeps a gate on every eighth but caps gap and swing, and drops saws
                    // and orbs.
                    st.Gap = System.Math.Min(st.Gap, 2.9f);
                    st.Amp = System.Math.Min(st.Amp, 1.0f);
                    st.Waypoint = 16;
                    st.Saws = 0;
                    st.Orbs = false;
                    break;
                // Replaces standing saws with two orbiting saws per bar and gates every 8 eighths.
                case "sawfield":
                    st.KickGates = false;
                    st.GateEvery = 8;
                    st.OrbitSaws = 2;
                    st.Saws = 0;
                    break;
                // Ring sections have no cadence gates; AddRingWalls supplies walls at the ring
                // boosts instead.
                case "rings":
                    st.Rings = true;
                    st.GateEvery = 0;
                    st.KickGates = false;
                    break;
                case "stairs":
                    st.Orbs = true;
                    break;
                case "slalom":
                    st.KickGates = false;
                    st.GateEvery = 4;
                    st.Waypoint = 4;
                    st.Amp = 1.45f;
                    st.Weave = true;
                    st.Orbs = false;
                    st.Saws = 0;
                    break;
                case "spikes":
                    st.KickGates = false;
                    st.GateEvery = 4;
                    st.Waypoint = 8;
                    st.Amp = 1.40f;
                    st.Weave = true;
                    st.OneSided = true;
                    st.Orbs = false;
                    st.Saws = 0;
                    break;
                case "wave":
                    st.KickGates = false;
                    st.GateEvery = 4;
                    st.Wave = 32;
                    st.Amp = 1.15f;
                    st.Waypoint = 4;
                    st.Orbs = false;
                    st.Saws = 0;
                    break;
                // The swoop pattern turns off every other hazard and shape feature so the swoop
                // flight is the only challenge.
                case "swoop":
                    st.KickGates = false;
                    st.GateEvery = 2;
                    st.GateEveryLate = 0;
                    st.Waypoint = 4;
                    st.Amp = 1.9f;
                    st.Swoop = true;
                    st.GateEvery = 4;
                    st.Weave = false;
                    st.Wave = 0;
                    st.Slide = false;
                    st.Orbs = false;
                    st.Rings = false;
                    st.Saws = 0;
                    st.OrbitSaws = 0;
                    break;
                // Accel tightens the gate cadence through the section; PlaceGates and BuildTargets
                // read the flag.
                case "accel":
                    st.KickGates = false;
                    st.GateEvery = 4;
                    st.GateEveryLate = 0;
                    st.Accel = true;
                    st.Orbs = false;
                    st.Saws = 0;
                    st.Rings = false;
                    break;
            }
            return st;
        }

        /// <summary>Gap offset for every gate: school songs are wide open,
        /// classic songs untouched, the rest follow tier, cue and genre.</summary>
        static double TierGap(SongMap map)
        {
            // School plans return +0.5 before the classic check. Otherwise the tier term, cue gap
            // and genre gap add up. Example: Tier 2, a cue gap of 0.1 and a non-folk genre give
            // -0.18 + 0.1 = -0.08.
            if (School(map)) return 0.5;
            if (ClassicRisers(map)) return 0;
            return (Tier == 0 ? 0.35 : Tier == 2 ? -0.18 : Tier == 3 ? -0.32 : 0)
                + CueGap(map) + GenreGap(map);
        }

        /// <summary>
        /// True only when the plan's source is "school".
        /// </summary>
        static bool School(SongMap map)
            => map.plan != null && map.plan.source == "school";

        /// <summary>
        /// The cue's "gap" number is clamped to -0.5 to 0.6, so a cue of 1.0 yields 0.6.
        /// </summary>
        static double CueGap(SongMap map)
            => Math.Max(-0.5, Math.Min(0.6, CueNum(map, "gap")));

        /// <summary>
        /// True only when the cue text contains the key followed by a colon and true. Unlike
        /// CueNum, nothing is cached.
        /// </summary>
        public static bool CueFlag(SongMap map, string key)
        {
            try
            {
                string src = CueSource?.Invoke(map.levelId ?? Slug(map.title));
                return src != null && Regex.IsMatch(src, "\"" + key + "\"\\s*:\\s*true");
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Reads a key's number from the cue text once per map, then serves it from cueNumCache.
        /// Example: "lift": -0.25 yields -0.25. A missing key, a missing source or an exception
        /// yields 0.
        /// </summary>
        static double CueNum(SongMap map, string key)
        {
            Dictionary<string, double> cache = cueNumCache.GetOrCreateValue(map);
            double cached;
            if (cache.TryGetValue(key, out cached)) return cached;
            double value = 0;
            try
            {
                string src = CueSource?.Invoke(map.levelId ?? Slug(map.title));
                // The pattern accepts an optional minus, digits and an optional decimal point, so
                // ".5" and "-2" both match.
                Match m = src == null ? null : Regex.Match(src, "\"" + key + "\"\\s*:\\s*(-?[0-9]*\\.?[0-9]+)");
                if (m != null && m.Success)
                    value = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            }
            catch (Exception) { }
            cache[key] = value;
            return value;
        }

        /// <summary>Auto-planned sections longer than 16 bars are cut in two
        /// on an 8-bar line (intro and outro excepted).</summary>
        public static void SplitLongSections(SongMap map)
        {
            // MusicShape.Apply runs first, and only auto-planned maps with sections are split.
            MusicShape.Apply(map);
            if (map.plan == null || map.plan.source != "auto" || map.sections == null) return;
            var list = new List<SectionData>(map.sections);
            bool split = false;
            for (int i = 0; i < list.Count; i++)
            {
                SectionData sec = list[i];
                int len = sec.endBar - sec.startBar;
                // Sections of 16 bars or fewer, and any intro or outro, stay whole.
                if (len <= 16 || sec.style == "outro" || sec.style == "intro") continue;
                // The cut lands on a multiple of 8 bars from the start, near the middle. Examples:
                // 24 bars give (12+4)/8*8 = 16, a 16 + 8 split; 20 bars give 8, an 8 + 12 split.
                int cut = sec.startBar + (len / 2 + 4) / 8 * 8;
                // Both halves must be at least 8 bars long; a 17-bar section splits 8 + 9.
                if (cut - sec.startBar < 8 || sec.endBar - cut < 8) continue;
                // The second half copies style, tier and energy but has an empty pattern, so auto
                // plans roll a menu pattern for it.
                var second = new SectionData
                {
                    name = sec.name + " II",
                    startBar = cut,
                    endBar = sec.endBar,
                    style = sec.style,
                    pattern = "",
                    tier = sec.tier,
                    energy = sec.energy
                };
                sec.endBar = cut;
                list.Insert(i + 1, second);
                split = true;
                // Steps back so the loop revisits the shortened first half. Pieces are split until
                // none can be split further, which makes a second call find nothing more to do.
                i--;
            }
            if (split) map.sections = list.ToArray();
        }

        /// <summary>Pattern per section: authored patterns, or a roll from
        /// the menus for auto plans and remixes. The first hot run shares
        /// one non-swoop pattern, and one later hot section gets the
        /// swoop.</summary>
        public static string[] SectionPatterns(SongMap map)
        {
            // Splitting first keeps the pattern array the same length as the final section list.
            SplitLongSections(map);
            LevelPlan plan = LevelPlan.For(map);
            bool remixed = map.patternSalt != 0;
            // Auto picking applies when the map is being remixed (a non-zero salt) or its plan is
            // an auto plan read from the map.
            bool auto = remixed || plan.FromMap && map.plan != null && map.plan.source == "auto";
            // FNV-1a hash of the title (32-bit offset basis and prime), with the remix salt mixed
            // in. The same title and salt always give the same pattern roll.
            uint hash = 2166136261u;
            string title = map.title ?? "";
            foreach (char ch in title)
            {
                hash ^= ch;
                hash *= 16777619u;
            }
            hash ^= unchecked((uint)(map.patternSalt * -1640531535));
            // Masks off the sign bit so the seed is non-negative.
            var rng = new Random((int)hash & int.MaxValue);
            string prev = "";
            var patterns = new string[map.sections.Length];
            string genre = auto ? GenreOf(map) : "";
            for (int i = 0; i < map.sections.Length; i++)
            {
                SectionData sec = map.sections[i];
                // A remix ignores authored patterns so every section is rolled again.
                string pat = remixed ? "" : sec.pattern;
                string[] menu;
                if (string.IsNullOrEmpty(pat) && auto && MenuFor(genre, sec.style, out menu))
                {
                    // Rolls one entry. If it repeats the previous section's pick, the next entry
                    // is used instead. Example: menu {rings3, rings_build2} with rings3 before
                    // turns a rolled rings3 into rings_build2.
                    pat = menu[rng.Next(menu.Length)];
                    if (pat == prev && menu.Length > 1)
                        pat = menu[(Array.IndexOf(menu, pat) + 1) % menu.Length];
                }
                patterns[i] = pat ?? "";
                prev = patterns[i];
            }
            // Hand-made plans keep their authored patterns exactly.
            if (!auto) return patterns;

            // Calm songs swap intense patterns for gentler ones: breakdowns get rings, other
            // sections alternate wave (even index) and pillars (odd index).
            if (MusicShape.IsCalm(map))
            {
                for (int i = 0; i < patterns.Length; i++)
                {
                    if (patterns[i] == "sawfield" || patterns[i] == "spikes" || patterns[i] == "swoop"
                        || patterns[i] == "kick" || patterns[i] == "slalom")
                        patterns[i] = map.sections[i].style == "breakdown" ? "rings" : i % 2 == 0 ? "wave" : "pillars";
                }
                return patterns;
            }

            // Finds the first run of consecutive hot sections, excluding the first and last
            // section, as PortalPieces and Direct do.
            int firstHot = -1;
            for (int i = 1; i < map.sections.Length - 1; i++)
            {
                if (IsHot(map.sections[i].style)) { firstHot = i; break; }
            }
            int lastHot = firstHot;
            while (lastHot >= 0 && lastHot + 1 < map.sections.Length && IsHot(map.sections[lastHot + 1].style))
                lastHot++;

            // Later sections of the first hot run copy the first one's pattern. A swoop or kick on
            // the first one is replaced by cycling forward through its menu to an entry that is
            // neither. When the pattern is not in the menu, IndexOf gives -1 and the search starts
            // at entry 0.
            for (int i = Math.Max(0, firstHot); firstHot >= 0 && i <= lastHot; i++)
            {
                if (i > firstHot)
                {
                    patterns[i] = patterns[firstHot];
                }
                else if (patterns[i] == "swoop" || patterns[i] == "kick")
                {
                    string[] menu;
                    if (MenuFor(genre, map.sections[i].style, out menu))
                    {
                        int at = Array.IndexOf(menu, patterns[i]);
                        for (int j = 1; j <= menu.Length; j++)
                        {
                            string alt = menu[(at + j) % menu.Length];
                            if (alt != "swoop" && alt != "kick" && (i == firstHot || alt != patterns[i - 1]))
                            {
                                patterns[i] = alt;
                                break;
                            }
                        }
                    }
                }
            }

            // When no section got a swoop, one hot section of at least 6 bars receives it. The
            // first such section outside the first hot run wins at once; otherwise the first one
            // inside the run is kept. Example: intro, drop, drop, bridge, final, outro picks the
            // final.
            if (Array.IndexOf(patterns, "swoop") < 0)
            {
                int pick = -1;
                for (int i = 1; i < map.sections.Length - 1; i++)
                {
                    SectionData sec = map.sections[i];
                    bool inHotRun = firstHot >= 0 && i <= lastHot;
                    if (IsHot(sec.style) && sec.endBar - sec.startBar >= 6 && (!inHotRun || pick < 0))
                    {
                        pick = i;
                        if (!inHotRun) break;
                    }
                }
                if (pick >= 0) patterns[pick] = "swoop";
            }
            return patterns;
        }

        /// <summary>Quiet gaps after loud passages, as (start bar, resume bar)
        /// on a 1/16-bar grid.</summary>
        public static List<(double, double)> Breaths(SongMap map)
        {
            // Empty when energy data is short, the duration is not positive, or the grid is not
            // about 16 samples per bar.
            var list = new List<(double, double)>();
            float[] e = map.energy;
            if (e == null || e.Length < 32 || map.duration <= 0f) return list;
            // Energy samples per bar. Only 12 to 20 are accepted, so one sample is roughly a
            // sixteenth.
            double perBar = e.Length / (map.duration / map.Bar);
            if (perBar < 12 || perBar > 20) return list;
            for (int i = 4; i < e.Length; i++)
            {
                // A breath starts where energy falls below 0.12 right after a sample of at least
                // 0.3, and the four samples before average at least 0.45.
                if (e[i] >= 0.12f || (e[i - 1] + e[i - 2] + e[i - 3] + e[i - 4]) * 0.25f < 0.45f || e[i - 1] < 0.3f) continue;
                int end = i;
                while (end < e.Length && e[end] < 0.12f) end++;
                int back = end;
                // The resume point is the first sample above 0.9 within 6 samples after the quiet
                // run, or the run's end if none.
                for (int j = end; j < Math.Min(e.Length, end + 6); j++)
                {
                    if (e[j] > 0.9f) { back = j; break; }
                }
                // Kept only when the quiet run lasts 5 to 24 samples and ends before the data
                // does. Positions are rounded to 1/16 bar. Example at 16 per bar: i 160, end 168,
                // resume 170 give (10, 10.625).
                if (end - i >= 5 && end < e.Length && end - i <= 24)
                    list.Add((Math.Round(i / perBar * 16) / 16, Math.Round(back / perBar * 16) / 16));
                // Resumes scanning after the quiet run, so runs never overlap.
                i = end;
            }
            return list;
        }

        /// <summary>Musical accents as (bar, end bar, kind): 1 = short stop,
        /// 2 = hit out of quiet, 3 = full breath slow-down.</summary>
        public static List<(double, double, int)> Accents(SongMap map, Level level)
        {
            // Within 0.3 bar of a drop in level.DropBars, so the list must be filled before this
            // runs.
            bool NearDrop(double pos)
            {
                foreach (int drop in level.DropBars)
                    if (Math.Abs(drop - pos) < 0.3) return true;
                return false;
            }
            // True within 0.3 bar of any section start, or of a drop.
            bool NearSection(double pos)
            {
                foreach (SectionData s in map.sections)
                    if (Math.Abs(s.startBar - pos) < 0.3) return true;
                return NearDrop(pos);
            }

            var list = new List<(double, double, int)>();
            float[] e = map.energy;
            if (e == null || e.Length < 32 || map.duration <= 0f) return list;
            double perBar = e.Length / (map.duration / map.Bar);
            if (perBar < 12 || perBar > 20) return list;

            for (int i = 4; i < e.Length; i++)
            {
                // Kind 1: a short stop where energy dips below 0.15 after loud playing, with the
                // same loudness tests Breaths uses.
                if (e[i] >= 0.15f || e[i - 1] < 0.3f || (e[i - 1] + e[i - 2] + e[i - 3] + e[i - 4]) * 0.25f < 0.45f) continue;
                int end = i;
                while (end < e.Length && e[end] < 0.15f) end++;
                // Only dips of 2 to 4 samples, not ending at a drop, count as stops; longer dips
                // are left to breaths.
                if (end - i >= 2 && end - i <= 4 && end < e.Length && !NearDrop(end / perBar))
                    list.Add((i / perBar, end / perBar, 1));
                i = end;
            }

            // Kind 2: a sample above 0.9 after 8 samples averaging under 0.3, away from section
            // starts and drops, and not the end of a stop already listed.
            for (int i = 8; i < e.Length; i++)
            {
                if (e[i] <= 0.9f) continue;
                float sum = 0f;
                for (int j = i - 8; j < i; j++) sum += e[j];
                double bar = i / perBar;
                if (sum / 8f < 0.3f && !NearSection(bar) && !list.Exists(x => Math.Abs(x.Item2 - bar) < 0.2))
                    list.Add((bar, bar, 2));
            }

            // Kind 3 marks each breath segment at full Slow, which is the segment where speed
            // returns after a breath. It replaces any kind-2 hit within 0.2 bar of it.
            for (int i = 1; i < level.Speeds.Count; i++)
            {
                if (level.Speeds[i].Breath && level.Speeds[i].Slow >= 0.99)
                {
                    double bar = map.ToBar(level.Speeds[i].T0);
                    list.RemoveAll(x => x.Item3 == 2 && Math.Abs(x.Item1 - bar) < 0.2);
                    list.Add((bar, bar, 3));
                }
            }
            // Sorted by start bar so Direct meets accents in song order.
            list.Sort((x, y) => x.Item1.CompareTo(y.Item1));
            return list;
        }

        /// <summary>True for hand-made plans and the BIT RUSH songs, which
        /// keep the original generator rules.</summary>
        internal static bool ClassicRisers(SongMap map)
        {
            // Hand-made plans and BIT RUSH titles return true. When this is true, breaths, glides,
            // wires, song lines, set pieces, portal pieces, lift and mirroring are all skipped in
            // BuildOnce.
            if (map.plan == null || map.plan.source != "auto") return true;
            return (map.title ?? "").StartsWith("BIT RUSH");
        }

        /// <summary>
        /// Only the drop and final styles count as hot; groove and bridge do not.
        /// </summary>
        static bool IsHot(string style)
            => style == "drop" || style == "drop2" || style == "final" || style == "final2";

        /// <summary>
        /// Follows the same order as BuildOnce: base style, then pattern, then tier speed. Calm and
        /// riser adjustments are not applied, so a riser here reports its unhalved speed.
        /// </summary>
        public static float SectionSpeed(SongMap map, int i, string pattern)
        {
            SectionData sec = map.sections[i];
            Style st = StyleFor(sec.style);
            if (!string.IsNullOrEmpty(pattern)) st = ApplyPattern(st, pattern);
            if (sec.tier >= 0 && sec.tier <= 3) st.Speed = TierSpeeds[sec.tier];
            return st.Speed;
        }

        /// <summary>
        /// A style not listed, such as "breath", "murmuration" or a genre-only style, gets a
        /// default Style: speed 7.5, gap 3.2, no gate cadence and no kick gates.
        /// </summary>
        static Style StyleFor(string style)
        {
            switch (style)
            {
                case "intro":
                    return new Style { Speed = 8f, GateEvery = 4, Gap = 4.3f, GapEnd = 3.9f, Amp = 1.4f, Waypoint = 16, Onbeat = true };
                case "verse":
                    return new Style { Speed = 8f, GateEvery = 4, GateEveryLate = 2, Gap = 3.8f, Amp = 1.7f, Waypoint = 16, Onbeat = true };
                case "drop":
                    return new Style { Speed = 9.2f, GateEvery = 2, Gap = 3.8f, Amp = 1.6f, Waypoint = 8, Orbs = true, Saws = 0 };
                case "breakdown":
                    return new Style { Speed = 7f, Gap = 3.4f, Amp = 1.6f, Waypoint = 8, Rings = true, Saws = 1, Onbeat = true };
                case "build":
                    return new Style { Speed = 8.6f, GateEvery = 2, Gap = 4f, GapEnd = 3.5f, Amp = 1.7f, Waypoint = 8 };
                case "groove":
                    return new Style { Speed = 9.2f, KickGates = true, Gap = 3.7f, Amp = 1.9f, Waypoint = 8, Orbs = true, Saws = 0 };
                case "drop2":
                    return new Style { Speed = 9.2f, GateEvery = 2, Gap = 3.2f, Amp = 1.8f, Waypoint = 8, Saws = 1 };
                case "bridge":
                    return new Style { Speed = 9.2f, GateEvery = 4, Gap = 3.8f, Amp = 1.8f, Waypoint = 8, Orbs = true, Saws = 0 };
                case "riser":
                    return new Style { Speed = 6f, Gap = 3.2f, Amp = 1.6f, Waypoint = 8, Rings = true };
                case "final":
                    return new Style { Speed = 10.2f, GateEvery = 2, Gap = 3.85f, Amp = 1.8f, Waypoint = 8, Orbs = true, Saws = 1 };
                case "final2":
                    return new Style { Speed = 10.2f, GateEvery = 2, Gap = 3.5f, Amp = 2f, Waypoint = 8, Orbs = true, Saws = 1 };
                case "outro":
                    return new Style { Speed = 8f, GateEvery = 4, Gap = 4.2f, Amp = 1f, Waypoint = 16, Onbeat = true };
                default:
                    return new Style();
            }
        }

        /// <summary>Builds a level, trying 12 seeds with the full plan and
        /// then 8 "safe" seeds without portals until one verifies.</summary>
        public static Level Build(SongMap map, int seed, bool ignorePlanSeed = false, bool remix = false)
        {
            // Splitting up front lets the plan and every attempt see the same sections.
            SplitLongSections(map);
            // The salt is set only for a remix with a non-zero seed, and it forces SectionPatterns
            // to roll every section again.
            map.patternSalt = remix && seed != 0 ? seed : 0;
            if (!ignorePlanSeed)
            {
                int planSeed = LevelPlan.For(map).Seed;
                // A positive plan seed overrides the caller's seed unless ignorePlanSeed is set.
                if (planSeed > 0) seed = planSeed;
            }
            Level level = null;
            // Twelve full attempts, spaced 7919 apart, then eight safe attempts from a separate
            // base without planned portals or swoops. If none verifies, the last safe attempt is
            // returned as it is.
            for (int i = 0; i < 12; i++)
            {
                level = BuildOnce(map, seed + i * 7919, false);
                if (Verify(level)) return level;
            }
            for (int i = 0; i < 8; i++)
            {
                level = BuildOnce(map, seed + 104729 + i * 7919, true);
                if (Verify(level)) return level;
            }
            return level;
        }

        /// <summary>A level passes when the bot survives the whole run, no
        /// gravity flip happens far from the centre, and every checkpoint
        /// can be survived from one bar before it.</summary>
        public static bool Verify(Level level)
        {
            // Plays the whole level with the simulator, clearing its event list after every
            // advance.
            var sim = new RunSim(level);
            sim.Reset(0, int.MaxValue);
            while (sim.Alive && sim.Step < level.EndStep)
            {
                sim.Advance(false);
                sim.Events.Clear();
            }
            if (!sim.Alive) return false;
            // Any gravity flip at a step where the path is more than 1.6 from centre fails the
            // level.
            foreach (int flip in level.FlipSteps)
            {
                if (flip >= 0 && flip < level.PathY.Length && Math.Abs(level.PathY[flip]) > 1.6f) return false;
            }
            int barSteps = Flight.ToStep(level.Map.Bar);
            // Each checkpoint is replayed from one bar before it to one bar after, so a respawn
            // there can be survived.
            foreach (int cp in level.CheckpointSteps)
            {
                sim.Reset(Math.Max(0, cp - barSteps), int.MaxValue);
                while (sim.Alive && sim.Step < cp + barSteps)
                {
                    sim.Advance(false);
                    sim.Events.Clear();
                }
                if (!sim.Alive) return false;
            }
            return true;
        }

        static Level BuildOnce(SongMap map, int seed, bool safe)
        {
            LevelPlan plan = LevelPlan.For(map);
            // Every helper bounded by FinishBar reads this value for the rest of the build.
            FinishBar = plan.FinishBar;
            // Safe builds start without planned flips or mini portals, and calm auto songs drop
            // them too.
            int[,] grav = safe ? new int[0, 2] : plan.Gravity;
            int[,] mini = safe ? new int[0, 2] : plan.Mini;
            if (!ClassicRisers(map) && MusicShape.IsCalm(map))
            {
                grav = new int[0, 2];
                mini = new int[0, 2];
            }
            var portalLog = new List<(string, double, double)>();
            // Portal pieces are added only in full builds of non-classic songs that have sustain
            // data and are not calm.
            if (!safe && !ClassicRisers(map) && map.sustain != null && !MusicShape.IsCalm(map))
                PortalPieces(map, plan, ref grav, ref mini, portalLog);
            // Featherweight replaces every mini row, hatches included, with one opener at bar 1
            // that has no closer, so the bird stays small to the end.
            if (Featherweight && !safe && !ClassicRisers(map))
                mini = new int[,] { { 1, 1 } };

            var swoopSpans = new List<(int, int)>();
            int[] coinBars = plan.CoinBars;
            var level = new Level { Map = map };

            // Appends a speed segment unless both speed and slow match the last one (a zero slow
            // counts as 1). X0 comes from level.XAt, so segments must be added in time order.
            void AddSeg(double t0, double speed, double slow, bool breath)
            {
                SpeedSegment prevSeg = level.Speeds[level.Speeds.Count - 1];
                if (Math.Abs(prevSeg.Speed - speed) < 0.01 && Math.Abs((prevSeg.Slow > 0 ? prevSeg.Slow : 1d) - slow) < 0.01) return;
                level.Speeds.Add(new SpeedSegment { T0 = t0, X0 = level.XAt(t0), Speed = speed, Slow = slow, Breath = breath });
            }

            var rng = new Random(seed);
            double beat = map.Beat;
            double eighth = beat * 0.5;
            // The last recorded step falls 0.05 before the song's duration.
            int lastStep = Flight.ToStep(map.duration - 0.05);
            int sectionCount = map.sections.Length;
            var styles = new Style[sectionCount];
            bool calm = MusicShape.IsCalm(map);
            string[] patterns = SectionPatterns(map);

            for (int si = 0; si < sectionCount; si++)
            {
                SectionData sec = map.sections[si];
                Style st = StyleFor(sec.style);
                if (!string.IsNullOrEmpty(patterns[si])) st = ApplyPattern(st, patterns[si]);
                if (sec.tier >= 0 && sec.tier <= 3) st.Speed = TierSpeeds[sec.tier];
                // Calm songs lose all hazards. Gates come at least every 8 eighths, or every 16 in
                // sections quieter than 0.8 of the song mean. Gaps widen by 0.45 and swing is
                // capped at 1.5.
                if (calm)
                {
                    st.Saws = 0;
                    st.OrbitSaws = 0;
                    st.Swoop = false;
                    st.KickGates = false;
                    st.OneSided = false;
                    st.GateEvery = Math.Max(8, st.GateEvery);
                    st.GateEveryLate = 0;
                    if (SectionLoudness(map, sec) < 0.8 * SongLoudness(map))
                        st.GateEvery = Math.Max(16, st.GateEvery);
                    st.Gap += 0.45f;
                    if (st.GapEnd > 0f) st.GapEnd += 0.45f;
                    st.Amp = Math.Min(st.Amp, 1.5f);
                }
                // A riser in an auto song flies at half the previous section's speed, clamped to
                // 3.6 to 5.1, with Slow 0.5. Example: after 9.2 it flies at 4.6.
                if (sec.style == "riser" && si > 0 && !ClassicRisers(map))
                {
                    st.Slow = 0.5f;
                    st.Speed = Math.Max(3.6f, Math.Min(5.1f, styles[si - 1].Speed * 0.5f));
                }
                styles[si] = st;
                // Back-to-back swoop sections merge into one span, so one enter and one exit
                // portal cover them.
                if (st.Swoop && !safe)
                {
                    if (swoopSpans.Count > 0 && swoopSpans[swoopSpans.Count - 1].Item2 == sec.startBar)
                        swoopSpans[swoopSpans.Count - 1] = (swoopSpans[swoopSpans.Count - 1].Item1, sec.endBar);
                    else
                        swoopSpans.Add((sec.startBar, sec.endBar));
                }
                else if (st.Swoop)
                {
                    // Safe builds turn a swoop into plain gates every 4 eighths. Style is a class,
                    // so this changes the object already stored in styles.
                    st.Swoop = false;
                    st.GateEvery = 4;
                }
            }

            // Builds that lead into a drop become thermals; a riser between
            // them holds high.
            var thermalSpans = new List<(int, int)>();
            var dropLandings = new List<int>();
            // A build of at least 2 bars that leads into a hot section, directly or through one
            // riser, becomes a thermal climb with every other feature cleared. The first thermal
            // has no gates; later ones have gates every 4 eighths whose gap widens by 0.4 by the
            // end.
            if (!ClassicRisers(map))
            {
                bool first = true;
                for (int si = 1; si + 1 < sectionCount; si++)
                {
                    SectionData sec = map.sections[si];
                    if (sec.style != "build" || sec.endBar - sec.startBar < 2 || styles[si].Swoop) continue;
                    int next = si + 1;
                    bool riser = map.sections[next].style == "riser";
                    if (riser) next++;
                    if (next >= sectionCount || !IsHot(map.sections[next].style)) continue;
                    Style st = styles[si];
                    st.Thermal = true;
                    st.FirstThermal = first;
                    st.Accel = false;
                    st.Orbs = false;
                    st.Rings = false;
                    st.KickGates = false;
                    st.Weave = false;
                    st.Wave = 0;
                    st.Slide = false;
                    st.Saws = 0;
                    st.OrbitSaws = 0;
                    st.OneSided = false;
                    st.GateEvery = first ? 0 : 4;
                    st.GateEveryLate = 0;
                    if (!first) st.GapEnd = st.Gap + 0.4f;
                    first = false;
                    // The riser after a thermal holds high without rings, and the thermal span is
                    // stretched to the riser's end.
                    if (riser)
                    {
                        styles[si + 1].HoldHigh = true;
                        styles[si + 1].Rings = false;
                    }
                    thermalSpans.Add((sec.startBar, riser ? map.sections[si + 1].endBar : sec.endBar));
                    // The first bar of the hot section becomes a stoop zone below.
                    dropLandings.Add(map.sections[next].startBar);
                }
            }

            // Drum weights for tap costs.
            if (!ClassicRisers(map))
            {
                for (int si = 0; si < sectionCount; si++)
                {
                    SectionData sec = map.sections[si];
                    int from = sec.startBar * 16;
                    int to = Math.Min(sec.endBar * 16, map.kick.Length);
                    int kicks = 0;
                    int snares = 0;
                    for (int k16 = from; k16 < to; k16 += 2)
                    {
                        if (map.Kick16(k16) > 0.45f) kicks++;
                        if (map.Snare16(k16) > 0.45f) snares++;
                    }
                    Style st = styles[si];
                    if (IsHot(sec.style))
                    {
                        st.WKick = 3.5;
                        st.WSnare = 0.5;
                    }
                    else if ((sec.style == "groove" || sec.style == "verse" || sec.style == "bridge")
                        && snares > kicks * 1.3 && snares >= (to - from) / 16)
                    {
                        st.WKick = 0.6;
                        st.WSnare = 1.6;
                    }
                }
            }

            // Portal pairs overlapping a swoop or thermal are removed, because those spans steer
            // the bird themselves.
            grav = WithoutSpans(grav, swoopSpans, true);
            mini = WithoutSpans(mini, swoopSpans, false);
            grav = WithoutSpans(grav, thermalSpans, true);
            mini = WithoutSpans(mini, thermalSpans, false);

            // The first segment starts at time -100 so any time before section 1 uses the first
            // style's speed.
            level.Speeds.Add(new SpeedSegment { T0 = -100d, X0 = -100f * styles[0].Speed, Speed = styles[0].Speed });
            var breaths = ClassicRisers(map) ? new List<(double, double)>() : Breaths(map);
            int bi = 0;
            // At each section boundary, breaths that start before it are handled first. Each adds
            // a half-speed segment (at least 3.6, slow 0.5) and a return segment at its resume
            // time, capped at the boundary. Then the next section's segment follows. The pass for
            // si equal to sectionCount handles breaths in the last section.
            for (int si = 1; si <= sectionCount; si++)
            {
                double start = si < sectionCount ? map.BarTime(map.sections[si].startBar) : double.MaxValue;
                Style prevStyle = styles[si - 1];
                for (; bi < breaths.Count && map.BarTime(breaths[bi].Item1) < start; bi++)
                {
                    double t0 = map.BarTime(breaths[bi].Item1);
                    double t1 = Math.Min(map.BarTime(breaths[bi].Item2), start);
                    // Skipped when the section is already slowed (a riser) or the breath lasts 0.2
                    // or less.
                    if (prevStyle.Slow <= 0f && t1 > t0 + 0.2)
                    {
                        AddSeg(t0, Math.Max(3.6, prevStyle.Speed * 0.5), 0.5, true);
                        AddSeg(t1, prevStyle.Speed, 1d, true);
                    }
                }
                if (si == sectionCount) break;
                AddSeg(start, styles[si].Speed, styles[si].Slow > 0f ? styles[si].Slow : 1d, false);
            }

            var portalSteps = new List<int>();
            var gravSteps = new List<int>();
            // Per-step event arrays, two longer than lastStep so every recorded step can be
            // indexed.
            var events = new Events(lastStep + 2) { Beat = beat };
            // Swoop entry is marked 1 and exit 2. An exit is written only when the span ends by
            // the finish bar; otherwise the bird swoops to the end.
            foreach (var span in swoopSpans)
            {
                int enter = level.StepAtBar(span.Item1);
                int exit = level.StepAtBar(Math.Min(span.Item2, FinishBar));
                if (enter >= 0 && enter < events.Swoop.Length)
                {
                    events.Swoop[enter] = 1;
                    portalSteps.Add(enter);
                }
                if (exit > enter && exit < events.Swoop.Length && span.Item2 <= FinishBar)
                {
                    events.Swoop[exit] = 2;
                    portalSteps.Add(exit);
                }
            }
            for (int i = 0; i < grav.GetLength(0); i++)
            {
                int at = level.StepAtBar(grav[i, 0]);
                events.Grav[at] = (sbyte)grav[i, 1];
                portalSteps.Add(at);
                gravSteps.Add(at);
                level.FlipSteps.Add(at);
            }
            for (int i = 0; i < mini.GetLength(0); i++)
            {
                int at = level.StepAtBar(mini[i, 0]);
                // The plan's 1 (on) becomes event 2 and its 0 (off) becomes event 1, leaving 0 to
                // mean "no event".
                events.Mini[at] = (sbyte)(mini[i, 1] == 1 ? 2 : 1);
                portalSteps.Add(at);
            }
            // Each speed change also counts as a portal for spacing, and records the gravity scale
            // and slow factor for ApplyEvents.
            for (int i = 1; i < level.Speeds.Count; i++)
            {
                int at = Flight.ToStep(level.Speeds[i].T0);
                portalSteps.Add(at);
                if (at >= 0 && at < events.G.Length)
                {
                    events.G[at] = Flight.GFor(level.Speeds[i].Speed, beat, level.Speeds[i].Slow);
                    events.K[at] = level.Speeds[i].Slow;
                }
            }

            // Zone bits can combine; FillZone ORs each one in.
            level.Zone = new byte[lastStep + 2];
            for (int si = 0; si < sectionCount; si++)
            {
                if (styles[si].Thermal)
                    FillZone(level, map.BarTime(map.sections[si].startBar), map.BarTime(map.sections[si].endBar), Flight.ZoneThermal);
            }
            foreach (int landing in dropLandings)
                FillZone(level, map.BarTime(landing), map.BarTime(landing + 1), Flight.ZoneStoop);
            foreach (var span in GlideSpans(map, styles))
                FillZone(level, map.BarTime(span.Item1), map.BarTime(span.Item2), Flight.ZoneGlide);

            // One decision per eighth note.
            var decisions = new List<int>();
            // One decision per eighth from map.offset to the song's end. Decision k is treated as
            // falling in bar k/8 everywhere below.
            for (int i = 0; ; i++)
            {
                double t = map.offset + i * eighth;
                if (t > map.duration) break;
                decisions.Add(Flight.ToStep(t));
            }
            int count = decisions.Count;
            var target = new double[count];
            var stair = new bool[count];
            // BuildTargets lays out the base heights, then SongLines overwrites melodic stretches
            // in place.
            BuildTargets(map, styles, rng, target, stair, eighth, grav, mini, portalSteps, decisions);
            var songLines = SongLines(map, styles, target, stair, grav, mini);
            // Mirroring comes after the song lines, so they flip as well.
            if (Mirror && !ClassicRisers(map))
            {
                for (int i = 0; i < target.Length; i++) target[i] = -target[i];
            }
            // The cue's "lift" shifts every target by -1 to 1.2, and the results stay within ±2.6.
            double lift = ClassicRisers(map) ? 0 : Math.Max(-1d, Math.Min(1.2, CueNum(map, "lift")));
            if (lift != 0)
            {
                for (int i = 0; i < target.Length; i++)
                    target[i] = Math.Max(-2.6, Math.Min(2.6, target[i] + lift));
            }

            // Replaced on every build, so a wire rest from an earlier attempt cannot leak into
            // this one.
            restK = new bool[count];
            var wires = WireSpans(map, styles, plan.DropBars, grav, mini);
            if (wires.Count > 0)
            {
                level.WireY = new float[lastStep + 2];
                for (int i = 0; i < level.WireY.Length; i++) level.WireY[i] = float.NaN;
                foreach (var span in wires)
                {
                    // Wire spans are in bars, converted to decisions with 8 per bar. Rests are
                    // marked from one decision before the span. The wire sits 1 below the lowest
                    // target there, clamped to -2.6 to 0.8, and targets sit 0.4 above it. Example:
                    // a lowest target of -0.5 gives a wire at -1.5 and targets at -1.1.
                    int k0 = (int)Math.Floor(span.Item1 * 8);
                    int k1 = Math.Min(count, (int)Math.Ceiling(span.Item2 * 8));
                    double low = double.MaxValue;
                    for (int k = Math.Max(0, k0 - 1); k < k1; k++)
                    {
                        low = Math.Min(low, target[k]);
                        restK[k] = true;
                    }
                    float wireY = (float)Math.Max(-2.6, Math.Min(0.8, low - 1));
                    for (int k = k0; k < k1; k++) target[k] = wireY + 0.4;
                    // WireY stays NaN outside wires. PlaceGates and WireAt rely on NaN meaning no
                    // wire.
                    int from = level.StepAtBar(span.Item1);
                    int to = Math.Min(level.WireY.Length, level.StepAtBar(span.Item2));
                    for (int s = Math.Max(0, from); s < to; s++) level.WireY[s] = wireY;
                }
            }

            var styleAt = new Style[count];
            for (int k = 0; k < count; k++)
                styleAt[k] = styles[map.SectionIndexAtBar(k / 8d)];

            level.PathY = new float[lastStep + 2];
            level.PathVy = new float[lastStep + 2];
            level.PathFlags = new byte[lastStep + 2];
            level.PathG = new float[lastStep + 2];
            // Starts at 0.3, matching the first target key in BuildTargets.
            var bird = new Bird { Y = 0.3, Vy = 0d, Grav = 1, Mini = false, G = Flight.GFor(styles[0].Speed, beat) };
            int step = 0;
            int lastRing = -100;
            var orbs = new List<Ent>();
            var rings = new List<Ent>();
            var taps = new Dictionary<int, int>();

            // Candidates: 0 = glide, 1 = tap, 2 = orb boost, 3 = ring boost.
            for (int k = 0; k < count && step <= lastStep; step++, k++)
            {
                AdvanceRecord(level, ref bird, ref step, decisions[k], events);
                if (step > lastStep) break;
                ApplyEvents(ref bird, step, events);
                Style st = styleAt[k];
                // An orb stair marked by BuildTargets forces the orb boost, unless the bird is
                // small or past the finish.
                bool orbHere = stair[k] && !bird.Mini && k / 8 < FinishBar;
                // A ring is offered on eighth 4 of a bar, at least 8 decisions after the last
                // ring, while not hanging. It must be clear of portals within a beat of now and
                // within 1.5 beats of one beat ahead.
                bool ringHere = st.Rings && k % 8 == 4 && k - lastRing >= 8 && bird.Hang == 0 && k / 8 < FinishBar
                    && !PortalWithin(portalSteps, step, Flight.ToStep(beat))
                    && !PortalWithin(portalSteps, step + Flight.ToStep(beat), Flight.ToStep(beat * 1.5));
                int best = 0;
                double bestCost = double.MaxValue;
                for (int cand = 0; cand < 4; cand++)
                {
                    if (cand == 2 && !orbHere) continue;
                    if (orbHere && cand != 2) continue;
                    // When a ring is offered and the bird is low for its gravity (Y times Grav
                    // below 0.3), the ring is the only choice.
                    if (ringHere && bird.Y * bird.Grav < 0.3 && cand != 3) continue;
                    if (cand == 3 && !ringHere) continue;
                    // During a swoop only glide and tap (release and hold) are considered.
                    if (bird.SwoopV > 0 && cand > 1) continue;
                    double cost = bird.SwoopV > 0
                        ? SwoopCost(map, k, bird.Held, cand == 1)
                        : ActionCost(map, st, k, cand, bird.Mini);
                    Bird trial = bird;
                    ApplyAction(ref trial, cand, beat);
                    int nextStep = k + 1 < count ? decisions[k + 1] : lastStep;
                    // Cost is the action cost plus the best cost over the next Horizon decisions,
                    // plus up to 0.05 of seeded jitter to break ties.
                    cost += SimulateCost(level, trial, step, nextStep, decisions, k + 1, target, styleAt, map, beat, events, Horizon);
                    cost += rng.NextDouble() * 0.05;
                    if (cost < bestCost)
                    {
                        bestCost = cost;
                        best = cand;
                    }
                }

                float x = (float)level.XAtStep(step);
                // In a swoop a tap is logged only when the hold changes, and such taps never enter
                // TapSteps.
                if (bird.SwoopV > 0)
                {
                    if ((best == 1) != bird.Held) taps[step] = 1;
                }
                else if (best == 1 || best == 2)
                {
                    // Taps and orb boosts go into TapSteps. In taps, 1 marks a plain tap and 2 an
                    // orb.
                    level.TapSteps.Add(step);
                    taps[step] = best;
                }
                if (best == 2)
                {
                    var orb = new Ent { Kind = EntKind.Orb, Step = step, X = x, Y = (float)bird.Y, A = 0.62f, Planned = true };
                    orbs.Add(orb);
                    level.Ents.Add(orb);
                }
                else if (best == 3)
                {
                    var ring = new Ent { Kind = EntKind.Ring, Step = step, X = x, Y = (float)bird.Y, A = 0.7f, Planned = true, Tag = bird.Grav };
                    rings.Add(ring);
                    level.Ents.Add(ring);
                    lastRing = k;
                }
                // The decision step records the state before the chosen action. The action, flags,
                // glide planning and integration follow in the same order AdvanceRecord uses.
                level.PathY[step] = (float)bird.Y;
                level.PathVy[step] = (float)bird.Vy;
                ApplyAction(ref bird, best, beat);
                RecordFlags(level, step, bird);
                byte zone = level.ZoneAt(step);
                Flight.PlanGlide(ref bird, zone);
                Flight.Integrate(ref bird, zone, level.WireAt(step));
            }
            // Records the steps after the last decision through lastStep.
            AdvanceRecord(level, ref bird, ref step, lastStep + 1, events);

            level.ControlStep = 0;
            level.FinishStep = level.StepAtBar(FinishBar);
            level.EndStep = lastStep;

            for (int s = 0; s < events.Grav.Length; s++)
            {
                if (events.Grav[s] != 0)
                    level.Ents.Add(new Ent { Kind = EntKind.GravityPortal, Step = s, X = (float)level.XAtStep(s), Y = 0f, A = events.Grav[s] });
                if (events.Mini[s] != 0)
                    level.Ents.Add(new Ent { Kind = EntKind.SizePortal, Step = s, X = (float)level.XAtStep(s), Y = 0f, A = events.Mini[s] == 2 ? 1 : 0 });
            }
            for (int s = 0; s < events.Swoop.Length; s++)
            {
                if (events.Swoop[s] != 0)
                    level.Ents.Add(new Ent { Kind = EntKind.SwoopPortal, Step = s, X = (float)level.XAtStep(s), Y = 0f, A = events.Swoop[s] == 1 ? 1 : 0 });
            }
            for (int i = 1; i < level.Speeds.Count; i++)
            {
                int at = Flight.ToStep(level.Speeds[i].T0);
                double segSpeed = level.Speeds[i].Speed;
                // Speed band: -1 for breath segments, otherwise 0 below 7.5, 1 below 8.6, 2 below
                // 9.7, else 3. Example: 9.2 is band 2. Tag +1 marks a speed-up and -1 a slow-down.
                int band = level.Speeds[i].Breath ? -1 : segSpeed < 7.5 ? 0 : segSpeed < 8.6 ? 1 : segSpeed < 9.7 ? 2 : 3;
                level.Ents.Add(new Ent
                {
                    Kind = EntKind.SpeedPortal,
                    Step = at,
                    X = (float)level.XAtStep(at),
                    Y = 0f,
                    A = (float)segSpeed,
                    B = band,
                    Tag = segSpeed > level.Speeds[i - 1].Speed ? 1 : -1,
                    Amp = (float)(level.Speeds[i].Slow > 0 ? level.Speeds[i].Slow : 1d)
                });
            }

            // The drop bars go in first: Direct's accents read them.
            foreach (int drop in plan.DropBars)
                level.DropBars.Add(drop);
            // After Direct, any eighth inside a song line that no piece claimed becomes
            // piece-driven, with a gate on eighths 2 and 6 of each bar and 0.4 extra gap.
            PiecePlan pieces = Direct(map, styles, decisions.Count, plan.DropBars, level);
            foreach (var line in songLines)
            {
                for (int k = (int)(line.Item1 * 8); k < (int)(line.Item2 * 8) && k < pieces.Mode.Length; k++)
                {
                    if (pieces.Mode[k] == 0)
                    {
                        pieces.Mode[k] = 1;
                        pieces.GateAt[k] = k % 4 == 2;
                        pieces.GapAdd[k] = 0.4f;
                    }
                }
            }
            // Piece spans are stored in bars by dividing decisions by 8.
            foreach (var chosen in pieces.Chosen)
                level.Pieces.Add((chosen.Item1, chosen.Item2 / 8d, chosen.Item3 / 8d));
            foreach (var line in songLines)
                level.Pieces.Add(("song_line", line.Item1, line.Item2));
            foreach (var piece in portalLog)
                level.Pieces.Add(piece);

            // Ring walls may tighten gates PlaceGates made, and shelves are appended after
            // AddRingWalls has sorted the list.
            List<Ent> gates = PlaceGates(level, map, styles, rng, decisions, portalSteps, gravSteps, orbs, eighth, pieces);
            AddRingWalls(level, map, rings, gates);
            AddGlideShelves(level, map, gates);
            level.Ents.AddRange(gates);
            level.GateCount = gates.Count;

            // Coins, each guarded by one saw where it fits.
            var saws = new List<Ent>();
            var coins = new List<Ent>();
            for (int ci = 0; ci < coinBars.Length; ci++)
            {
                // A coin goes 20 steps past eighth 5 of its bar, or 30 steps further when a gate
                // is within one gate width in x.
                int k = coinBars[ci] * 8 + 5;
                if (k >= count) continue;
                int at = decisions[k] + 20;
                float x = (float)level.XAtStep(at);
                float y = level.PathY[at];
                if (NearGate(gates, x, GateWidth))
                {
                    at += 30;
                    x = (float)level.XAtStep(at);
                    y = level.PathY[at];
                }
                var coin = new Ent { Kind = EntKind.Coin, Step = at, X = x, Y = y, A = 0.42f, Tag = ci };
                coins.Add(coin);
                level.Ents.Add(coin);
                // Up to six tries for a guarding saw, alternating sides. The first try is on the
                // side toward centre, and each try moves 0.1 further out. The saw must stay within
                // ±4.6, clear of the path and gates.
                for (int tries = 0; tries < 6; tries++)
                {
                    float side = (tries % 2 == 0 ? 1f : -1f) * (y > 0f ? -1f : 1f);
                    float r = 0.5f;
                    float sawY = y + side * (float)(Flight.Radius(false) + r + 1.3 + tries * 0.1);
                    var saw = new Ent { Kind = EntKind.Saw, Step = at, X = x, Y = sawY, A = r, Tag = rng.Next(2) == 0 ? 1 : -1 };
                    if (Math.Abs(sawY) < 4.6f && SawClear(level, saw, 0.7f) && !NearGate(gates, x, r + 0.45f + 0.2f))
                    {
                        saws.Add(saw);
                        level.Ents.Add(saw);
                        break;
                    }
                }
            }
            level.CoinCount = coins.Count;

            // Orbiting saws.
            for (int bar = 1; bar < FinishBar; bar++)
            {
                Style st = styles[map.SectionIndexAtBar(bar)];
                if (st.OrbitSaws <= 0) continue;
                for (int placed = 0, tries = 0; tries < 30 && placed < st.OrbitSaws; tries++)
                {
                    int k = bar * 8 + rng.Next(8);
                    if (k >= count) break;
                    int at = decisions[k];
                    if (at < 0 || at > lastStep || PortalWithin(portalSteps, at, 90) || (level.PathFlags[at] & 1) != 0) continue;
                    float x = (float)level.XAtStep(at);
                    float r = 0.42f;
                    // Orbit radius 0.7 to 1.2. When the path is beyond ±1.2, the saw sits on the
                    // side toward centre, otherwise on a random side.
                    float orbit = (float)(0.7 + rng.NextDouble() * 0.5);
                    if (NearGate(gates, x, r + orbit + 0.45f + 0.4f)) continue;
                    float pathY = level.PathY[at];
                    float side = Math.Abs(pathY) > 1.2f ? -Math.Sign(pathY) : rng.Next(2) == 0 ? 1f : -1f;
                    float y = pathY + side * (float)(Flight.Radius(false) + r + orbit + 1d + rng.NextDouble() * 0.5);
                    if (Math.Abs(y) + orbit > 4.2f) continue;
                    var saw = new Ent { Kind = EntKind.Saw, Step = at, X = x, Y = y, A = r, Tag = rng.Next(2) == 0 ? 1 : -1, Amp = orbit, Period = (float)(map.Beat * 2d) };
                    // A temporary saw whose radius spans the whole orbit is used only for the path
                    // clearance test and is never added.
                    var sweep = new Ent { Kind = EntKind.Saw, Step = at, X = x, Y = y, A = r + orbit };
                    if (SawClear(level, sweep, 0.9f) && !TooClose(saws, x, y, r + orbit + 1.4f) && !TooClose(coins, x, y, r + orbit + 0.6f))
                    {
                        saws.Add(saw);
                        level.Ents.Add(saw);
                        placed++;
                    }
                }
            }

            // Standing saws.
            for (int bar = 1; bar < FinishBar; bar++)
            {
                Style st = styles[map.SectionIndexAtBar(bar)];
                if (st.Saws <= 0) continue;
                for (int placed = 0, tries = 0; tries < 24 && placed < st.Saws; tries++)
                {
                    int k = bar * 8 + rng.Next(8);
                    if (k >= count) break;
                    int at = decisions[k] + rng.Next(-20, 20);
                    if (at < 0 || at > lastStep) continue;
                    float x = (float)level.XAtStep(at);
                    float r = (float)(0.45 + rng.NextDouble() * 0.25);
                    if (NearGate(gates, x, r + 0.45f + 0.35f) || PortalWithin(portalSteps, at, 70) || (level.PathFlags[at] & 1) != 0) continue;
                    bool afterFlip = false;
                    foreach (int flip in gravSteps)
                        if (at >= flip && at <= flip + Flight.ToStep(beat * 4d)) afterFlip = true;
                    if (afterFlip) continue;
                    float pathY = level.PathY[at];
                    float side = rng.Next(2) == 0 ? 1f : -1f;
                    // Near the edges (beyond ±1.5) the saw goes on the side toward centre, so it
                    // stays on screen.
                    if (Math.Abs(pathY) > 1.5f) side = -Math.Sign(pathY);
                    float y = pathY + side * (float)(Flight.Radius((level.PathFlags[at] & 2) != 0) + r + 1.25 + rng.NextDouble() * 0.7);
                    if (Math.Abs(y) > 4.6f) continue;
                    var saw = new Ent { Kind = EntKind.Saw, Step = at, X = x, Y = y, A = r, Tag = rng.Next(2) == 0 ? 1 : -1 };
                    if (SawClear(level, saw, 1.05f) && !TooClose(saws, x, y, r + 1.1f) && !TooClose(orbs, x, y, r + 0.9f)
                        && !TooClose(rings, x, y, r + 1f) && !TooClose(coins, x, y, r + 0.5f))
                    {
                        saws.Add(saw);
                        level.Ents.Add(saw);
                        placed++;
                    }
                }
            }

            // Notes on planned taps.
            int notes = 0;
            // Notes mark plain taps only, not orbs, between control and finish. While small, a tap
            // is used only within 0.1 beat of a whole beat.
            foreach (var tap in taps)
            {
                if (tap.Value != 1) continue;
                int at = tap.Key;
                if (at < level.ControlStep || at >= level.FinishStep) continue;
                bool small = (level.PathFlags[at] & 2) != 0;
                double beatPos = map.ToBeat(Flight.ToTime(at));
                if (small && Math.Abs(beatPos - Math.Round(beatPos)) > 0.1) continue;
                float x = (float)level.XAtStep(at);
                float y = level.PathY[at];
                if (!TooClose(orbs, x, y, 1f) && !TooClose(rings, x, y, 1f) && !TooClose(coins, x, y, 0.9f) && !TooClose(saws, x, y, 1f))
                {
                    level.Ents.Add(new Ent { Kind = EntKind.Note, Step = at, X = x, Y = y, A = 0.3f });
                    notes++;
                }
            }
            level.NoteCount = notes;

            // Checkpoints every 4 bars, kept clear of portals and swoops.
            for (int bar = 6; bar < FinishBar; bar += 4)
            {
                int at = level.StepAtBar(bar);
                foreach (int portal in portalSteps)
                {
                    if (at >= portal && at - portal < Flight.ToStep(beat * 6d))
                        at = portal + Flight.ToStep(beat * 6d);
                }
                if (at < level.FinishStep && !level.SwoopAt(at) && !level.SwoopAt(at + Flight.ToStep(beat * 2d)))
                {
                    int ti = level.TapLowerBound(at);
                    if (ti < level.TapSteps.Count && level.TapSteps[ti] - at < Flight.ToStep(map.Bar))
                        at = level.TapSteps[ti];
                    level.CheckpointSteps.Add(at);
                    level.Ents.Add(new Ent { Kind = EntKind.Checkpoint, Step = at, X = (float)level.XAtStep(at), Y = level.PathY[at], A = 0.3f });
                }
            }
            // Bolts come after the checkpoints, which they keep clear of.
            PlaceBolts(level, map, styles, decisions, portalSteps);

            level.Ents.Add(new Ent { Kind = EntKind.Finish, Step = level.FinishStep, X = (float)level.XAtStep(level.FinishStep) });
            // Calm songs and calm worlds lose every saw, coin guards included.
            if (MusicShape.IsCalm(map) || map.levelId != null && CalmWorld != null && CalmWorld(map.levelId))
                level.Ents.RemoveAll(ent => ent.Kind == EntKind.Saw);
            // Entities are ordered by step, then kind, and Index records each final position.
            level.Ents.Sort((l, r) => l.Step != r.Step ? l.Step.CompareTo(r.Step) : l.Kind.CompareTo(r.Kind));
            for (int i = 0; i < level.Ents.Count; i++)
                level.Ents[i].Index = i;
            return level;
        }

        /// <summary>Target height per decision: key points per section
        /// (thermal climbs, ring dips, orb stairs, swoops, waves, weaves or
        /// random hops), smoothstep between them, eased to zero around
        /// gravity flips.</summary>
        static void BuildTargets(SongMap map, Style[] styles, Random rng, double[] target, bool[] stair, double eighth, int[,] gravity, int[,] mini, List<int> portals, List<int> decisions)
        {
            // The last mini row at or before the bar decides, so the rows must be sorted by bar.
            bool MiniAtBar(int bar)
            {
                bool on = false;
                for (int r = 0; r < mini.GetLength(0); r++)
                    if (mini[r, 0] <= bar) on = mini[r, 1] == 1;
                return on;
            }
            int GravAtBar(int bar)
            {
                int dir = 1;
                for (int r = 0; r < gravity.GetLength(0); r++)
                    if (gravity[r, 0] <= bar) dir = gravity[r, 1];
                return dir;
            }

            bool firstStair = true;
            int count = target.Length;
            // Key points pair a decision index with a target height. Each new key has a larger
            // index than the last, which the interpolation below relies on.
            var keyK = new List<int> { 0 };
            var keyY = new List<double> { 0.3 };
            double last = 0.3;

            for (int si = 0; si < map.sections.Length; si++)
            {
                Style st = styles[si];
                int k0 = map.sections[si].startBar * 8;
                int k1 = Math.Min(map.sections[si].endBar * 8, count - 1);
                // Key spacing in eighths comes from Waypoint, at least 2.
                int stride = Math.Max(2, st.Waypoint);
                // Thermals get keys every 4 decisions climbing linearly from -1.3 to 2.0 across
                // the section; high holds sit at 1.9. Both follow the gravity direction. Example:
                // halfway up a thermal the target is 0.35.
                if (st.Thermal || st.HoldHigh)
                {
                    int dir = GravAtBar(k0 / 8);
                    for (int k = k0 + 4; k <= k1; k += 4)
                    {
                        if (k <= keyK[keyK.Count - 1]) continue;
                        double u = (double)(k - k0) / Math.Max(1, k1 - k0);
                        double y = (st.Thermal ? -1.3 + 3.3 * u : 1.9) * dir;
                        keyK.Add(k);
                        keyY.Add(Math.Max(-2.7, Math.Min(2.7, y)));
                        last = y;
                    }
                    continue;
                }

                // The section after a thermal or high hold gets a dive to -1.5 three eighths in.
                if (si > 0 && (styles[si - 1].Thermal || styles[si - 1].HoldHigh) && k0 + 4 <= k1)
                {
                    int dir = GravAtBar(k0 / 8);
                    if (k0 + 3 > keyK[keyK.Count - 1])
                    {
                        keyK.Add(k0 + 3);
                        keyY.Add(-1.5 * dir);
                        last = -1.5 * dir;
                    }
                }
                // Weave turns follow the gate spacing (GateEvery times density), so the path
                // crosses sides between gates.
                if (st.Weave) stride = Math.Max(2, st.GateEvery * GateDensity(map));

                for (int k = k0 + stride; k <= k1; k += stride)
                {
                    if (k <= keyK[keyK.Count - 1]) continue;
                    // Ring sections dip to -1.7 two eighths into each bar, then rise to 0.6 by
                    // eighth 7, around the ring boost offered on eighth 4.
                    if (st.Rings && k % 8 == 0 && k / 8 < FinishBar - 1)
                    {
                        int dir = GravAtBar(k / 8);
                        keyK.Add(k + 2);
                        keyY.Add(-1.7 * dir);
                        keyK.Add(k + 7);
                        keyY.Add(0.6 * dir);
                        last = 0.6 * dir;
                    }
                    else if (st.Orbs && st.Speed < 10f && k / 8 % 2 == 1 && k % 8 == 0 && k + 6 <= k1 && k / 8 < FinishBar - 2
                        && GravAtBar(k / 8) > 0 && GravAtBar(k / 8 + 1) > 0 && !MiniAtBar(k / 8)
                        && k + 4 < decisions.Count && !PortalWithin(portals, decisions[k + 4], Flight.ToStep(map.Beat * 3d)))
                    {
                        stair[k + 4] = true;
                        int dir = GravAtBar(k / 8);
                        // The first stair is 0.6 tall and later ones 1.0. Marking stair at k+4
                        // forces the orb boost there in BuildOnce.
                        double h = firstStair ? 0.6 : 1d;
                        firstStair = false;
                        keyK.Add(k + 2);
                        keyY.Add(-h * dir);
                        keyK.Add(k + 4);
                        keyY.Add(-h * dir);
                        keyK.Add(k + 6);
                        keyY.Add(h * dir);
                        last = h * dir;
                    }
                    else
                    {
                        double y = last;
                        double u = (double)(k - k0) / Math.Max(1, k1 - k0);
                        // Swoop and weave alternate sides with random size. Wave follows a sine
                        // whose period is Wave decisions. Otherwise a random hop is tried up to 8
                        // times until it moves at least 60% of the swing from the last key. Accel
                        // shrinks the swing to 45% by the section's end.
                        if (st.Swoop)
                            y = (last > 0 ? -1 : 1) * st.Amp * (0.45 + 0.55 * rng.NextDouble());
                        else if (st.Wave > 0)
                            y = st.Amp * Math.Sin(2 * Math.PI * (k - k0) / st.Wave);
                        else if (st.Weave)
                            y = (last > 0 ? -1 : 1) * st.Amp * (0.75 + 0.25 * rng.NextDouble());
                        else
                        {
                            double amp = st.Accel ? st.Amp * (1 - 0.55 * u) : st.Amp;
                            for (int tries = 0; tries < 8; tries++)
                            {
                                y = (rng.NextDouble() * 2 - 1) * amp;
                                if (Math.Abs(y - last) >= amp * 0.6) break;
                            }
                        }
                        // The bar before the finish always flies level.
                        if (k / 8 >= FinishBar - 1) y = 0;
                        y = Math.Max(-2.7, Math.Min(2.7, y));
                        keyK.Add(k);
                        keyY.Add(y);
                        last = y;
                    }
                }
            }

            // Smoothstep between keys, holding the last key afterwards. Example: keys (8, 0) and
            // (16, 1) give 0.5 at k 12 and 0.15625 at k 10.
            int seg = 0;
            for (int k = 0; k < count; k++)
            {
                while (seg + 1 < keyK.Count && keyK[seg + 1] <= k) seg++;
                if (seg + 1 >= keyK.Count)
                {
                    target[k] = keyY[seg];
                }
                else
                {
                    double u = (double)(k - keyK[seg]) / (keyK[seg + 1] - keyK[seg]);
                    u = u * u * (3 - 2 * u);
                    target[k] = keyY[seg] + (keyY[seg + 1] - keyY[seg]) * u;
                }
            }

            // Around each flip, targets fade to zero from 4 decisions before through 6 after,
            // fully zero from 2 before to 4 after. Example with a flip at decision 80: k 77 and 85
            // are halved, and 78 to 84 are zero.
            for (int i = 0; i < gravity.GetLength(0); i++)
            {
                int at = gravity[i, 0] * 8;
                for (int k = at - 4; k <= at + 6; k++)
                {
                    if (k < 0 || k >= count) continue;
                    double w = k < at - 2 ? (k - (at - 4)) / 2d : k > at + 4 ? (at + 6 - k) / 2d : 1d;
                    target[k] = target[k] * (1 - w);
                }
            }
        }

        /// <summary>Cost of a candidate at decision k: taps are cheap on
        /// drum hits, off-beat taps cost extra on on-beat styles, boosts are
        /// rewarded, and wire rests forbid tapping.</summary>
        static double ActionCost(SongMap map, Style st, int k, int cand, bool mini)
        {
            // Gliding is free. A tap during a wire rest costs 3 whatever the drums do.
            if (cand == 0) return 0;
            int k16 = k * 2;
            if (restK != null && k < restK.Length && restK[k]) return 3;
            double kick = map.Kick16(k16);
            double snare = map.Snare16(k16);
            // A tap costs 0.2 at normal size and 0 when small; off-beat taps in on-beat styles
            // cost 2.5 more. Drum hits subtract their weighted level. Example with default weights
            // and a full kick: 0.2 - 1 = -0.8.
            double cost = mini ? 0 : 0.2;
            if (st.Onbeat && !mini && k % 2 == 1) cost += 2.5;
            cost -= kick * st.WKick + snare * st.WSnare;
            if (cand == 2) cost -= 2.5;
            if (cand == 3) cost -= 4;
            return cost;
        }

        static double SwoopCost(SongMap map, int k, bool wasHeld, bool hold)
        {
            // Keeping the hold state is free. A press or release costs 0.35 less the kick and half
            // the snare, plus 1.4 off the beat.
            if (wasHeld == hold) return 0;
            int k16 = k * 2;
            double cost = 0.35 - map.Kick16(k16) * 1d - map.Snare16(k16) * 0.5;
            if (k % 2 == 1) cost += 1.4;
            return cost;
        }

        /// <summary>Glide zones in bars: sustained notes in soft sections,
        /// plus, for calm songs, the last quiet stretch before the finish.</summary>
        public static List<(double, double)> GlideSpans(SongMap map, object stylesObj = null)
        {
            var spans = new List<(double, double)>();
            float[] sus = map.sustain;
            // Returns no spans for classic plans, short sustain data or missing sections. styles
            // is passed as object because Style is private; null skips the busy check.
            if (sus == null || sus.Length < 32 || ClassicRisers(map) || map.sections == null) return spans;
            var styles = stylesObj as Style[];
            bool calm = MusicShape.IsCalm(map);
            int i = 16;
            int end = Math.Min(sus.Length, (FinishBar - 1) * 16);
            while (i < end)
            {
                // Sustain runs above 0.6 are capped at 32 sixteenths (2 bars). The scan starts at
                // bar 1 and stops a bar before the finish.
                if (sus[i] <= 0.6f) { i++; continue; }
                int j = i;
                while (j < end && sus[j] > 0.6f && j - i < 32) j++;
                int si = map.SectionIndexAtBar(i / 16d);
                SectionData sec = map.sections[si];
                bool soft = calm || sec.style == "verse" || sec.style == "breakdown" || sec.style == "bridge"
                    || sec.style == "outro" || sec.style == "intro";
                bool busy = styles != null && si < styles.Length && (styles[si].Swoop || styles[si].Thermal || styles[si].HoldHigh);
                bool sameSection = map.SectionIndexAtBar((j - 1) / 16d) == si;
                // A run becomes a glide when it lasts at least 4 sixteenths in a soft section that
                // is not busy, stays in one section, and starts at least half a bar after the last
                // span.
                if (j - i >= 4 && soft && !busy && sameSection
                    && (spans.Count == 0 || i / 16d - spans[spans.Count - 1].Item2 >= 0.5))
                    spans.Add((i / 16d, j / 16d));
                // Skips one sample past the run so the next run starts fresh.
                i = j + 1;
            }

            // Calm songs also glide through the last quiet stretch (energy below 0.2) found
            // scanning back over the final 8 bars. It must last 4 to 32 samples and not overlap a
            // span. The first quiet sample met ends the search either way.
            if (calm && map.energy != null)
            {
                float[] e = map.energy;
                int stop = Math.Min(e.Length, (FinishBar - 1) * 16);
                for (int floor = Math.Max(16, stop - 128), s = stop - 1; s > floor; s--)
                {
                    if (e[s] >= 0.2f) continue;
                    int t = s;
                    while (t > floor && e[t - 1] < 0.2f && s - t < 32) t--;
                    if (s - t >= 4)
                    {
                        double from = t / 16d;
                        double to = (s + 1) / 16d;
                        if (!spans.Exists(x => x.Item1 < to && x.Item2 > from))
                            spans.Add((from, to));
                    }
                    break;
                }
            }
            return spans;
        }

        /// <summary>Wire spans in bars: short quiet gaps (at most 8, 4 bars
        /// apart) away from breaths, drops, special sections and portals,
        /// where the bird rests on a wire.</summary>
        public static List<(double, double)> WireSpans(SongMap map, object stylesObj, int[] dropBars, int[,] grav, int[,] mini)
        {
            bool InPlan(int[,] portalPlan, double b0, double b1)
            {
                for (int r = 0; r < portalPlan.GetLength(0); r++)
                    if (portalPlan[r, 0] >= b0 - 1 && portalPlan[r, 0] <= b1 + 1) return true;
                return false;
            }
            bool FlippedAt(double bar)
            {
                int dir = 1;
                for (int r = 0; r < grav.GetLength(0); r++)
                    if (grav[r, 0] <= bar) dir = grav[r, 1];
                return dir < 0;
            }

            var spans = new List<(double, double)>();
            float[] e = map.energy;
            // Wires need sustain and energy data and are never used in classic plans.
            if (map.sustain == null || e == null || e.Length < 32 || ClassicRisers(map) || map.sections == null) return spans;
            var styles = stylesObj as Style[];
            var breaths = Breaths(map);
            int i = 16;
            int end = Math.Min(e.Length, (FinishBar - 1) * 16);
            while (i < end)
            {
                // Candidate wires are quiet runs with energy below 0.2, capped at 32 sixteenths.
                if (e[i] >= 0.2f) { i++; continue; }
                int j = i;
                while (j < end && e[j] < 0.2f && j - i < 32) j++;
                double b0 = i / 16d;
                double b1 = j / 16d;
                // A wire needs at least 4 quiet sixteenths that end before the scan limit. It must
                // not come within a quarter bar of a breath, nor have a drop bar from its start to
                // a bar past its end.
                bool ok = j - i >= 4 && j < end;
                foreach (var br in breaths)
                    if (br.Item1 < b1 + 0.25 && br.Item2 > b0 - 0.25) ok = false;
                if (dropBars != null)
                {
                    foreach (int drop in dropBars)
                        if (drop >= b0 && drop <= b1 + 1) ok = false;
                }
                int si = map.SectionIndexAtBar(b0);
                if (styles != null && si < styles.Length && (styles[si].Swoop || styles[si].Thermal || styles[si].HoldHigh))
                    ok = false;
                // Wires stay a bar away from planned mini and gravity portals, and are not hung
                // while gravity is flipped.
                if (InPlan(mini, b0, b1) || FlippedAt(b0) || InPlan(grav, b0, b1)) ok = false;
                // At most 8 wires, each starting at least 4 bars after the previous one ends.
                if (ok && spans.Count < 8 && (spans.Count == 0 || b0 - spans[spans.Count - 1].Item2 >= 4))
                    spans.Add((b0, b1));
                i = j + 1;
            }
            return spans;
        }

        static void FillZone(Level level, double t0, double t1, byte bit)
        {
            // Step range is half-open, clamped to the zone array; the bit is ORed so zones can
            // overlap.
            int from = Math.Max(0, Flight.ToStep(t0));
            int to = Math.Min(level.Zone.Length, Flight.ToStep(t1));
            for (int s = from; s < to; s++) level.Zone[s] |= bit;
        }

        /// <summary>Drops every portal pair (flip or mini, with its closing
        /// portal) that overlaps one of the spans.</summary>
        static int[,] WithoutSpans(int[,] plan, List<(int, int)> spans, bool gravity)
        {
            // With nothing to avoid, the same array is returned unchanged.
            if (spans.Count == 0 || plan.GetLength(0) == 0) return plan;
            var kept = new List<(int, int)>();
            int n = plan.GetLength(0);
            for (int i = 0; i < n; i++)
            {
                // For gravity, an opener is a flip to -1; for mini, any non-zero entry. Each
                // opener is paired with the row right after it.
                bool opens = gravity ? plan[i, 1] < 0 : plan[i, 1] != 0;
                if (opens && i + 1 < n)
                {
                    int from = plan[i, 0];
                    int to = plan[i + 1, 0];
                    bool hit = false;
                    foreach (var span in spans)
                        if (span.Item1 < to + 2 && span.Item2 > from - 2) hit = true;
                    if (!hit)
                    {
                        kept.Add((plan[i, 0], plan[i, 1]));
                        kept.Add((plan[i + 1, 0], plan[i + 1, 1]));
                    }
                    // Skips the closing entry that was handled with its opener.
                    i++;
                }
                else
                {
                    // A closing entry, or an opener with no entry after it (it holds to the end,
                    // as the small form's one mini portal does), is kept.
                    kept.Add((plan[i, 0], plan[i, 1]));
                }
            }
            var result = new int[kept.Count, 2];
            for (int i = 0; i < kept.Count; i++)
            {
                result[i, 0] = kept[i].Item1;
                result[i, 1] = kept[i].Item2;
            }
            return result;
        }

        static void ApplyAction(ref Bird b, int cand, double beat)
        {
            // During a swoop an action only sets whether the button is held.
            if (b.SwoopV > 0)
            {
                b.Held = cand == 1;
                return;
            }
            switch (cand)
            {
                case 1:
                    // Orb and ring boosts scale the normal flap velocity by their multipliers.
                    Flight.Flap(ref b, Flight.FlapVelocity(beat, in b));
                    break;
                case 2:
                    Flight.Flap(ref b, Flight.FlapVelocity(beat, in b) * Flight.OrbMultiplier);
                    break;
                case 3:
                    Flight.Flap(ref b, Flight.FlapVelocity(beat, in b) * Flight.RingMultiplier);
                    break;
            }
        }

        static void ApplyEvents(ref Bird b, int step, Events ev)
        {
            if (step < 0 || step >= ev.Grav.Length) return;
            // A flip is applied only when the direction actually changes.
            if (ev.Grav[step] != 0 && b.Grav != ev.Grav[step]) Flight.FlipGravity(ref b, ev.Grav[step]);
            if (ev.Mini[step] != 0) b.Mini = ev.Mini[step] == 2;
            if (ev.G[step] > 0) Flight.SetSpeedG(ref b, ev.G[step], ev.K[step]);
            // Entering a swoop returns at once, so an exit on the same step is ignored.
            if (ev.Swoop[step] == 1 && b.SwoopV <= 0)
            {
                Flight.EnterSwoop(ref b, ev.Beat, false);
                return;
            }
            if (ev.Swoop[step] == 2 && b.SwoopV > 0) Flight.ExitSwoop(ref b);
        }

        // Flags: 1 = flipped, 2 = mini, 4 = swooping, 8 = holding.
        static void RecordFlags(Level level, int step, Bird b)
        {
            // Bit 8 is also set while holding in a glide zone outside a swoop.
            bool gliding = b.SwoopV <= 0 && b.Held && (level.ZoneAt(step) & Flight.ZoneGlide) != 0;
            level.PathFlags[step] = (byte)((b.Grav < 0 ? 1 : 0) | (b.Mini ? 2 : 0) | (b.SwoopV > 0 ? 4 : 0)
                | ((b.SwoopV > 0 && b.Held) || gliding ? 8 : 0));
            // PathG stores 1 when the bird's G is not positive.
            level.PathG[step] = (float)(b.G > 0 ? b.G : 1d);
        }

        static void AdvanceRecord(Level level, ref Bird bird, ref int step, int until, Events ev)
        {
            // Advances until the target step or the last path index, whichever comes first.
            int last = level.PathY.Length - 1;
            while (step < until && step <= last)
            {
                ApplyEvents(ref bird, step, ev);
                level.PathY[step] = (float)bird.Y;
                level.PathVy[step] = (float)bird.Vy;
                RecordFlags(level, step, bird);
                byte zone = level.ZoneAt(step);
                Flight.PlanGlide(ref bird, zone);
                Flight.Integrate(ref bird, zone, level.WireAt(step));
                step++;
            }
        }

        /// <summary>Best cost over every tap/no-tap combination for the
        /// next decisions: distance to target, tap costs, and a heavy
        /// penalty for leaving the safe band, including 40 steps of
        /// drift afterwards.</summary>
        static double SimulateCost(Level level, Bird start, int fromStep, int nextDecisionStep, List<int> decisions, int k0, double[] target, Style[] styleAt, SongMap map, double beat, Events ev, int horizon)
        {
            // Tries every tap/no-tap pattern over up to Horizon decisions, which is at most 32
            // masks.
            int n = Math.Min(horizon, decisions.Count - k0);
            if (n <= 0) return 0;
            double best = double.MaxValue;
            for (int mask = 0, combos = 1 << n; mask < combos; mask++)
            {
                Bird b = start;
                double cost = 0;
                int step = fromStep;
                for (int i = 0; i < n; i++)
                {
                    int k = k0 + i;
                    int until = decisions[k];
                    while (step < until)
                    {
                        // Events at fromStep were already applied by the caller, so they are
                        // skipped to avoid a second flip.
                        if (step != fromStep) ApplyEvents(ref b, step, ev);
                        byte zone = level.ZoneAt(step);
                        Flight.PlanGlide(ref b, zone);
                        Flight.Integrate(ref b, zone, level.WireAt(step));
                        step++;
                        // Every step outside the safe band adds 10000, which outweighs any target
                        // or tap cost.
                        if (Math.Abs(b.Y) > Flight.SafeLimit(b.Mini)) cost += 10000;
                    }
                    ApplyEvents(ref b, step, ev);
                    double miss = b.Y - target[k];
                    // Squared distance from target, weighted 1.2 on the first decision. Example: a
                    // miss of 0.5 there costs 0.3.
                    cost += miss * miss * (i == 0 ? 1.2 : 1d);
                    bool tap = (mask >> i & 1) == 1;
                    if (b.SwoopV > 0)
                    {
                        cost += SwoopCost(map, k, b.Held, tap);
                        b.Held = tap;
                    }
                    else if (tap)
                    {
                        cost += ActionCost(map, styleAt[k], k, 1, b.Mini);
                        Flight.Flap(ref b, Flight.FlapVelocity(beat, in b));
                    }
                    byte z = level.ZoneAt(step);
                    Flight.PlanGlide(ref b, z);
                    Flight.Integrate(ref b, z, level.WireAt(step));
                    step++;
                    // Stops this mask once it cannot beat the best so far.
                    if (cost >= best) break;
                }
                // Forty more steps of free flight catch masks that look fine but leave the bird
                // heading out of bounds.
                for (int t = 0; t < 40 && cost < best; t++)
                {
                    byte z = level.ZoneAt(step + t);
                    Flight.PlanGlide(ref b, z);
                    Flight.Integrate(ref b, z, level.WireAt(step + t));
                    if (Math.Abs(b.Y) > Flight.SafeLimit(b.Mini)) cost += 10000;
                }
                if (cost < best) best = cost;
            }
            return best;
        }

        /// <summary>
        /// The range is inclusive on both sides.
        /// </summary>
        static bool PortalWithin(List<int> portals, int step, int range)
        {
            foreach (int p in portals)
                if (Math.Abs(p - step) <= range) return true;
            return false;
        }

        /// <summary>Each ring gets a wall gate at the peak of its boost; if a
        /// plain gate is already close, that gate is tightened around the
        /// path instead.</summary>
        static void AddRingWalls(Level level, SongMap map, List<Ent> rings, List<Ent> gates)
        {
            foreach (Ent ring in rings)
            {
                int from = ring.Step;
                int to = Math.Min(level.PathY.Length - 1, ring.Step + Flight.ToStep(map.Beat * 1.2));
                int apex = from;
                // The apex is the furthest point toward the ring's gravity side (Tag holds the
                // gravity) within 1.2 beats after the ring.
                for (int s = from; s <= to; s++)
                    if (level.PathY[s] * ring.Tag > level.PathY[apex] * ring.Tag) apex = s;
                float x = (float)level.XAtStep(apex);
                double speed = level.SpeedAt(Flight.ToTime(apex));
                double radius = Flight.Radius(false);
                // When a gate is within 1.6 gate widths, the nearest one is tightened around the
                // path instead of adding a wall. Only fixed (non-sliding) plain gates change, and
                // only when the new opening is smaller.
                if (NearGate(gates, x, GateWidth * 1.6f))
                {
                    Ent near = null;
                    foreach (Ent g in gates)
                    {
                        if (Math.Abs(g.X - x) < GateWidth * 1.6f && (near == null || Math.Abs(g.X - x) < Math.Abs(near.X - x)))
                            near = g;
                    }
                    if (near != null && !(near.Amp > 0.01f) && near.Kind == EntKind.Gate)
                    {
                        double gateSpeed = level.SpeedAt(Flight.ToTime(near.Step));
                        int half = (int)Math.Ceiling((near.B * 0.5 + radius + 0.05) / gateSpeed / Flight.Step);
                        double lo = double.MaxValue;
                        double hi = double.MinValue;
                        for (int s = near.Step - half; s <= near.Step + half; s++)
                        {
                            if (s >= 0 && s < level.PathY.Length)
                            {
                                lo = Math.Min(lo, level.PathY[s]);
                                hi = Math.Max(hi, level.PathY[s]);
                            }
                        }
                        // Half-opening covers half the path's spread, plus radius and 0.38, and is
                        // at least 1.3. The first ring gets 0.6 more.
                        double open = Math.Max(1.3, (hi - lo) * 0.5 + radius + 0.38);
                        if (ReferenceEquals(ring, rings[0])) open += 0.6;
                        if (open < near.A)
                        {
                            near.Y = (float)((hi + lo) * 0.5);
                            near.A = (float)open;
                        }
                    }
                }
                else
                {
                    int half = (int)Math.Ceiling((GateWidth / 2.0 + radius + 0.05) / speed / Flight.Step);
                    double lo = double.MaxValue;
                    double hi = double.MinValue;
                    for (int s = apex - half; s <= apex + half; s++)
                    {
                        if (s >= 0 && s < level.PathY.Length)
                        {
                            lo = Math.Min(lo, level.PathY[s]);
                            hi = Math.Max(hi, level.PathY[s]);
                        }
                    }
                    double open = Math.Max(1.3, (hi - lo) * 0.5 + radius + 0.38);
                    if (ReferenceEquals(ring, rings[0])) open += 0.6;
                    double mid = (hi + lo) * 0.5;
                    // Tag -1 marks a ring wall, apart from cadence gates, which carry their
                    // decision index.
                    gates.Add(new Ent { Kind = EntKind.Gate, Step = apex, X = x, Y = (float)mid, A = (float)open, B = GateWidth, Tag = -1 });
                }
            }
            gates.Sort((l, r) => l.Step.CompareTo(r.Step));
        }

        static double SectionLoudness(SongMap map, SectionData sec)
        {
            // With no energy data a section counts as 0.5, the same as the song default, so calm
            // spacing stays at 8.
            if (map.energy == null || map.energy.Length == 0) return 0.5;
            int from = Math.Max(0, sec.startBar * 16);
            int to = Math.Min(map.energy.Length, sec.endBar * 16);
            if (to <= from) return 0.5;
            double sum = 0;
            for (int i = from; i < to; i++) sum += map.energy[i];
            return sum / (to - from);
        }

        static double SongLoudness(SongMap map)
        {
            if (map.energy == null || map.energy.Length == 0) return 0.5;
            double sum = 0;
            foreach (float e in map.energy) sum += e;
            return sum / map.energy.Length;
        }

        /// <summary>Places the gates along the recorded path: where they go
        /// (set pieces, kick hits or a fixed cadence), how wide they open
        /// and where their centre sits.</summary>
        static List<Ent> PlaceGates(Level level, SongMap map, Style[] styles, Random rng, List<int> decisions, List<int> portalSteps, List<int> gravSteps, List<Ent> orbs, double eighth, PiecePlan pieces = null)
        {
            var gates = new List<Ent>();
            bool calm = MusicShape.IsCalm(map);
            int count = decisions.Count;
            // No gates in the first 12 decisions (a bar and a half).
            int firstK = 12;
            int lastGate = -100;
            int portalClear = Flight.ToStep(map.Beat * 1.25);
            int density = GateDensity(map);
            var kickLevels = new List<float>();
            // Kick level per quarter, the louder of its two sixteenths. The 92nd percentile times
            // 0.8, clamped to 0.2 to 0.4, becomes the kick threshold where MusicShape applies;
            // otherwise it is 0.4. Example: a percentile of 0.35 gives 0.28.
            for (int k = 0; k < count; k += 2)
                kickLevels.Add(Math.Max(map.Kick16(k * 2), map.Kick16(k * 2 + 1)));
            kickLevels.Sort();
            float kickLine = kickLevels.Count > 0 && MusicShape.AppliesTo(map)
                ? Math.Min(0.4f, Math.Max(0.2f, kickLevels[(int)(kickLevels.Count * 0.92)] * 0.8f))
                : 0.4f;

            for (int k = firstK; k < count && k < FinishBar * 8 - 2; k++)
            {
                int si = map.SectionIndexAtBar(k / 8d);
                Style st = styles[si];
                SectionData sec = map.sections[si];
                // No gates in the first bar after a thermal or high hold, where the bird dives
                // out.
                if (si > 0 && (styles[si - 1].Thermal || styles[si - 1].HoldHigh) && k < sec.startBar * 8 + 8) continue;
                int inSection = k - sec.startBar * 8;
                byte mode = pieces != null && k < pieces.Mode.Length ? pieces.Mode[k] : (byte)0;
                // Mode 2 eighths stay blank; mode 1 eighths get gates only where the piece put
                // one.
                if (mode == 2) continue;
                if (mode == 1 && !pieces.GateAt[k]) continue;

                bool wanted;
                if (mode == 1)
                {
                    wanted = true;
                }
                else if (st.KickGates)
                {
                    // Kick gates fall on multiples of 2×density. One is placed on a strong kick at
                    // least 2×density after the last gate, or regardless after 4×density. No gate
                    // goes from 0.6 beat before an orb to 0.9 beat after.
                    if (k % (2 * density) != 0) continue;
                    wanted = Math.Max(map.Kick16(k * 2), map.Kick16(k * 2 + 1)) > kickLine && k - lastGate >= 2 * density
                        || k - lastGate >= 4 * density;
                    foreach (Ent orb in orbs)
                    {
                        if (decisions[k] > orb.Step - Flight.ToStep(map.Beat * 0.6) && decisions[k] < orb.Step + Flight.ToStep(map.Beat * 0.9))
                        {
                            wanted = false;
                            break;
                        }
                    }
                }
                else
                {
                    // Cadence gates use GateEveryLate in the second half of a section. Accel uses
                    // 4, then 2 from halfway, then 1 from 80%. Density then stretches the spacing.
                    int every = st.GateEvery;
                    if (st.GateEveryLate > 0 && k >= (sec.startBar + (sec.endBar - sec.startBar) / 2) * 8)
                        every = st.GateEveryLate;
                    if (st.Accel)
                    {
                        double u = (k / 8d - sec.startBar) / Math.Max(1, sec.endBar - sec.startBar);
                        every = u < 0.5 ? 4 : u < 0.8 ? 2 : 1;
                    }
                    if (every <= 0) continue;
                    every *= density;
                    wanted = inSection % every == 0;
                }
                if (!wanted) continue;

                int s = decisions[k];
                // Skips glide zones, wires, steps within 1.25 beats of a portal, and one beat
                // before to four after a flip. A flipped path only takes gates on every fourth
                // decision.
                if ((level.ZoneAt(s) & Flight.ZoneGlide) != 0 || !float.IsNaN(level.WireAt(s)) || PortalWithin(portalSteps, s, portalClear)) continue;
                bool afterFlip = false;
                foreach (int flip in gravSteps)
                    if (s >= flip - Flight.ToStep(map.Beat) && s <= flip + Flight.ToStep(map.Beat * 4d)) afterFlip = true;
                if (afterFlip) continue;
                bool flipped = (level.PathFlags[s] & 1) != 0;
                if (flipped && k % 4 != 0) continue;

                double speed = level.SpeedAt(Flight.ToTime(s));
                double radius = Flight.Radius((level.PathFlags[s] & 2) != 0);
                // Steps the bird spends within the gate, from half the gate width plus radius and
                // 0.05 at the local speed.
                int half = (int)Math.Ceiling((GateWidth / 2.0 + radius + 0.05) / speed / Flight.Step);
                double lo = double.MaxValue;
                double hi = double.MinValue;
                for (int j = s - half; j <= s + half; j++)
                {
                    if (j >= 0 && j < level.PathY.Length)
                    {
                        lo = Math.Min(lo, level.PathY[j]);
                        hi = Math.Max(hi, level.PathY[j]);
                    }
                }
                double progress = sec.endBar > sec.startBar ? (k / 8d - sec.startBar) / (sec.endBar - sec.startBar) : 0;
                // Gap tapers toward GapEnd through the section. It widens by 0.6 when flipped and
                // by 1.1 per unit of G above 1, and shrinks to 82% in half time.
                double gap = st.GapEnd > 0f ? st.Gap + (st.GapEnd - st.Gap) * progress : st.Gap;
                if (flipped) gap += 0.6;
                gap += (Flight.GFor(speed) - 1) * 1.1;
                bool halfTime = Flight.FeelBeat(map.Beat) > map.Beat + 1e-9;
                if (halfTime) gap *= 0.82;
                // 0 at a felt tempo of 125 or slower, 1 at 175 or faster. Example: 150 gives 0.5.
                double fast = Math.Max(0, Math.Min(1, (60 / Flight.FeelBeat(map.Beat) - 125) / 50));
                // Minimum half-opening: half the path's spread in the window plus radius and a
                // margin (0.24 in half time, else 0.38).
                double needed = (hi - lo) * 0.5 + radius + (halfTime ? 0.24 : 0.38);
                double open = Math.Max(gap * 0.5, needed);

                float slideAmp = 0f;
                float slidePeriod = 0f;
                bool nearOrb = false;
                foreach (Ent orb in orbs)
                {
                    if (s > orb.Step - Flight.ToStep(map.Beat) && s < orb.Step + Flight.ToStep(map.Beat * 1.5))
                    {
                        nearOrb = true;
                        break;
                    }
                }
                if (st.Slide && !nearOrb)
                {
                    // Slide period is 2 or 4 beats times density; amplitude is 0.5 to 0.95 (0.8 at
                    // double density). Calm songs slide over at least 4 time units or 16 beats, at
                    // most 0.6 far.
                    slidePeriod = (float)(map.Beat * (rng.Next(2) == 0 ? 2 : 4) * density);
                    slideAmp = (float)(0.5 + rng.NextDouble() * (density > 1 ? 0.3 : 0.45));
                    if (calm)
                    {
                        slidePeriod = (float)Math.Max(4d, map.Beat * 16d);
                        slideAmp = Math.Min(slideAmp, 0.6f);
                    }
                    double cross = (GateWidth / 2.0 + radius) / speed;
                    // Widens the opening by the slide covered while the bird crosses, at most one
                    // full amplitude, plus 0.05.
                    open += slideAmp * Math.Sin(Math.Min(Math.PI / 2, 2 * Math.PI * cross / slidePeriod)) + 0.05;
                }
                if (mode == 1) open += pieces.GapAdd[k];
                // Tunnels and dense accel gates get a fixed roomy opening in place of the computed
                // one.
                if (mode == 0 && (st.GateEvery == 1 || st.Accel && k - lastGate <= density))
                    open = Math.Max(needed + 0.6 + 0.3 * fast, 1.6 + 0.2 * fast);
                if (st.Wave > 0)
                    open = Math.Max(open, Math.Max(needed + 0.75 + 0.3 * fast, 1.75 + 0.2 * fast));
                if (st.Weave) open += 0.3 + 0.2 * fast;
                bool swooping = (level.PathFlags[s] & 4) != 0;
                // A swoop gate's opening depends only on the path and swoop speed, dropping every
                // earlier adjustment.
                if (swooping) open = needed + 0.62 + Flight.SwoopVelocity(map.Beat) * 0.09;
                // A gate within 1.2 beats after an orb opens 0.6 wider after the first orb and
                // 0.45 after later ones.
                for (int oi = 0; oi < orbs.Count; oi++)
                {
                    if (s > orbs[oi].Step && s - orbs[oi].Step <= Flight.ToStep(map.Beat * 1.2))
                    {
                        open += oi == 0 ? 0.6 : 0.45;
                        break;
                    }
                }
                bool patterned = !string.IsNullOrEmpty(st.Pattern) && !swooping;
                double lean = 0;
                if (patterned)
                {
                    // Patterned gates open wider on fast songs and lean the centre down, or up
                    // when flipped.
                    open += halfTime ? -0.06 : 0.1 + 0.6 * fast;
                    lean = halfTime ? 0 : 0.12 + 0.4 * fast;
                }
                double tierGap = TierGap(map);
                // The tier offset can shrink the opening, but never below needed plus 0.1.
                if (tierGap != 0) open = Math.Max(needed + 0.1, open + tierGap);

                double mid = (hi + lo) * 0.5;
                double slack = open - needed;
                // The centre jitters by at most a quarter of the slack or 0.12. It is then held so
                // the path keeps 0.3 inside both edges and, where that allows, the edges stay
                // within ±3.9.
                double y = mid + (rng.NextDouble() * 2 - 1) * Math.Min(slack * 0.25, 0.12) - lean * (flipped ? -1 : 1);
                double yMin = hi + radius + 0.3 - open;
                double yMax = lo - radius - 0.3 + open;
                if (y + open > 3.9) y = Math.Max(yMin, 3.9 - open);
                if (y - open < -3.9) y = Math.Min(yMax, -3.9 + open);
                y = Math.Max(yMin, Math.Min(yMax, y));
                // With the path off centre by more than 0.35, the far edge is pushed to ±8.3,
                // leaving a single wall on the path's side. Example: y 1.0 and open 1.2 with the
                // path above centre keep the edge at -0.2 and give y 4.05, open 4.25.
                if (st.OneSided && !flipped)
                {
                    double wall = 8.3;
                    double centre = (hi + lo) * 0.5;
                    if (Math.Abs(centre) > 0.35)
                    {
                        double edge = centre > 0 ? y - open : y + open;
                        double far = centre > 0 ? wall : -wall;
                        y = (edge + far) * 0.5;
                        open = Math.Abs(far - edge) * 0.5;
                    }
                }
                gates.Add(new Ent { Kind = EntKind.Gate, Step = s, X = (float)level.XAtStep(s), Y = (float)y, A = (float)open, B = GateWidth, Tag = k, Amp = slideAmp, Period = slidePeriod });
                lastGate = k;
            }
            return gates;
        }

        // Fast songs space gates twice as far in eighths.
        static int GateDensity(SongMap map)
            => map.bpm >= 160f || 60d / Flight.FeelBeat(map.Beat) >= 140d ? 2 : 1;

        /// <summary>
        /// Compares x only, so a gate at any height counts.
        /// </summary>
        static bool NearGate(List<Ent> gates, float x, float range)
        {
            foreach (Ent g in gates)
                if (Math.Abs(g.X - x) < range) return true;
            return false;
        }

        static bool TooClose(List<Ent> ents, float x, float y, float range)
        {
            foreach (Ent e in ents)
            {
                float dx = e.X - x;
                float dy = e.Y - y;
                if (dx * dx + dy * dy < range * range) return true;
            }
            return false;
        }

        /// <summary>
        /// Checks the path 200 steps either side, only where x is within the saw radius plus 1.5.
        /// It fails when any point is closer than saw radius plus bird radius plus clearance.
        /// </summary>
        static bool SawClear(Level level, Ent saw, float clearance)
        {
            int last = level.PathY.Length - 1;
            int from = Math.Max(0, saw.Step - 200);
            int to = Math.Min(last, saw.Step + 200);
            for (int s = from; s <= to; s++)
            {
                float dx = (float)level.XAtStep(s) - saw.X;
                if (Math.Abs(dx) > saw.A + 1.5f) continue;
                float dy = level.PathY[s] - saw.Y;
                double radius = Flight.Radius((level.PathFlags[s] & 2) != 0);
                double reach = saw.A + radius + clearance;
                if (dx * dx + dy * dy < reach * reach) return false;
            }
            return true;
        }

        /// <summary>
        /// Lowercases, turns every non-letter or non-digit into an underscore, collapses runs and
        /// trims the ends. Example: "Bit Rush 2!" becomes "bit_rush_2".
        /// </summary>
        static string Slug(string s)
        {
            var sb = new StringBuilder();
            string lower = (s ?? "").ToLowerInvariant();
            foreach (char ch in lower)
                sb.Append(char.IsLetterOrDigit(ch) ? ch : '_');
            return Regex.Replace(sb.ToString(), "_+", "_").Trim('_');
        }

        /// <summary>Reads pinned pieces, the boss flag and banned pieces
        /// from the song's cue card.</summary>
        static CueSheet LoadCues(SongMap map)
        {
            var cues = new CueSheet();
            string src = null;
            try { src = CueSource?.Invoke(map.levelId ?? Slug(map.title)); }
            catch (Exception) { }
            if (string.IsNullOrEmpty(src)) return cues;
            // Pins are brace-free objects with "bar" before "piece"; the piece name uses lowercase
            // letters and underscores.
            foreach (Match m in Regex.Matches(src, "\\{[^{}]*\"bar\"\\s*:\\s*(\\d+)[^{}]*\"piece\"\\s*:\\s*\"([a-z_]+)\"[^{}]*\\}"))
                cues.Pins.Add((int.Parse(m.Groups[1].Value), m.Groups[2].Value));
            cues.Boss = Regex.IsMatch(src, "\"boss\"\\s*:\\s*true");
            // Bans come from the first "ban" array; each quoted lowercase name is added.
            Match ban = Regex.Match(src, "\"ban\"\\s*:\\s*\\[([^\\]]*)\\]");
            if (ban.Success)
            {
                foreach (Match m in Regex.Matches(ban.Groups[1].Value, "\"([a-z_]+)\""))
                    cues.Bans.Add(m.Groups[1].Value);
            }
            return cues;
        }

        /// <summary>In soft sections with a clear melody, the target follows
        /// the pitch for 4 or 8 bars at a time.</summary>
        static List<(double, double)> SongLines(SongMap map, Style[] styles, double[] target, bool[] stair, int[,] grav, int[,] mini)
        {
            // Same one-bar margin test WireSpans uses for portal rows.
            bool PortalIn(int[,] portalPlan, double b0, double b1)
            {
                for (int r = 0; r < portalPlan.GetLength(0); r++)
                    if (portalPlan[r, 0] >= b0 - 1 && portalPlan[r, 0] <= b1 + 1) return true;
                return false;
            }

            var lines = new List<(double, double)>();
            float[] pitch = map.pitch;
            if (pitch == null || pitch.Length < 64 || ClassicRisers(map) || map.sections == null) return lines;
            bool calm = MusicShape.IsCalm(map);
            int lastEnd = -99;
            for (int si = 1; si < map.sections.Length; si++)
            {
                SectionData sec = map.sections[si];
                Style st = styles[si];
                // Soft here leaves out intros, which GlideSpans counts as soft.
                bool soft = calm || sec.style == "verse" || sec.style == "bridge" || sec.style == "breakdown" || sec.style == "outro";
                if (!soft || st.Swoop || st.Thermal || st.HoldHigh || IsHot(sec.style)) continue;
                // Tries a line every 4 bars, 8 bars long where room allows, and at least 4 bars
                // after the previous line ends.
                for (int bar = sec.startBar; bar + 4 <= sec.endBar && bar + 4 < FinishBar; bar += 4)
                {
                    if (bar - lastEnd < 4) continue;
                    int len = bar + 8 <= sec.endBar && bar + 8 < FinishBar ? 8 : 4;
                    int from = bar * 16;
                    int to = Math.Min(pitch.Length, (bar + len) * 16);
                    int voiced = 0;
                    var notes = new List<float>();
                    for (int j = from; j < to; j++)
                    {
                        if (pitch[j] > 0.01f)
                        {
                            voiced++;
                            notes.Add(pitch[j]);
                        }
                    }
                    // Needs pitch voiced on at least 60% of sixteenths and at least 8 voiced
                    // values.
                    if (voiced < (to - from) * 0.6 || notes.Count < 8) continue;
                    notes.Sort();
                    // The 10th and 90th percentiles set the range; narrower than 0.3, it is too
                    // flat to follow.
                    float low = notes[(int)(notes.Count * 0.1)];
                    float high = notes[(int)(notes.Count * 0.9)];
                    if (high - low < 0.3f || PortalIn(grav, bar, bar + len) || PortalIn(mini, bar, bar + len)) continue;
                    bool stairs = false;
                    for (int k = bar * 8; k < (bar + len) * 8 && k < stair.Length; k++)
                        if (stair[k]) stairs = true;
                    if (stairs) continue;
                    for (int k = bar * 8; k < (bar + len) * 8 && k < target.Length; k++)
                    {
                        float sum = 0f;
                        int n = 0;
                        for (int j = k * 2 - 3; j <= k * 2 + 4; j++)
                        {
                            if (j >= 0 && j < pitch.Length && pitch[j] > 0.01f)
                            {
                                sum += pitch[j];
                                n++;
                            }
                        }
                        if (n == 0) continue;
                        // Averages voiced pitch over the eight sixteenths around the decision and
                        // maps the range onto -1.5 to 1.5. Example: low 0.4, high 0.8 and a mean
                        // of 0.6 give a target of 0.
                        double u = (sum / n - low) / Math.Max(0.05, (double)(high - low));
                        target[k] = -1.5 + 3 * Math.Max(0, Math.Min(1, u));
                    }
                    lines.Add((bar, bar + len));
                    lastEnd = bar + len;
                }
            }
            return lines;
        }

        /// <summary>Set-piece director: chooses named gate sequences per
        /// eighth (mode 1 = piece gates, mode 2 = blank) from cue pins,
        /// musical accents and section structure.</summary>
        static PiecePlan Direct(SongMap map, Style[] styles, int nd, int[] dropBars, Level level)
        {
            var plan = new PiecePlan(nd);
            if (ClassicRisers(map)) return plan;
            CueSheet cues = LoadCues(map);
            bool calm = MusicShape.IsCalm(map);
            int sectionCount = map.sections.Length;
            int density = GateDensity(map);
            // Pieces must end 2 decisions before the finish bar.
            int lastK = Math.Min(nd, FinishBar * 8 - 2);
            uint hash = 2166136261u;
            foreach (char ch in map.title ?? "")
            {
                hash ^= ch;
                hash *= 16777619u;
            }
            // Same title hash as SectionPatterns but XORed with 1511 and without the remix salt,
            // so piece rolls are the same across remixes.
            var rng = new Random(((int)hash & int.MaxValue) ^ 1511);
            var lastUse = new Dictionary<string, int>();

            // An eighth-range is free when it starts after bar 1, ends by lastK, and every eighth
            // is unclaimed. With blankOk, blank eighths without gates also count as free.
            bool Free(int k0, int k1, bool blankOk = false)
            {
                if (k0 < 8 || k1 > lastK) return false;
                for (int k = k0; k < k1; k++)
                {
                    if (plan.Mode[k] != 0 && (!blankOk || plan.Mode[k] != 2 || plan.GateAt[k])) return false;
                }
                return true;
            }
            // Steady when the recorded path over the span stays within ±2.9 and spreads less than
            // 3.2.
            bool Steady(int k0, int k1)
            {
                int from = Math.Max(0, level.StepAtBar(k0 / 8d));
                int to = Math.Min(level.PathY.Length - 1, level.StepAtBar(k1 / 8d));
                float lo = float.MaxValue;
                float hi = float.MinValue;
                for (int s = from; s <= to; s++)
                {
                    lo = Math.Min(lo, level.PathY[s]);
                    hi = Math.Max(hi, level.PathY[s]);
                }
                return hi - lo < 3.2f && hi < 2.9f && lo > -2.9f;
            }
            // Cooldown is counted in bars since the id was last placed.
            bool Rested(string id, int bar, int cooldown)
            {
                int at;
                return !lastUse.TryGetValue(id, out at) || bar - at >= cooldown;
            }
            // Banned ids are silently skipped. Earlier placements win because Free rejects claimed
            // eighths, so the passes below run in priority order.
            void Place(string id, int k0, int k1, byte mode, (int, float)[] pieceGates)
            {
                if (cues.Bans.Contains(id)) return;
                k0 = Math.Max(0, k0);
                k1 = Math.Min(nd, k1);
                for (int k = k0; k < k1; k++) plan.Mode[k] = mode;
                if (mode == 1)
                {
                    // A gated piece claims up to 3 blank eighths before and 2 after where still
                    // free, so cadence gates do not crowd it.
                    for (int k = Math.Max(0, k0 - 3); k < k0; k++)
                        if (plan.Mode[k] == 0) plan.Mode[k] = 2;
                    for (int k = k1; k < Math.Min(nd, k1 + 2); k++)
                        if (plan.Mode[k] == 0) plan.Mode[k] = 2;
                }
                foreach (var gate in pieceGates)
                {
                    if (gate.Item1 >= k0 && gate.Item1 < k1)
                    {
                        plan.GateAt[gate.Item1] = true;
                        plan.GapAdd[gate.Item1] = gate.Item2;
                    }
                }
                plan.Chosen.Add((id, k0, k1));
                // Usage is recorded by start bar for Rested.
                lastUse[id] = k0 / 8;
            }
            bool OnDrop(double pos)
            {
                foreach (int drop in dropBars)
                    if (Math.Abs(drop - pos) < 0.3) return true;
                return false;
            }
            bool Kick(int k) => Math.Max(map.Kick16(k * 2), map.Kick16(k * 2 + 1)) > 0.45f;
            bool Snare(int k) => Math.Max(map.Snare16(k * 2), map.Snare16(k * 2 + 1)) > 0.45f;
            int Hits(int k16) => (map.Kick16(k16) > 0.45f ? 1 : 0) | (map.Snare16(k16) > 0.45f ? 2 : 0);

            int firstHot = -1;
            for (int si = 1; si < sectionCount - 1; si++)
            {
                if (IsHot(map.sections[si].style)) { firstHot = si; break; }
            }
            int lastHot = firstHot;
            while (lastHot >= 0 && lastHot + 1 < sectionCount && IsHot(map.sections[lastHot + 1].style))
                lastHot++;

            // Boss songs get a blank bar before each of the three heaviest sections, weighted by
            // energy times length with hot sections times 1.6. Example: an 8-bar drop at 0.8
            // weighs 10.24.
            if (cues.Boss)
            {
                var weights = new List<(int, double)>();
                for (int si = 1; si < sectionCount - 1; si++)
                {
                    SectionData sec = map.sections[si];
                    if (sec.endBar - sec.startBar >= 4)
                        weights.Add((si, (sec.energy > 0f ? sec.energy : 0.5) * (sec.endBar - sec.startBar) * (IsHot(sec.style) ? 1.6 : 1d)));
                }
                weights.Sort((p, q) => q.Item2.CompareTo(p.Item2));
                for (int i = 0; i < Math.Min(3, weights.Count); i++)
                {
                    int k = map.sections[weights[i].Item1].startBar * 8;
                    if (Free(k - 8, k, true))
                        Place("boss_breath", k - 8, k, 2, Array.Empty<(int, float)>());
                }
            }

            foreach (var pin in cues.Pins)
            {
                int k = pin.Item1 * 8;
                // A pin needs a full bar of room and must start after bar 1.
                if (k < 8 || k + 8 > lastK) continue;
                switch (pin.Item2)
                {
                    case "doorway":
                        if (Free(k, k + 8)) Place("doorway", k, k + 8, 1, new[] { (k + 2, 0.6f) });
                        break;
                    case "drop_unfold":
                        if (Free(k, k + 8)) Place("drop_unfold", k, k + 8, 1, new[] { (k + 2, 0.6f) });
                        break;
                    case "the_slam":
                        if (Free(k - 4, k + 4)) Place("the_slam", k - 4, k + 4, 1, new[] { (k, 0.25f) });
                        break;
                    case "needle_row":
                        if (Free(k, k + 8))
                            Place("needle_row", k, k + 8, 1, new[] { (k, 0.4f), (k + 2, 0.3f), (k + 4, 0.2f), (k + 6, 0.1f) });
                        break;
                    case "backbeat_shutters":
                        if (Free(k, k + 16))
                            Place("backbeat_shutters", k, k + 16, 1, new[] { (k + 2, 0.45f), (k + 6, 0.4f), (k + 10, 0.35f), (k + 14, 0.3f) });
                        break;
                    case "countdown":
                        if (Free(k, k + 8))
                            Place("countdown", k, k + 8, 1, new[] { (k, 0.45f), (k + 2, 0.3f), (k + 4, 0.15f), (k + 6, 0f) });
                        break;
                    case "freeze_frame":
                        if (Free(k, k + 8, true)) Place("freeze_frame", k, k + 8, 2, Array.Empty<(int, float)>());
                        break;
                    case "murmuration":
                        if (Free(k, k + 16, true)) Place("murmuration", k, k + 16, 2, Array.Empty<(int, float)>());
                        break;
                    case "drum_fill":
                        if (Free(k, k + 8))
                        {
                            var fill = new List<(int, float)>();
                            // Fill gates come every density eighths, with extra gap falling 0.03
                            // per eighth.
                            for (int j = 0; j < 8; j += Math.Max(1, density))
                                fill.Add((k + j, 0.4f - 0.03f * j));
                            Place("drum_fill", k, k + 8, 1, fill.ToArray());
                        }
                        break;
                }
            }

            // Stops become blank freeze frames padded by two eighths; hits out of quiet become
            // slams on a steady path. Breath accents (kind 3) place nothing.
            foreach (var accent in Accents(map, level))
            {
                if (OnDrop(accent.Item1)) continue;
                if (accent.Item3 == 1)
                {
                    int k0 = (int)Math.Floor(accent.Item1 * 8) - 2;
                    int k1 = (int)Math.Ceiling(accent.Item2 * 8) + 2;
                    if (Free(k0, k1, true)) Place("freeze_frame", k0, k1, 2, Array.Empty<(int, float)>());
                }
                else if (accent.Item3 == 2 && !calm)
                {
                    int k = (int)Math.Round(accent.Item1 * 8);
                    if (Free(k - 4, k + 4) && Steady(k - 2, k + 2))
                        Place("the_slam", k - 4, k + 4, 1, new[] { (k, 0.25f) });
                }
            }

            for (int si = 1; si < sectionCount; si++)
            {
                SectionData sec = map.sections[si];
                Style st = styles[si];
                int k0 = sec.startBar * 8;
                int k1 = Math.Min(sec.endBar * 8, nd);
                bool hot = IsHot(sec.style);

                // The first final section gets the murmuration; the 999-bar cooldown keeps it to
                // one per song.
                if (sec.style == "final" && !calm && Rested("murmuration", sec.startBar, 999) && Free(k0, k0 + 16, true))
                {
                    Place("murmuration", k0, k0 + 16, 2, Array.Empty<(int, float)>());
                }
                else if (hot && !styles[si - 1].Thermal && !styles[si - 1].HoldHigh && !st.Swoop
                    && Array.IndexOf(dropBars, sec.startBar) >= 0 && Free(k0, k0 + 8))
                {
                    Place("drop_unfold", k0, k0 + 8, 1, new[] { (k0 + 2, 0.6f) });
                }
                else if (st.HoldHigh && k1 - k0 >= 8)
                {
                    // The hang gate sits at the even eighth at or before the middle. Example: 80
                    // to 96 gives 88.
                    int apex = k0 + (k1 - k0) / 2 / 2 * 2;
                    if (Free(k0, k1)) Place("apex_hang", k0, k1, 1, new[] { (apex, 0.5f) });
                }
                else if (!hot && sec.style != "riser" && sec.style != "outro" && !st.Thermal && !st.Swoop
                    && k1 - k0 >= 16 && Free(k0, k0 + 8))
                {
                    Place("doorway", k0, k0 + 8, 1, new[] { (k0 + 2, calm ? 0.7f : 0.55f) });
                }

                // A build or thermal that is followed by a hot section or riser leads to the drop.
                bool leadsToDrop = (sec.style == "build" || st.Thermal) && si + 1 < sectionCount
                    && (IsHot(map.sections[si + 1].style) || map.sections[si + 1].style == "riser");
                // Long builds that lead to a drop, except the first thermal, end with a countdown
                // in their last bar.
                if (leadsToDrop && !st.FirstThermal && !calm && k1 - k0 >= 16)
                {
                    int k = k1 - 8;
                    if (Free(k, k1) && Steady(k, k1))
                        Place("countdown", k, k1, 1, new[] { (k, 0.45f), (k + 2, 0.3f), (k + 4, 0.15f), (k + 6, 0f) });
                }

                if (calm && k1 - k0 >= 8)
                {
                    // Calm sections get 4-bar heartbeats starting 2 bars in and repeating every 8
                    // bars, with a gate every half bar and 0.8 extra gap.
                    for (int bar = sec.startBar + 2; bar + 4 <= sec.endBar && bar * 8 + 32 <= lastK; bar += 8)
                    {
                        int k = bar * 8;
                        if (Free(k, k + 32) && Rested("heartbeat", bar, 8))
                        {
                            var beats = new List<(int, float)>();
                            for (int j = 0; j < 32; j += 4) beats.Add((k + j, 0.8f));
                            Place("heartbeat", k, k + 32, 1, beats.ToArray());
                        }
                    }
                }

                if (!calm && !st.Swoop && !st.Thermal && !st.HoldHigh && sec.style != "riser" && si + 1 < sectionCount
                    && k1 - k0 >= 16 && !leadsToDrop)
                {
                    int k = k1 - 8;
                    int snares = 0;
                    for (int j = 0; j < 8; j++)
                        if (Snare(k + j)) snares++;
                    // A last bar with at least 5 snare eighths becomes a drum fill, with gates on
                    // snares spaced by density. It needs at least 3 gates and 12 bars of cooldown.
                    if (snares >= 5 && Rested("drum_fill", k / 8, 12) && Free(k, k1) && Steady(k, k1))
                    {
                        var fill = new List<(int, float)>();
                        int prev = -99;
                        for (int j = 0; j < 8; j++)
                        {
                            if (Snare(k + j) && j - prev >= Math.Max(1, density))
                            {
                                fill.Add((k + j, 0.4f - 0.03f * j));
                                prev = j;
                            }
                        }
                        if (fill.Count >= 3) Place("drum_fill", k, k1, 1, fill.ToArray());
                    }
                }

                if (calm || st.Swoop || st.Thermal || st.HoldHigh || sec.style == "riser" || sec.style == "intro" || sec.style == "outro") continue;
                // The first hot run keeps its shared pattern without groove pieces.
                if (firstHot >= 0 && si >= firstHot && si <= lastHot) continue;

                // Groove pieces read from the drums of each 2-bar window.
                for (int bar = sec.startBar + 4; bar + 2 <= sec.endBar && bar * 8 + 16 <= lastK; bar += 4)
                {
                    int k = bar * 8;
                    if (!Free(k, k + 16) || !Steady(k, k + 16)) continue;
                    var options = new List<string>();
                    // Needle row: kicks on every even eighth of the first bar and none on eighths
                    // 1 or 5.
                    if (Kick(k) && Kick(k + 2) && Kick(k + 4) && Kick(k + 6) && !Kick(k + 1) && !Kick(k + 5) && Rested("needle_row", bar, 16))
                        options.Add("needle_row");
                    if (Snare(k + 2) && Snare(k + 6) && Snare(k + 10) && Snare(k + 14) && Rested("backbeat_shutters", bar, 16))
                        options.Add("backbeat_shutters");

                    int firstMask = 0;
                    int secondMask = 0;
                    int offbeats = 0;
                    int kicks = 0;
                    for (int j = 0; j < 8; j++)
                    {
                        if (Kick(k + j))
                        {
                            firstMask |= 1 << j;
                            kicks++;
                            if (j % 2 == 1) offbeats++;
                        }
                        if (Kick(k + 8 + j)) secondMask |= 1 << j;
                    }
                    // Kick ladder: both bars share one kick pattern with at least 3 kicks, one of
                    // them off the beat.
                    if (firstMask == secondMask && kicks >= 3 && offbeats >= 1 && Rested("kick_ladder", bar, 16))
                        options.Add("kick_ladder");

                    // Canyon: the low band over the window averages above 0.3 with a standard
                    // deviation above 0.18.
                    if (map.low != null && map.low.Length > (k + 16) * 2 && Rested("canyon_808", bar, 16))
                    {
                        double sum = 0;
                        double sumSq = 0;
                        for (int j = 0; j < 32; j++)
                        {
                            double v = map.low[k * 2 + j];
                            sum += v;
                            sumSq += v * v;
                        }
                        double mean = sum / 32;
                        double dev = Math.Sqrt(Math.Max(0, sumSq / 32 - mean * mean));
                        if (mean > 0.3 && dev > 0.18) options.Add("canyon_808");
                    }

                    int echoSame = 0;
                    int echoHits = 0;
                    int repeatSame = 0;
                    int repeatHits = 0;
                    for (int j = 0; j < 16; j++)
                    {
                        int now = Hits(k * 2 + j);
                        int next = Hits(k * 2 + 16 + j);
                        int before = k >= 8 ? Hits(k * 2 - 16 + j) : 0;
                        if (now != 0 || next != 0)
                        {
                            echoHits++;
                            if (now == next) echoSame++;
                        }
                        if (now != 0 || before != 0)
                        {
                            repeatHits++;
                            if (now == before) repeatSame++;
                        }
                    }
                    // Echo pair: the second bar repeats at least 85% of the first bar's drum hits,
                    // while the first bar differs from the bar before.
                    bool fresh = repeatHits == 0 || repeatSame < repeatHits * 0.85;
                    if (echoHits >= 4 && echoSame >= echoHits * 0.85 && fresh && Rested("echo_pair", bar, 16))
                        options.Add("echo_pair");

                    // Even with options, 30% of windows get no piece.
                    if (options.Count == 0 || rng.NextDouble() > 0.7) continue;
                    string piece = options[rng.Next(options.Count)];
                    int spacing = 2 * density;
                    if (piece == "needle_row")
                    {
                        Place(piece, k, k + 8, 1, new[] { (k, 0.4f), (k + 2, 0.3f), (k + 4, 0.2f), (k + 6, 0.1f) });
                    }
                    else if (piece == "backbeat_shutters")
                    {
                        Place(piece, k, k + 16, 1, new[] { (k + 2, 0.45f), (k + 6, 0.4f), (k + 10, 0.35f), (k + 14, 0.3f) });
                    }
                    else if (piece == "canyon_808")
                    {
                        var walls = new List<(int, float)>();
                        for (int j = 0; j < 16; j += Math.Max(1, density))
                        {
                            float low = Math.Max(map.low[(k + j) * 2], map.low[(k + j) * 2 + 1]);
                            // Canyon walls open wider where the low band is quiet, from 0.8 down
                            // to 0.35 extra.
                            walls.Add((k + j, 0.8f - 0.45f * low));
                        }
                        Place(piece, k, k + 16, 1, walls.ToArray());
                    }
                    else if (piece == "echo_pair")
                    {
                        var echoes = new List<(int, float)>();
                        int prev = -99;
                        for (int j = 0; j < 8; j++)
                        {
                            if ((Kick(k + j) || Snare(k + j)) && j - prev >= spacing)
                            {
                                // Echo gates sit in the second bar, under the hits of the first,
                                // spaced at least two eighths times density.
                                echoes.Add((k + 8 + j, 0.35f));
                                prev = j;
                            }
                        }
                        if (echoes.Count >= 2) Place(piece, k, k + 16, 1, echoes.ToArray());
                    }
                    else
                    {
                        var rungs = new List<(int, float)>();
                        int prev = -99;
                        for (int j = 0; j < 16; j++)
                        {
                            if (((j < 8 ? firstMask : secondMask) >> j % 8 & 1) == 1 && j - prev >= spacing)
                            {
                                rungs.Add((k + j, 0.3f));
                                prev = j;
                            }
                        }
                        Place(piece, k, k + 16, 1, rungs.ToArray());
                    }
                }
            }

            // Sorted by start decision for the level's piece list.
            plan.Chosen.Sort((x, y) => x.Item2.CompareTo(y.Item2));
            return plan;
        }

        sealed class Style
        {
            /// <summary>
            /// Eighths between cadence gates before density; 0 means none.
            /// </summary>
            public int GateEvery;
            /// <summary>
            /// Cadence for the second half of a section when positive.
            /// </summary>
            public int GateEveryLate;
            public bool KickGates;
            public bool Orbs;
            public bool Rings;
            public bool Onbeat;
            public int Saws;
            public bool Slide;
            public int OrbitSaws;
            public bool Weave;
            public bool OneSided;
            public int Wave;
            public bool Accel;
            public bool Swoop;
            /// <summary>
            /// Speed factor passed to Flight with speed changes; 0 means unslowed.
            /// </summary>
            public float Slow;
            public bool Thermal;
            public bool HoldHigh;
            public bool FirstThermal;
            public float Speed = 7.5f;
            public float Gap = 3.2f;
            /// <summary>
            /// Gap at the section's end when positive; -1 means no taper.
            /// </summary>
            public float GapEnd = -1f;
            public float Amp = 1.8f;
            public int Waypoint = 8;
            public string Pattern = "";
            /// <summary>
            /// Drum weights subtracted from tap cost in ActionCost.
            /// </summary>
            public double WKick = 1d;
            public double WSnare = 0.3;
        }

        sealed class Events
        {
            /// <summary>
            /// Gravity direction to switch to at each step, 0 for none.
            /// </summary>
            public readonly sbyte[] Grav;
            /// <summary>
            /// 2 turns small form on, 1 turns it off, 0 means no event.
            /// </summary>
            public readonly sbyte[] Mini;
            /// <summary>
            /// Gravity scale and slow factor for a speed change, used only where G is positive.
            /// </summary>
            public readonly double[] G;
            /// <summary>
            /// 1 enters a swoop, 2 exits it.
            /// </summary>
            public readonly sbyte[] Swoop;
            public double Beat;
            public readonly double[] K;

            public Events(int n)
            {
                Grav = new sbyte[n];
                Mini = new sbyte[n];
                G = new double[n];
                Swoop = new sbyte[n];
                K = new double[n];
            }
        }

        public sealed class PiecePlan
        {
            /// <summary>
            /// Per decision: 0 means free for normal gates, 1 a piece's own gates, 2 kept blank.
            /// </summary>
            public readonly byte[] Mode;
            public readonly bool[] GateAt;
            public readonly float[] GapAdd;
            /// <summary>
            /// Each chosen piece as id, start decision and end decision.
            /// </summary>
            public readonly List<(string, int, int)> Chosen = new List<(string, int, int)>();

            public PiecePlan(int n)
            {
                Mode = new byte[n];
                GateAt = new bool[n];
                GapAdd = new float[n];
            }
        }

        sealed class CueSheet
        {
            public bool Boss;
            /// <summary>
            /// Pinned pieces as bar and piece name, in cue order.
            /// </summary>
            public readonly List<(int, string)> Pins = new List<(int, string)>();
            public readonly HashSet<string> Bans = new HashSet<string>();
        }
    }
}
