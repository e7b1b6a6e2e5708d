using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Renrovia
{
    // What the music is, bar by bar - intensity from energy, kick/snare and
    // hats (relative to one song's own dynamics, so a down-tempo track's slow
    // energy doesn't pin every bar low). Drives what each section and peak
    // amount to.
    public static class MusicShape
    {
        // Bar intensities (0..1), computed once per song map.
        private static readonly ConditionalWeakTable<SongMap, float[]> cache
            = new ConditionalWeakTable<SongMap, float[]>();

        private static readonly ConditionalWeakTable<SongMap, object> calmCache
            = new ConditionalWeakTable<SongMap, object>();

        private static bool HasLow(SongMap map)
        {
            // The low band is only blended in when it covers at least half the
            // energy frames and 64 frames.
            return map.low != null && map.energy != null
                && map.low.Length >= map.energy.Length / 2 && map.low.Length >= 64;
        }

        public static float[] BarIntensity(SongMap map)
        {
            // Results are cached per map instance, so later edits to that map's energy data are
            // not seen.
            if (cache.TryGetValue(map, out var have)) return have;
            int e = map.energy != null ? map.energy.Length : 0;
            // At least one bar, even with no energy data, so every array below is non-empty.
            int bars = Math.Max(1, e / 16);
            bool low = HasLow(map);
            var en = new double[bars]; var dr = new double[bars];
            var hh = new double[bars]; var bs = new double[bars];
            for (int bi = 0; bi < bars; bi++)
            {
                double se = 0, sd = 0, sh = 0, sb = 0;
                for (int c = bi * 16; c < bi * 16 + 16 && c < e; c++)
                {
                    se += map.Energy16(c);
                    sd += Math.Max(map.Kick16(c), map.Snare16(c));
                    sh += map.hat != null && c < map.hat.Length ? map.hat[c] : 0;
                    if (low && c < map.low.Length) sb += map.low[c];
                }
                en[bi] = se / 16; dr[bi] = sd / 16; hh[bi] = sh / 16; bs[bi] = sb / 16;
            }
            // Each signal is scaled by its own high typical value (90th percentile).
            Norm(en); Norm(dr); Norm(hh);
            // Drum loudness is a poor proxy for which part of a song you are in once a track
            // puts its breakdown back on every beat; energy and the low-end blend are the
            // robust signals, drums add shape over them.
            if (low) Norm(bs);
            var I = new double[bars];
            for (int bi = 0; bi < bars; bi++)
                I[bi] = low ? 0.35 * en[bi] + 0.35 * bs[bi] + 0.15 * dr[bi] + 0.15 * hh[bi]
                            : 0.5 * en[bi] + 0.3 * dr[bi] + 0.2 * hh[bi];
            // The range floor of 0.18 stops a flat song from stretching tiny differences to 0..1;
            // values are then clamped to 0..1.
            double lo = Percentile(I, 0.08), range = Math.Max(Percentile(I, 0.95) - lo, 0.18);
            var outArr = new float[bars];
            for (int bi = 0; bi < bars; bi++)
            {
                double sum = 0; int n = 0;
                // Each bar averages with the bar before it, so a bar's level lags a sudden change
                // by half.
                for (int k = bi - 1; k <= bi; k++) if (k >= 0 && k < bars)
                { sum += Math.Max(0.0, Math.Min(1.0, (I[k] - lo) / range)); n++; }
                outArr[bi] = sum > 0 ? (float)(sum / n) : 0f;
            }
            cache.Add(map, outArr);
            return outArr;
        }

        public static float At(SongMap map, int bar)
        {
            var I = BarIntensity(map);
            return bar >= 0 && bar < I.Length ? I[bar] : 0f;
        }

        private static void Norm(double[] a)
        {
            // The 0.001 floor avoids a divide by zero on silent signals; values above the 90th
            // percentile clamp to 1.
            double scale = Math.Max(0.001, Percentile(a, 0.9));
            for (int i = 0; i < a.Length; i++) a[i] = Math.Min(1.0, a[i] / scale);
        }

        private static double Percentile(double[] a, double q)
        {
            if (a.Length == 0) return 0;
            var s = (double[])a.Clone();
            Array.Sort(s);
            // Linear interpolation between sorted neighbours; q of 0.5 over 4 values falls halfway
            // between the second and third.
            double x = q * (s.Length - 1);
            int lo = (int)Math.Floor(x), hi = Math.Min(s.Length - 1, lo + 1);
            return s[lo] + (s[hi] - s[lo]) * (x - lo);
        }

        private static float Mean(float[] I, int a, int b)
        {
            // An empty or out-of-range span gives 0 rather than throwing.
            b = Math.Min(b, I.Length);
            if (b <= a) return 0;
            double s = 0;
            for (int i = a; i < b; i++) s += I[i];
            return (float)(s / (b - a));
        }

        // The shaper adapts auto-generated plans only: hand-placed sections stay.
        public static bool AppliesTo(SongMap map)
        {
            return map != null && map.plan != null && map.plan.version > 0
                && map.plan.source == "auto" && map.sections != null
                && map.sections.Length > 1 && map.energy != null && map.energy.Length >= 64;
        }

        private static bool HotStyle(string s)
        {
            return s == "drop" || s == "drop2" || s == "final" || s == "final2";
        }

        private static bool HeadStyle(string s)
        {
            return s == "drop" || s == "drop2" || s == "final";
        }

        // How strongly the drums sit on the grid: the largest on-beat to off-beat
        // ratio of kick, snare and hat. pulse: autocorrelation of the drum onsets
        // at beat lags (4, 8, 16) minus that at off lags (3, 6, 7).
        public static float GridContrast(SongMap map, out float pulse)
        {
            pulse = 0;
            if (map == null || map.kick == null || map.snare == null || map.hat == null) return 0;
            int n = Math.Min(map.kick.Length, Math.Min(map.snare.Length, map.hat.Length));
            if (n < 64) return 0;
            double on = 0, off = 0, son = 0, soff = 0, hon = 0, hoff = 0;
            int cn = 0, cf = 0, cs = 0, bn = 0;
            for (int k = 0; k < n; k++)
            {
                // Steps are sixteenths: even steps count as on for hats, every 4th is a kick beat,
                // and step 4 of each 8 is a snare backbeat.
                if ((k & 1) == 1) { off += map.kick[k]; soff += map.snare[k]; hoff += map.hat[k]; cf++; }
                else { hon += map.hat[k]; bn++; }
                if (((k & 3) == 0)) { on += map.kick[k]; cn++; }
                if (((k & 7) == 4)) { son += map.snare[k]; cs++; }
            }
            const double eps = 1e-6;
            // The epsilon keeps a silent off-beat from dividing by zero; such a ratio becomes very
            // large.
            double kickR = on / Math.Max(1, cn) / (off / Math.Max(1, cf) + eps);
            double snareR = son / Math.Max(1, cs) / (soff / Math.Max(1, cf) + eps);
            double hatR = hon / Math.Max(1, bn) / (hoff / Math.Max(1, cf) + eps);
            // Drum onsets (kick+snare) only.
            double mean = 0;
            for (int k = 0; k < n; k++) mean = mean + (map.kick[k] + map.snare[k]);
            mean = mean / n;
            double Ac(int lag)
            {
                double s = 0, v = 0;
                for (int k = 0; k + lag < n; k++)
                {
                    double a = map.kick[k] + map.snare[k] - mean;
                    double c = map.kick[k + lag] + map.snare[k + lag] - mean;
                    s += a * c; v += a * a;
                }
                return v > 0 ? s / v : 0;
            }
            pulse = (float)((Ac(4) + Ac(8) + Ac(16)) / 3 - (Ac(3) + Ac(6) + Ac(7)) / 3);
            return (float)Math.Max(kickR, Math.Max(snareR, hatR));
        }

        public static bool IsCalm(SongMap map)
        {
            if (!AppliesTo(map)) return false;
            object hit;
            if (calmCache.TryGetValue(map, out hit)) return (bool)hit;
            float pulse;
            float grid = GridContrast(map, out pulse);
            // A grid of 0 means too little drum data, and that is never calm; a 'calm' cue flag
            // overrides everything below.
            bool calm = grid > 0 && (grid < 1.5f || (grid < 1.8f && pulse < 0.1f));
            if (calm && map.energy != null && map.energy.Length > 0)
            {
                // A loud song is not calm, whatever its grid contrast.
                double mean = 0;
                foreach (var v in map.energy) mean += v;
                mean /= map.energy.Length;
                if (mean >= 0.58) calm = false;
            }
            if (LevelGen.CueFlag(map, "calm")) calm = true;
            calmCache.Add(map, calm);
            return calm;
        }


        // ---- Section styles generated from the music --------------------

        private static readonly ConditionalWeakTable<SongMap, object> shaped
            = new ConditionalWeakTable<SongMap, object>();

        public static void Apply(SongMap map)
        {
            if (!AppliesTo(map) || shaped.TryGetValue(map, out var _)) return;
            // Marked before any work, so a second call on the same map does nothing even if this
            // pass changes what AppliesTo sees.
            shaped.Add(map, null); // one-shot: never oscillate on re-entry

            bool calm = IsCalm(map);
            var I = BarIntensity(map);
            // Work on copies of the sections; the map is only updated at the end.
            var secs = new List<SectionData>();
            foreach (var x in map.sections) secs.Add(Clone(x));

            List<(float v, int w)> body;
            float[] lv;
            float hiT;

            // Anchors, by bar: the start bars of the chart's own peak sections.
            // Generated sections must not merge across them, and anchored hot
            // sections keep their styles.
            var anchorStyle = new Dictionary<int, string>();
            // Style the chart itself gave each bar, read before any relabeling; Calmer draws on
            // it.
            var analyzerStyle = new string[I.Length];
            bool Anchor(int bar) { return anchorStyle.ContainsKey(bar); }
            // Length-weighted intensity percentile (each section weighted by its length).
            float Pct(double q)
            {
                if (body.Count == 0) return 0.5f;
                var t = new List<(float v, int w)>(body);
                t.Sort((a, b) => a.v.CompareTo(b.v));
                int total = 0; foreach (var x in t) total += x.w;
                int c = 0;
                // Returns the first value whose running weight reaches q of the total; a 10-bar
                // section counts ten times a 1-bar one.
                foreach (var x in t) { c += x.w; if (c >= total * q) return x.v; }
                return t[t.Count - 1].v;
            }
            // A section is hot at hiT, or up to 0.1 below it (at least 0.55) if it
            // already had a peak style.
            bool Hot(int i)
            {
                if (lv[i] >= hiT) return true;
                var st = secs[i].style;
                return (st == "drop" || st == "drop2" || st == "final" || st == "final2") && lv[i] >= Math.Max(0.55f, hiT - 0.10f);
            }
            string Calmer(int i)
            {
                var words = new Dictionary<string, int>();
                for (int b = secs[i].startBar; b < Math.Min(secs[i].endBar, analyzerStyle.Length); b++)
                {
                    var s = analyzerStyle[b] ?? "verse";
                    int n; words[s] = words.TryGetValue(s, out n) ? n + 1 : 1;
                }
                // The most common non-peak style the chart gave these bars, or groove.
                string best = null; int bc = -1;
                foreach (var kv in words) if (!HotStyle(kv.Key) && kv.Value > bc) { best = kv.Key; bc = kv.Value; }
                // Intro and outro are never reused mid-song, so they turn into groove.
                if (best == null || best == "intro" || best == "outro") best = "groove";
                // A riser longer than 4 bars becomes a build.
                if (best == "riser" && secs[i].endBar - secs[i].startBar > 4) best = "build";
                return best;
            }
            foreach (var sd in map.sections)
            {
                // Calm songs have no anchors, so every anchor check is false for them; a peak at
                // bar 0 is never anchored.
                if (!calm && HeadStyle(sd.style) && sd.startBar > 0) anchorStyle[sd.startBar] = sd.style;
                for (int b = Math.Max(0, sd.startBar); b < Math.Min(sd.endBar, analyzerStyle.Length); b++)
                    analyzerStyle[b] = sd.style;
            }
            int firstPeakBar = int.MaxValue;
            // Stays at int.MaxValue with no anchors, so every later peak counts as before the
            // first anchor.
            foreach (int k in anchorStyle.Keys) firstPeakBar = Math.Min(firstPeakBar, k);

            // Split a section where the intensity of neighboring 4-bar blocks
            // differs by 0.28 or more.
            for (int i = 0; i < secs.Count; i++)
            {
                var s = secs[i];
                if (s.style == "intro" || s.style == "outro" || s.style == "riser") continue;
                // Splits at most once per section, at the first 4-bar boundary that jumps; the new
                // half is visited next and may split again.
                for (int b = s.startBar + 4; b <= s.endBar - 4; b += 4)
                {
                    if (Math.Abs(Mean(I, b, b + 4) - Mean(I, b - 4, b)) < 0.28f) continue;
                    var mid = Clone(s);
                    mid.name = s.name + " B"; mid.startBar = b; s.endBar = b;
                    secs.Insert(i + 1, mid);
                    break;
                }
            }

            // Merge neighbors whose levels aren't different enough to work as
            // separate tiers, BEFORE relabeling.
            for (int i = 0; i + 1 < secs.Count; i++)
            {
                var a = secs[i]; var nx = secs[i + 1];
                if (a.style == "intro" || a.style == "outro" || nx.style == "intro" || nx.style == "outro"
                    || a.style == "riser" || nx.style == "riser"
                    || a.style == "build" || nx.style == "build" || Anchor(nx.startBar)) continue;
                // Cap the merged span at 32 bars.
                if (Math.Abs(Mean(I, a.startBar, a.endBar) - Mean(I, nx.startBar, nx.endBar)) >= 0.1f) continue;
                if (nx.endBar - a.startBar > 32) continue;
                a.endBar = nx.endBar;
                secs.RemoveAt(i + 1);
                // Steps back so the merged section is compared with its new neighbour.
                i--;
            }
            // A long, loud opening section is cut after 8 bars; the rest becomes a verse.
            if (secs.Count > 1
                && secs[0].endBar - secs[0].startBar > 12
                && Mean(I, secs[0].startBar, secs[0].endBar) >= 0.5f)
            {
                var cut = Clone(secs[0]);
                cut.name = secs[0].name + " B"; cut.style = "verse";
                cut.startBar = secs[0].startBar + 8;
                secs[0].endBar = cut.startBar;
                secs.Insert(1, cut);
            }

            // The finish bar is the last section's end after the splits and merges above.
            int count = secs.Count, finishBar = secs[count - 1].endBar;
            lv = new float[count];
            for (int i = 0; i < count; i++) lv[i] = Mean(I, secs[i].startBar, secs[i].endBar);
            body = new List<(float v, int w)>();
            // The first and last sections are left out of the percentile body; with two sections
            // the body is empty and Pct returns 0.5.
            for (int i = 1; i < count - 1; i++) body.Add((lv[i], secs[i].endBar - secs[i].startBar));

            // Hot and low thresholds from the body's percentiles; the hot one
            // stays at least 0.12 above the low one.
            hiT = Math.Max(0.55f, Pct(0.6) - 0.02f);
            float loT = Math.Min(0.4f, Pct(0.22));
            hiT = Math.Max(hiT, loT + 0.12f);
            // Songs with little range raise the hot threshold.
            if (Pct(0.9) - Pct(0.1) < 0.25f) hiT = Math.Max(hiT, Math.Min(0.90f, Pct(0.5) + 0.07f));
            var names = new string[count];

            if (calm)
            {
                // Calm songs: what separates sections is their level only.
                for (int i = 0; i < count; i++)
                {
                    var s = secs[i];
                    if (i == 0) names[i] = "intro";
                    else if (i == count - 1 && (lv[i] < 0.5f || s.style == "outro")) names[i] = "outro";
                    else if (lv[i] >= hiT) names[i] = "bridge";
                    else if (lv[i] <= loT) names[i] = "breakdown";
                    else names[i] = "verse";
                }
            }
            else
            {
                bool dropped = false; int cycle = 0;
                for (int i = 0; i < count; i++)
                {
                    var s = secs[i];
                    float v = lv[i], below = i > 0 ? lv[i - 1] : 0f;
                    int bars = s.endBar - s.startBar;
                    bool riseSoon = false;
                    for (int k = i + 1; k < Math.Min(count, i + 3); k++) if (Hot(k) && lv[k] - v >= 0.15f) riseSoon = true;
                    // The last 38% of the song counts as the end, where peaks become final styles.
                    bool atEnd = s.startBar >= finishBar * 0.62;
                    if (i == 0) names[i] = "intro";
                    else if (i == count - 1 && (v < 0.5f || s.style == "outro")) names[i] = "outro";
                    else if (s.style == "riser" && bars <= 4 && (riseSoon || (i + 1 < count && Anchor(secs[i + 1].startBar)))) names[i] = "riser";
                    else if ((s.style == "build" || s.style == "riser") && riseSoon) names[i] = "build";
                    else if (Hot(i))
                    {
                        // A peak needs a clear intensity jump (at least +0.08 above
                        // the section before it) to be a first drop or final.
                        bool notch = v - below >= 0.08f;
                        if (atEnd) names[i] = notch ? "final" : "final2";
                        else { names[i] = (notch && !dropped) ? "drop" : "drop2"; if (names[i] == "drop") dropped = true; }
                    }
                    else if (i + 1 < count && Hot(i + 1) && lv[i + 1] - v >= 0.15f && bars <= 12) names[i] = "build";
                    else if (v > loT && v < (loT + hiT) * 0.5f) names[i] = "verse";
                    else if (v > loT) names[i] = cycle++ % 2 == 0 ? "groove" : "bridge";
                    else if (v < 0.22f && bars <= 8 && i > 1) names[i] = "breakdown";
                    else names[i] = "verse";
                }
                // Anchored sections loud enough keep the chart's peak style.
                for (int i = 1; i < count; i++)
                    if (Anchor(secs[i].startBar) && lv[i] >= Math.Max(0.45f, hiT - 0.20f)) names[i] = anchorStyle[secs[i].startBar];
                // Generated peaks before the first anchored peak calm down.
                for (int i = 1; i < count; i++)
                    if (!Anchor(secs[i].startBar) && HotStyle(names[i]) && secs[i].startBar < firstPeakBar)
                        names[i] = Calmer(i);
                // Generated peaks within 16 bars before an anchored peak calm down,
                // unless they continue an anchored peak.
                var allowed = new bool[count];
                // Generated peaks in an unbroken run of peaks after an anchor are kept by the
                // 16-bar rule below.
                for (int i = 1; i < count; i++)
                    if (!Anchor(secs[i].startBar) && HotStyle(names[i]))
                        for (int k = i - 1; k >= 1 && HotStyle(names[k]); k--)
                            if (Anchor(secs[k].startBar)) { allowed[i] = true; break; }
                // Walks backward so each anchor calms the generated peaks up to 16 bars before it.
                for (int i = count - 1; i >= 1; i--)
                    if (Anchor(secs[i].startBar) && HotStyle(names[i]))
                    {
                        for (int k = i - 1; k >= 1 && secs[i].startBar - secs[k].startBar <= 16; k--)
                            if (!Anchor(secs[k].startBar) && HotStyle(names[k]) && !allowed[k]) names[k] = Calmer(k);
                        // A groove or bridge right before a drop softens further.
                        int j = i - 1;
                        if (j >= 1 && (names[i] == "drop" || names[i] == "drop2")
                            && (names[j] == "groove" || names[j] == "bridge") && secs[i].startBar - secs[j].startBar <= 16)
                        {
                            string cn = Calmer(j);
                            if (cn == "groove" || cn == "bridge") cn = "verse";
                            names[j] = cn;
                        }
                    }
            }

            for (int i = 0; i < count; i++)
            {
                secs[i].style = names[i];
                // Clear the hand-tuning fields and keep the section's intensity.
                secs[i].pattern = "";
                // Tier 0 for calm songs, -1 for the rest; pattern is emptied.
                secs[i].tier = calm ? 0 : -1;
                secs[i].energy = lv[i];
            }
            // Neighboring builds merge.
            for (int i = 0; i + 1 < secs.Count; i++)
                if (secs[i].style == "build" && secs[i + 1].style == "build" && !Anchor(secs[i + 1].startBar))
                {
                    secs[i].endBar = secs[i + 1].endBar;
                    secs.RemoveAt(i + 1);
                    i--;
                }
            // A section too short to stand on its own (under 4 bars, 8 when calm)
            // folds into its predecessor; builds, risers, anchors and the section
            // after the intro keep their shape however short.
            for (int i = 1; i + 1 < secs.Count; i++)
            {
                var s = secs[i];
                // Only middle sections fold; the first and last stay whatever their length.
                if (s.endBar - s.startBar >= (calm ? 8 : 4)) continue;
                if (s.style == "build" || s.style == "riser") continue;
                if (secs[i - 1].style == "intro") continue;
                if (Anchor(s.startBar)) continue;
                secs[i - 1].endBar = s.endBar;
                secs.RemoveAt(i);
                i--;
            }
            for (int i = 0; i + 1 < secs.Count; i++)
                if (secs[i].style == secs[i + 1].style && secs[i].style != "intro"
                    && secs[i + 1].endBar - secs[i].startBar <= 32 && !Anchor(secs[i + 1].startBar)) // same 32-bar cap as above
                {
                    secs[i].endBar = secs[i + 1].endBar;
                    secs.RemoveAt(i + 1);
                    i--;
                }

            map.sections = secs.ToArray();
            if (calm)
            {
                // Calm songs get no drops and no portals.
                map.plan.dropBars = new int[0];
                map.plan.gravity = new PlanPortal[0];
                map.plan.mini = new PlanPortal[0];
                return;
            }
            // Drop bars: the anchored peaks' start bars, then sharp intensity rises
            // not within 8 bars of one already taken.
            var anchors = new List<int>();
            var intensityPeaks = new List<int>();
            for (int i = 1; i < map.sections.Length; i++)
            {
                var s = map.sections[i];
                float cur = Mean(I, s.startBar, s.endBar), prev = Mean(I, map.sections[i - 1].startBar, map.sections[i - 1].endBar);
                if (s.style == "build" || s.style == "riser") continue;
                if (Anchor(s.startBar) && HotStyle(s.style)) { anchors.Add(s.startBar); continue; }
                // A peak rising at least 0.08, or any section rising at least 0.3.
                if ((HotStyle(s.style) && cur - prev >= 0.08f) || (cur - prev >= 0.30f))
                {
                    // An anchored peak within the next 8 bars takes the drop.
                    bool anchorAhead = false;
                    // Skips a rise when an anchor starts 1 to 8 bars after it.
                    foreach (int a in anchorStyle.Keys) if (a - s.startBar > 0 && a - s.startBar <= 8) anchorAhead = true;
                    if (anchorAhead) continue;
                    // Before the first anchored peak, only a rise out of a dip (below 0.25) counts.
                    if (s.startBar < firstPeakBar && prev >= 0.25f) continue;
                    if (map.sections[i - 1].style == "intro") continue;
                    intensityPeaks.Add(s.startBar);
                }
            }
            var dropBars = new List<int>(anchors);
            foreach (int p in intensityPeaks)
            {
                bool near = false;
                // Anchors go in first, so they win over any rise within 8 bars; a rise is also
                // dropped if 8 bars from an earlier kept rise.
                foreach (int a in dropBars) if (Math.Abs(a - p) < 8) near = true;
                if (!near) dropBars.Add(p);
            }
            dropBars.Sort(); map.plan.dropBars = dropBars.ToArray();
            map.plan.gravity = DropSpansIn(map, map.plan.gravity, true);
            map.plan.mini = DropSpansIn(map, map.plan.mini, false);
        }

        // Portal pairs (a gravity flip up (-1) and the portal after it, or a
        // shrink (non-zero) and the portal after it) whose span touches a build
        // section are dropped; other portals stay.
        private static PlanPortal[] DropSpansIn(SongMap map, PlanPortal[] src, bool gravity)
        {
            if (src == null || src.Length == 0) return src;
            var rows = new List<PlanPortal>(src);
            rows.Sort((a, b) => a.bar.CompareTo(b.bar));
            var kept = new List<PlanPortal>();
            for (int k = 0; k < rows.Count; k++)
            {
                // Only an up flip or a shrink opens a pair; its next portal in bar order closes it
                // whatever that portal's value, and both go or stay together.
                bool sized = gravity ? rows[k].value < 0 : rows[k].value != 0;
                if (sized && k + 1 < rows.Count)
                {
                    int fr = rows[k].bar, to = rows[k + 1].bar;
                    bool inBuild = false;
                    foreach (var sd in map.sections)
                        if (sd.style == "build" && sd.startBar < to + 1 && sd.endBar > fr - 1) inBuild = true;
                    if (!inBuild)
                    {
                        kept.Add(rows[k]); kept.Add(rows[k + 1]);
                    }
                    k++;
                }
                else if (!sized) kept.Add(rows[k]);
            }
            return kept.ToArray();
        }

        private static SectionData Clone(SectionData s)
        {
            return new SectionData { name = s.name, startBar = s.startBar, endBar = s.endBar, style = s.style,
                pattern = s.pattern, tier = s.tier, energy = s.energy };
        }
    }
}
