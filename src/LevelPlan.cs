/*
 * Turns a song map's serialized plan into a LevelPlan and rates generation seeds. LevelPlan.For
 * falls back to the fixed BitRush plan when the map or its plan is missing or unversioned.
 * Otherwise it clamps every bar list to the song's length. LevelRater tries seeds spaced
 * SeedStride apart and builds a level for each through LevelGen. It drops any seed whose build
 * throws, fails Verify, or dies when extra taps are added, and keeps the seed with the highest
 * Score. Score runs three simulated player profiles that share one seeded Random and one tally of
 * deaths per half bar.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Renrovia
{
    // A level's plan, read from a song map (bars are 0-based).
    [Serializable]
    public sealed class PlanPortal
    {
        public int bar;
        public int value; // gravity: -1 up / +1 down; mini: 1 small / 0 normal
    }

    [Serializable]
    public sealed class LevelPlanData
    {
        public int version;
        public string source;
        public int finishBar;
        public PlanPortal[] gravity;
        public PlanPortal[] mini;
        public int[] coinBars;
        public int[] dropBars;
        public int seed;
    }

    public sealed class LevelPlan
    {
        /// <summary>
        /// Used by BitRush and by For whenever the plan's finishBar is not positive.
        /// </summary>
        public const int DefaultFinishBar = 76;

        public int FinishBar;
        public int[,] Gravity; // bar by direction (-1 / +1)
        public int[,] Mini;    // bar by fit (1 small / 0 normal)
        public int[] CoinBars;
        public int[] DropBars;
        public bool FromMap;
        public int Seed;

        public static LevelPlan BitRush()
        {
            var p = new LevelPlan();
            p.FinishBar = DefaultFinishBar;
            // Each row is {bar, value}, in the same layout Pairs produces.
            p.Gravity = new[,] { { 20, -1 }, { 23, 1 }, { 49, -1 }, { 55, 1 }, { 66, -1 }, { 70, 1 } };
            p.Mini = new[,] { { 40, 1 }, { 48, 0 } };
            p.CoinBars = new[] { 30, 44, 63 };
            p.DropBars = new[] { 16, 40, 57 };
            p.FromMap = false;
            return p;
        }

        public static LevelPlan For(SongMap map)
        {
            LevelPlanData d = map != null ? map.plan : null;
            // A plan with version 0 or below counts as no plan.
            if (d == null || d.version <= 0)
                return BitRush();
            // Clamp plan bars to the song's length so nothing lands past the end of the chart: the
            // bars counted are those that end at least 0.1 s before the audio does.
            int barCount = Math.Max(1, (int)Math.Floor(map.ToBar(map.duration - 0.1)));
            int finish = d.finishBar > 0 ? d.finishBar : DefaultFinishBar;
            // The finish bar is clamped to 1..barCount. Coin bars must fall before it, drop bars
            // before barCount, and portals at or before barCount.
            finish = Math.Max(1, Math.Min(finish, barCount));
            return new LevelPlan
            {
                FinishBar = finish,
                Gravity = Pairs(d.gravity, barCount, true),
                Mini = Pairs(d.mini, barCount, false),
                CoinBars = Bars(d.coinBars, finish),
                DropBars = Bars(d.dropBars, barCount),
                FromMap = true,
                Seed = d.seed,
            };
        }

        private static int[,] Pairs(PlanPortal[] src, int lastBar, bool gravity)
        {
            var rows = new List<PlanPortal>();
            if (src != null)
                foreach (var p in src)
                    if (p != null && p.bar >= 0 && p.bar <= lastBar)
                        rows.Add(p);
            var o = new int[rows.Count, 2];
            for (int i = 0; i < rows.Count; i++)
            {
                o[i, 0] = rows[i].bar;
                // Gravity values become -1 when negative and +1 otherwise, so 0 reads as down;
                // mini values become 1 when non-zero, else 0.
                o[i, 1] = gravity ? (rows[i].value < 0 ? -1 : 1) : (rows[i].value != 0 ? 1 : 0);
            }
            return o;
        }

        private static int[] Bars(int[] src, int maxBar)
        {
            var list = new List<int>();
            if (src != null)
                foreach (var v in src)
                    if (v >= 0 && v < maxBar) list.Add(v);
            return list.ToArray();
        }
    }

    // Picks the generation seed whose level simulated players get furthest through.
    public static class LevelRater
    {
        public const int BaseSeed = 20261113;
        public const int SeedStride = 23761;

        public static int BestSeed(SongMap map, int tries, Action<float> progress = null,
            bool remix = false, int remixBase = 0)
        {
            // Seed 0 comes back when no seed passes every check, including when tries is 0 or
            // less.
            int bestSeed = 0;
            double best = double.MinValue;
            for (int i = 0; i < tries; i++)
            {
                // Example: i = 2 without remix gives 20261113 + 2 × 23761 = 20308635.
                int seed = remix ? remixBase + i * SeedStride : BaseSeed + i * SeedStride;
                progress?.Invoke((float)i / tries);
                Level lv;
                // Any exception from the build just skips this seed.
                try { lv = LevelGen.Build(map, seed, true, remix); }
                catch { continue; }
                if (!LevelGen.Verify(lv)) continue;
                if (!ExtraTapsSafe(lv, map)) continue;
                double s = Score(lv, map);
                // The strict comparison keeps the earlier seed on a tie.
                if (s > best) { best = s; bestSeed = seed; }
            }
            progress?.Invoke(1f);
            return bestSeed;
        }

        // 0.45 regular (60 ms reaction, twelve runs), 0.35 connoisseur (100 ms, twelve),
        // 0.20 casual (no reaction delay, eight); minus 0.6 x the most deaths
        // in any half bar / 32.
        public static double Score(Level level, SongMap map)
        {
            // The fixed seed makes a level's score repeatable. The three HumanBot calls consume
            // this one Random in order, so reordering them changes every result.
            var rng = new System.Random(99);
            var deathBars = new Dictionary<double, int>();
            double casual = HumanBot(level, map, 0, 15, 8, rng, deathBars, out int ca);
            double regular = HumanBot(level, map, 60, 20, 12, rng, deathBars, out int reg);
            double connoisseur = HumanBot(level, map, 100, 30, 12, rng, deathBars, out int con);
            int worst = 0;
            foreach (var kv in deathBars) worst = Math.Max(worst, kv.Value);
            // Each progress term lies in 0..1. Example: eight deaths in one half bar subtract 8 /
            // 32 × 0.6 = 0.15.
            return regular * 0.45 + connoisseur * 0.35 + casual * 0.2 - worst / 32.0 * 0.6;
        }

        /// <summary>
        /// For each ring and orb, replays from one bar before it with the planned taps plus one
        /// extra press 0, 50 or 120 ms after it. Each replay runs until 1.5 bars past the entity,
        /// and any death rejects the level.
        /// </summary>
        public static bool ExtraTapsSafe(Level level, SongMap map)
        {
            var sim = new RunSim(level);
            var taps = new HashSet<int>(level.TapSteps);
            foreach (var e in level.Ents)
            {
                if (e.Kind != EntKind.Ring && e.Kind != EntKind.Orb) continue;
                foreach (int late in new[] { 0, 50, 120 })
                {
                    // The start is clamped at step 0 for entities in the first bar.
                    int from = Math.Max(0, e.Step - Flight.ToStep(map.Bar));
                    int ghost = e.Step + Flight.ToStep(late / 1000.0);
                    sim.Reset(from, from);
                    while (sim.Alive && sim.Step < e.Step + Flight.ToStep(map.Bar * 1.5))
                    {
                        sim.Advance(taps.Contains(sim.Step) || sim.Step == ghost);
                        // Events are cleared every step so they do not pile up across the replay.
                        sim.Events.Clear();
                    }
                    if (!sim.Alive) return false;
                }
            }
            return true;
        }

        public static double HumanBot(Level level, SongMap map, int reactMs, int noiseMs, int runs,
            System.Random rng, Dictionary<double, int> deathBars, out int cleared)
        {
            const double stepSec = Flight.Step;
            var sim = new RunSim(level);
            cleared = 0;
            double progress = 0;
            int reactSteps = (int)Math.Round(reactMs / 1000.0 / stepSec);
            int noise = (int)Math.Round(noiseMs / 1000.0 / stepSec);
            sim.HoldRng = rng;
            // Integer division: only a quarter of the reaction steps, rounded down, adds to the
            // hold jitter.
            sim.HoldJitter = noise + reactSteps / 4;
            // Rounds to 26 steps between accepted presses; corrective presses wait twice that.
            int minGap = (int)Math.Round(26.4);
            for (int run = 0; run < runs; run++)
            {
                sim.Reset(0, level.ControlStep);
                var pending = new SortedSet<int>();
                int lastDecision = -9999;
                // Taps before ControlStep are never pressed by the bot.
                int qi = level.TapLowerBound(level.ControlStep);
                while (sim.Alive && sim.Step < level.FinishStep)
                {
                    int step = sim.Step;
                    // Notice the taps coming up within our timing noise; schedule each
                    // press with that noise.
                    while (qi < level.TapSteps.Count && level.TapSteps[qi] <= step + noise + 2)
                        pending.Add(level.TapSteps[qi++] + rng.Next(-noise, noise + 1));
                    if (step >= level.ControlStep)
                    {
                        // The error is the distance from the planned path, signed by gravity. A
                        // value below -0.7 adds one corrective press after the reaction delay, but
                        // only when nothing is pending and the last press is more than 2 × minGap
                        // back.
                        double err = (sim.Bird.Y - level.PathY[Math.Min(step, level.PathY.Length - 1)]) * sim.Bird.Grav;
                        if (err < -0.7 && step - lastDecision > minGap * 2 && pending.Count == 0)
                            pending.Add(step + reactSteps);
                        // Coming down too far past the line: let go early.
                        if (err > 0.75 && pending.Count > 0 && pending.Min <= step + 1)
                            pending.Remove(pending.Min);
                    }
                    // A press fires once the earliest pending step is due; late ones fire on the
                    // first step they are noticed.
                    bool hold = pending.Count > 0 && !(pending.Min > step);
                    if (hold)
                    {
                        while (pending.Count > 0 && pending.Min <= step) pending.Remove(pending.Min);
                        // Due presses are already removed, so one within minGap of the last
                        // accepted press is lost, not delayed.
                        if (step - lastDecision < minGap) { hold = false; }
                        else lastDecision = step;
                    }
                    sim.Advance(hold);
                    sim.Events.Clear();
                }
                // Progress is the fraction of FinishStep reached, capped at 1 per run.
                progress += Math.Min(1.0, sim.Step / (double)level.FinishStep);
                if (sim.Alive) cleared++;
                else
                {
                    // Deaths are floored to half bars, so bar 12.7 counts as 12.5. The same
                    // dictionary collects deaths from all three profiles.
                    double bar = Math.Floor(map.ToBar(Flight.ToTime(sim.Step)) * 2) / 2;
                    deathBars[bar] = deathBars.TryGetValue(bar, out var n) ? n + 1 : 1;
                }
            }
            // Returns mean progress over the runs, and the number of surviving runs through
            // cleared.
            return progress / runs;
        }
    }
}
