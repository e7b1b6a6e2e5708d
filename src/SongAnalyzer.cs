using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Renrovia
{
    /// <summary>
    /// Charts a player's own song: tempo and first downbeat from the onsets, per-sixteenth
    /// energy and kick/snare/hat strengths from three spectral bands, sections from the energy,
    /// and an auto plan for LevelGen. Pure C#, so it runs on a worker thread.
    /// </summary>
    public static class SongAnalyzer
    {
        const double MinBpm = 60, MaxBpm = 200;

        // Silence (sample frames) each analysed map expects in front of its audio.
        static readonly ConditionalWeakTable<SongMap, object> leads = new ConditionalWeakTable<SongMap, object>();

        /// <summary>
        /// Analyses a mono song. Throws InvalidOperationException with a short message for the
        /// player when the song can't be charted.
        /// </summary>
        public static SongMap Analyze(float[] mono, int sampleRate, string title, Action<float> progress)
        {
            if (mono == null || sampleRate <= 0) throw new ArgumentException("no audio to analyse");
            // Short-time spectra: Hann windows of about 46 ms every quarter window; frame f's
            // window is centred on sample f * hop.
            int size = 1 << (int)Math.Round(Math.Log(sampleRate / 21.5, 2));
            int hop = size / 4;
            var hann = new double[size];
            for (int i = 0; i < size; i++) hann[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / size);
            double fps = (double)sampleRate / hop;
            int n = mono.Length / hop;
            if (n < fps * 8) throw new InvalidOperationException("song too short");

            // Power per frame in three bands: the kick's (30-150 Hz), the snare's (300 Hz-5 kHz)
            // and the hats' (6-16 kHz).
            double binHz = (double)sampleRate / size;
            var band = new[] { new double[n], new double[n], new double[n] };
            int[] from = { Bin(30, binHz, size), Bin(300, binHz, size), Bin(6000, binHz, size) };
            int[] to = { Bin(150, binHz, size), Bin(5000, binHz, size), Bin(16000, binHz, size) };
            var all = new double[n];
            // Per frame, over 30 Hz-5 kHz: the power each bin keeps from the frame a window
            // earlier (the smaller of the two) and the larger of the two; a held tone keeps it
            // all, a hit or noise little. And the bin from 100 Hz to 2 kHz that keeps the most.
            var hold = new double[n];
            var held = new double[n];
            var tone = new double[n];
            var note = new int[n];
            var prev = new double[4, size];
            int tone0 = Bin(100, binHz, size), tone1 = Bin(2000, binHz, size);
            var re = new double[size];
            var im = new double[size];
            double total = 0, bands = 0;
            for (int f = 0; f < n; f++)
            {
                int s0 = f * hop - size / 2;
                for (int i = 0; i < size; i++)
                {
                    re[i] = s0 + i < 0 || s0 + i >= mono.Length ? 0 : mono[s0 + i] * hann[i];
                    im[i] = 0;
                }
                Fft(re, im);
                for (int g = 0; g < 3; g++)
                {
                    for (int k = from[g]; k < to[g]; k++) band[g][f] += re[k] * re[k] + im[k] * im[k];
                    bands += band[g][f];
                }
                for (int k = from[0]; k < to[1]; k++)
                {
                    double p = re[k] * re[k] + im[k] * im[k], q = prev[f & 3, k], kept = Math.Min(p, q);
                    hold[f] += kept;
                    held[f] += Math.Max(p, q);
                    if (k >= tone0 && k < tone1 && kept > tone[f]) { tone[f] = kept; note[f] = k; }
                    prev[f & 3, k] = p;
                }
                for (int i = f * hop; i < f * hop + hop; i++) all[f] += mono[i] * mono[i];
                total += all[f];
                if ((f & 1023) == 0) progress?.Invoke(0.5f * f / n);
            }
            if (Math.Sqrt(total / ((double)n * hop)) < 0.001) throw new InvalidOperationException("song too quiet");

            // Onsets: each band's rise in log power over two hops, from a floor 5 dB under the
            // band's mean power (40 dB under the mean of the three at least), so that faint
            // sounds leaking in from other bands, and noise, count for little.
            var floor = new double[3];
            for (int g = 0; g < 3; g++)
            {
                foreach (double p in band[g]) floor[g] += p;
                floor[g] = Math.Max(floor[g] / n * 0.3, bands / (3.0 * n) * 1e-4) + 1e-20;
            }
            var flux = new[] { new double[n], new double[n], new double[n] };
            var onset = new double[n];
            for (int f = 2; f < n; f++)
            {
                for (int g = 0; g < 3; g++)
                    flux[g][f] = Math.Max(0, Math.Log((band[g][f] + floor[g]) / (band[g][f - 2] + floor[g])));
                onset[f] = flux[0][f] + flux[1][f] + flux[2][f];
            }
            progress?.Invoke(0.55f);

            // Tempo: autocorrelation of the onset envelope (less its one-second mean), weighted
            // towards 120 BPM so that of the octaves that fit the one most people tap wins.
            var sum = new double[n + 1];
            for (int f = 0; f < n; f++) sum[f + 1] = sum[f] + onset[f];
            var od = new double[n];
            int half = (int)(fps / 2);
            for (int f = 0; f < n; f++)
            {
                int a = Math.Max(0, f - half), b = Math.Min(n, f + half + 1);
                od[f] = onset[f] - (sum[b] - sum[a]) / (b - a);
            }
            int lag0 = (int)(fps * 60 / MaxBpm), lag1 = (int)Math.Ceiling(fps * 60 / MinBpm);
            double ac0 = 0;
            foreach (double v in od) ac0 += v * v;
            if (ac0 <= 0) throw new InvalidOperationException("no beat found");
            var ac = new double[lag1 + 2];
            for (int lag = lag0 - 1; lag <= lag1 + 1; lag++)
            {
                double s = 0;
                for (int f = 0; f + lag < n; f++) s += od[f] * od[f + lag];
                ac[lag] = s / ac0 * n / (n - lag);
            }
            int best = lag0;
            for (int lag = lag0; lag <= lag1; lag++)
                if (ac[lag] * Prior(60 * fps / lag) > ac[best] * Prior(60 * fps / best)) best = lag;
            if (ac[best] < 0.1) throw new InvalidOperationException("no beat found");
            double dn = ac[best - 1] - 2 * ac[best] + ac[best + 1];
            double period = best + (dn < 0 ? 0.5 * (ac[best - 1] - ac[best + 1]) / dn : 0);
            progress?.Invoke(0.6f);

            // Exact period and beat phase: fold the onsets at periods around the estimate and
            // keep the sharpest fold (a coarse pass, then a fine one).
            double bestScore = -1, phase = 0, centre = period;
            for (int pass = 0; pass < 2; pass++)
            {
                double span = pass == 0 ? centre * 0.02 : 0.03, step = pass == 0 ? 0.02 : 0.001, c0 = centre;
                for (double p = c0 - span; p <= c0 + span; p += step)
                {
                    double s = Fold(onset, p, out double ph);
                    if (s > bestScore) { bestScore = s; period = p; phase = ph; }
                }
                centre = period;
            }
            progress?.Invoke(0.7f);

            // The downbeat: of a bar's four beats, the one with the most kick and onset on it.
            var accent = new double[4];
            for (int k = 0; phase + k * period < n; k++)
            {
                int f = (int)Math.Round(phase + k * period);
                double a = 0;
                for (int j = Math.Max(0, f - 2); j <= Math.Min(n - 1, f + 2); j++)
                    a = Math.Max(a, onset[j] + flux[0][j]);
                accent[k % 4] += a;
            }
            int down = 0;
            for (int b = 1; b < 4; b++) if (accent[b] > accent[down]) down = b;
            double beat = period / fps, bar = 4 * beat, sixteenth = beat / 4;
            double d0 = phase / fps + down * beat;

            // Bar 0 is the earliest downbeat; when that comes later than 0.2 s (LevelGen's path
            // starts falling at 0 s), silence is put in front so the downbeat before it is at 0.
            double first = d0 % bar;
            int lead = first > 0.2 ? (int)Math.Ceiling((bar - first) * sampleRate) : 0;
            if (lead > 0) first -= bar;
            double length = (double)mono.Length / sampleRate;
            int bars = (int)((length - first) / sixteenth) / 16;
            if (bars < 8) throw new InvalidOperationException("song too short");

            // Per sixteenth: loudness and low-band level over the sixteenth, and the biggest jump
            // of each band around it (drum hits land within half a sixteenth of the grid). Sustain:
            // the share of the power kept from a window earlier (against a floor 30 dB under the
            // song's mean, so quiet noise counts for little); pitch: the log frequency of the
            // strongest kept bin, 80 Hz-2 kHz on 0-1, where that bin holds 5% of the power or more.
            int n16 = bars * 16;
            double still = Mean(held, 0, n) * 1e-3;
            var sustain = new float[n16];
            var pitch = new float[n16];
            var energy = new double[n16];
            var bass = new double[n16];
            var kick = new double[n16];
            var snare = new double[n16];
            var hat = new double[n16];
            for (int i = 0; i < n16; i++)
            {
                double t = first + i * sixteenth;
                int f0 = Frame(t, fps, n), f1 = Frame(t + sixteenth, fps, n);
                int g0 = Frame(t - sixteenth / 2, fps, n), g1 = Frame(t + sixteenth / 2, fps, n);
                double sa = 0, sl = 0, sh = 0, sp = 0, st = 0;
                int top = f0;
                for (int f = f0; f < f1; f++)
                {
                    sa += all[f]; sl += band[0][f]; sh += hold[f]; sp += held[f] + still; st += tone[f];
                    if (tone[f] > tone[top]) top = f;
                }
                sustain[i] = (float)(sh / sp);
                pitch[i] = st > 0.05 * sp ? (float)(Math.Log(note[top] * binHz / 80) / Math.Log(25)) : 0;
                energy[i] = Math.Sqrt(sa / (Math.Max(1, f1 - f0) * hop));
                bass[i] = Math.Sqrt(sl / Math.Max(1, f1 - f0));
                kick[i] = Peak(flux[0], g0, g1);
                snare[i] = Peak(flux[1], g0, g1);
                hat[i] = Peak(flux[2], g0, g1);
            }
            progress?.Invoke(0.9f);

            var map = new SongMap
            {
                title = title,
                bpm = 60 / beat,
                offset = first + (double)lead / sampleRate,
                duration = (double)(mono.Length + lead) / sampleRate,
                energy = Normalise(energy, 0),
                low = Normalise(bass, 0),
                // A jump of one neper (energy times e) is the least that counts as a full hit.
                kick = Normalise(kick, 1),
                snare = Normalise(snare, 1),
                hat = Normalise(hat, 1),
                sustain = sustain,
                pitch = pitch,
            };
            Sections(map, energy, bars);
            leads.Add(map, lead);
            progress?.Invoke(1f);
            return map;
        }

        /// <summary>Sample frames of silence to put in front of the audio the map was analysed
        /// from; 0 for none or for a map this class didn't make.</summary>
        public static int LeadInSamples(SongMap map)
        {
            return leads.TryGetValue(map, out object lead) ? (int)lead : 0;
        }

        /// <summary>A new interleaved buffer: leadFrames frames of silence, then the samples.</summary>
        public static float[] PrependSilence(float[] interleaved, int channels, int leadFrames)
        {
            var padded = new float[leadFrames * channels + interleaved.Length];
            Array.Copy(interleaved, 0, padded, leadFrames * channels, interleaved.Length);
            return padded;
        }

        // Sections: cuts on 4-bar lines where the level changes and on every 8-bar line, styled
        // by their level against the song's; then the auto plan.
        static void Sections(SongMap map, double[] energy, int bars)
        {
            var barE = new double[bars];
            for (int b = 0; b < bars; b++) barE[b] = Mean(energy, b * 16, b * 16 + 16);
            double loud = Math.Max(1e-6, Percentile(barE, 0.95));
            for (int b = 0; b < bars; b++) barE[b] = Math.Min(1, barE[b] / loud);
            var starts = new List<int> { 0 };
            for (int b = 4; b <= bars - 4; b += 4)
                if (b % 8 == 0 || bars < 12 || Math.Abs(Mean(barE, b, b + 4) - Mean(barE, b - 4, b)) >= 0.15)
                    starts.Add(b);
            int count = starts.Count;
            starts.Add(bars);

            double mean = Mean(barE, 0, bars);
            double hot = Math.Max(0.85, mean + 0.05), quiet = Math.Min(0.5, mean - 0.15);
            var lv = new double[count];
            for (int i = 0; i < count; i++) lv[i] = Mean(barE, starts[i], starts[i + 1]);
            var secs = new SectionData[count];
            var seen = new Dictionary<string, int>();
            bool dropped = false;
            int cycle = 0;
            for (int i = 0; i < count; i++)
            {
                string style;
                if (i == 0) style = "intro";
                else if (i == count - 1) style = lv[i] >= hot ? "final" : "outro";
                else if (lv[i] >= hot) { style = !dropped ? "drop" : starts[i] >= bars * 0.62 ? "final" : "drop2"; dropped = true; }
                else if (lv[i + 1] >= hot && starts[i + 1] - starts[i] <= 8) style = "build";
                else if (lv[i] <= quiet) style = "breakdown";
                else style = !dropped ? "verse" : cycle++ % 2 == 0 ? "groove" : "bridge";
                string label = char.ToUpperInvariant(style[0]) + style.Substring(1).TrimEnd('2');
                seen[label] = seen.TryGetValue(label, out int seenCount) ? seenCount + 1 : 1;
                secs[i] = new SectionData
                {
                    name = seen[label] > 1 ? label + " " + seen[label] : label,
                    startBar = starts[i], endBar = starts[i + 1], style = style,
                    pattern = "", tier = -1, energy = (float)lv[i]
                };
            }
            map.sections = secs;

            // The flight finishes where the music fades out, a bar before the audio ends at most.
            int finish = bars - 1;
            while (finish > 8 && barE[finish - 1] < 0.2) finish--;
            // Drops at the loud sections that follow a quieter one; a gravity flip in the first
            // loud stretch, a mini spell in the second and a flip in the third (8 bars or more);
            // three coins spread as in the built-in plan.
            var drops = new List<int>();
            var gravity = new List<PlanPortal>();
            var mini = new List<PlanPortal>();
            int hotCount = 0;
            for (int i = 1; i < count; i++)
            {
                bool hotHere = lv[i] >= hot;
                if (hotHere && lv[i - 1] < hot) drops.Add(starts[i]);
                if (!hotHere || starts[i + 1] - starts[i] < 8 || starts[i] + 8 > finish) continue;
                int s = starts[i];
                if (hotCount == 0 || hotCount == 2)
                {
                    gravity.Add(new PlanPortal { bar = s + (hotCount == 0 ? 4 : 2), value = -1 });
                    gravity.Add(new PlanPortal { bar = s + (hotCount == 0 ? 7 : 6), value = 1 });
                }
                else if (hotCount == 1)
                {
                    mini.Add(new PlanPortal { bar = s, value = 1 });
                    mini.Add(new PlanPortal { bar = s + 8, value = 0 });
                }
                hotCount++;
            }
            map.plan = new LevelPlanData
            {
                version = 1,
                source = "auto",
                finishBar = finish,
                gravity = gravity.ToArray(),
                mini = mini.ToArray(),
                coinBars = new[] { finish * 30 / LevelPlan.DefaultFinishBar, finish * 44 / LevelPlan.DefaultFinishBar, finish * 63 / LevelPlan.DefaultFinishBar },
                dropBars = drops.ToArray(),
                seed = 0,
            };
        }

        // In-place radix-2 FFT (the length a power of two).
        static void Fft(double[] re, double[] im)
        {
            int n = re.Length;
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1) j ^= bit;
                j ^= bit;
                if (i < j)
                {
                    double t = re[i]; re[i] = re[j]; re[j] = t;
                    t = im[i]; im[i] = im[j]; im[j] = t;
                }
            }
            for (int len = 2; len <= n; len <<= 1)
            {
                double wr = Math.Cos(2 * Math.PI / len), wi = -Math.Sin(2 * Math.PI / len);
                for (int i = 0; i < n; i += len)
                {
                    double cr = 1, ci = 0;
                    for (int k = i; k < i + len / 2; k++)
                    {
                        int m = k + len / 2;
                        double xr = re[m] * cr - im[m] * ci, xi = re[m] * ci + im[m] * cr;
                        re[m] = re[k] - xr; im[m] = im[k] - xi;
                        re[k] += xr; im[k] += xi;
                        double t = cr * wr - ci * wi; ci = cr * wi + ci * wr; cr = t;
                    }
                }
            }
        }

        // Log-normal tempo weight, an octave wide, centred on 120 BPM.
        static double Prior(double bpm)
        {
            double o = Math.Log(bpm / 120, 2);
            return Math.Exp(-0.5 * o * o);
        }

        // Folds the onsets at a period (frames) into one-frame bins, each onset shared between
        // the two bins beside it; returns how concentrated the fold is (its sum of squares) and
        // the centroid around the strongest smoothed bin as the phase.
        static double Fold(double[] onset, double period, out double phase)
        {
            int nb = (int)period;
            var hist = new double[nb];
            for (int f = 0; f < onset.Length; f++)
            {
                if (onset[f] <= 0) continue;
                double x = f % period / period * nb;
                int k = (int)x;
                hist[k % nb] += onset[f] * (k + 1 - x);
                hist[(k + 1) % nb] += onset[f] * (x - k);
            }
            int bi = 0;
            double best = -1, score = 0;
            for (int k = 0; k < nb; k++)
            {
                score += hist[k] * hist[k];
                double s = 0.5 * hist[(k + nb - 1) % nb] + hist[k] + 0.5 * hist[(k + 1) % nb];
                if (s > best) { best = s; bi = k; }
            }
            double w = hist[(bi + nb - 1) % nb] + hist[bi] + hist[(bi + 1) % nb];
            double at = w > 0 ? (hist[(bi + 1) % nb] - hist[(bi + nb - 1) % nb]) / w : 0;
            phase = ((bi + at) * period / nb + period) % period;
            return score;
        }

        static double Peak(double[] a, int f0, int f1)
        {
            double p = 0;
            for (int f = f0; f < f1; f++) p = Math.Max(p, a[f]);
            return p;
        }

        static int Bin(double hz, double binHz, int size)
        {
            return Math.Max(1, Math.Min(size / 2, (int)Math.Round(hz / binHz)));
        }

        static int Frame(double t, double fps, int n)
        {
            return Math.Max(0, Math.Min(n, (int)Math.Round(t * fps)));
        }

        // Scales to 0..1 by the song's strong values (the 95th percentile, at least minScale);
        // clamps above.
        static float[] Normalise(double[] a, double minScale)
        {
            double scale = Math.Max(minScale, Percentile(a, 0.95));
            var o = new float[a.Length];
            for (int i = 0; i < a.Length; i++) o[i] = scale > 0 ? (float)Math.Min(1, a[i] / scale) : 0f;
            return o;
        }

        static double Percentile(double[] a, double q)
        {
            var s = (double[])a.Clone();
            Array.Sort(s);
            return s.Length > 0 ? s[(int)(q * (s.Length - 1))] : 0;
        }

        static double Mean(double[] a, int from, int to)
        {
            double s = 0;
            for (int i = from; i < to; i++) s += a[i];
            return to > from ? s / (to - from) : 0;
        }
    }
}
