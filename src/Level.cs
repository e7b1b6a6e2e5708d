/*
 * Holds one generated level: entities sorted by Step, horizontal speed segments, tap and
 * checkpoint steps, and per-step arrays for the planned flight path and its flags. Horizontal
 * position comes from the speed segment in effect at a time. PlannedState rebuilds a Bird from the
 * per-step arrays. The per-step lookups other than PlannedState return neutral values (NaN, 0,
 * false) out of range. The two binary searches rely on Ents and TapSteps staying sorted by step.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Renrovia
{
    public sealed class Ent
    {
        public EntKind Kind;
        public int Step;
        public float X, Y, A, B;
        public int Index, Tag;
        public bool Planned;
        public float Amp, Period;   // 移動門：Y 走 Amp·sin(2π·(t−t0)/period)
        /// <summary>
        /// With no amplitude or period the gate stays at Y. Phase counts from the entity's own Step
        /// time, so it starts at Y and reaches Y + Amp a quarter period later.
        /// </summary>
        public float GateY(double t) =>
            Amp <= 0f || Period <= 0f
                ? Y
                : Y + Amp * (float)System.Math.Sin(
                      2.0 * System.Math.PI * (t - Flight.ToTime(Step)) / Period);

        // 圓周軌跡：以 (X, Y) 為圓心、半徑 Amp，週期 Period；Tag < 0 時反向
        public void SawPos(double t, out float sx, out float sy)
        {
            if (Amp <= 0f || Period <= 0f) { sx = X; sy = Y; return; }
            // At the entity's Step time the angle is 0, so the position starts at (X + Amp, Y); a
            // negative Tag only reverses the direction of travel.
            double a = 2.0 * System.Math.PI * (t - Flight.ToTime(Step)) / Period
                       * (Tag >= 0 ? +1 : -1);
            sx = X + Amp * (float)System.Math.Cos(a);
            sy = Y + Amp * (float)System.Math.Sin(a);
        }
    }

    // 水平速度分段：T0 時 X0，之後以 Speed 前進。
    public sealed class SpeedSegment
    {
        public double T0, X0, Speed, Slow;   // Slow = 慢放係數；≤0 視為 1
        public bool Breath;
    }

    public sealed class Level
    {
        public readonly List<Ent> Ents = new();             // 依 Step 排序
        public readonly List<SpeedSegment> Speeds = new();
        public readonly List<int> TapSteps = new();     // 升序
        public readonly List<int> CheckpointSteps = new(); // 升序

        public SongMap Map;
        public float[] PathY, PathVy;       // 逐步下墜軌跡
        public float[] PathG;               // 逐步重力（≤0 = 1）
        public float[] WireY;               // 逐步橫線高度（NaN 無）
        public byte[] Zone;                 // 逐步區段旗
        public readonly List<int> DropBars = new();
        public byte[] PathFlags;            // 逐步 bit0 重力 bit1 縮小 bit2 俯衝 bit3 按住
        public int ControlStep, FinishStep, EndStep, NoteCount,
                   CoinCount, GateCount;
        public readonly List<(string, double, double)> Pieces = new();  // (name,bar0,dur)
        public readonly List<int> FlipSteps = new();
        // 座標 — X 由所在速度分段的 X0 加上「(t − T0) × Speed」
        public double SpeedAt(double t) => Segment(t).Speed;
        /// <summary>
        /// Example: X0 = 100, T0 = 10, Speed = 5, t = 12 gives 100 + 2 × 5 = 110.
        /// </summary>
        public double XAt(double t) { var s = Segment(t); return s.X0 + (t - s.T0) * s.Speed; }
        public double XAtStep(int step) => XAt(Flight.ToTime(step));
        // 慢放係數 — 跟 Speed 一樣逐段儲存
        public double SlowAt(double t) { double k = Segment(t).Slow; return k > 0 ? k : 1.0; }
        /// <summary>
        /// Scans from the last segment down and returns the last one whose T0 ≤ t. Speeds[0] is
        /// returned for any earlier t, even one before its own T0. Example: T0s of 0, 10 and 20
        /// with t = 15 pick index 1. Speeds must hold at least one segment.
        /// </summary>
        SpeedSegment Segment(double t)
        {
            for (int i = Speeds.Count - 1; i > 0; i--)
                if (t >= Speeds[i].T0) return Speeds[i];
            return Speeds[0];
        }
        public float WireAt(int step) =>
            (WireY != null && step >= 0 && step < WireY.Length) ? WireY[step] : float.NaN;
        public byte ZoneAt(int step) =>
            (Zone != null && step >= 0 && step < Zone.Length) ? Zone[step] : (byte)0;

        // 逐步預計狀態 — 由軌跡表與旗標還原
        public Bird PlannedState(int step)
        {
            // Steps before 0 or past the end read the first or last entry; PathFlags is read at
            // the same clamped index, so it must be at least as long as PathY.
            step = Mathf.Clamp(step, 0, PathY.Length - 1);
            var f = PathFlags[step];
            // Flag bits decode as bit0 flipped gravity, bit1 mini, bit2 swoop and bit3 held. Slow
            // is sampled 0.0025 s after the step's time.
            return new Bird {
                Y = PathY[step], Vy = PathVy[step],
                Grav = (f & 1) != 0 ? -1 : 1, Mini = (f & 2) != 0,
                G  = PathG != null && PathG[step] > 0 ? PathG[step] : 1.0,
                SwoopV = (f & 4) != 0 ? Flight.SwoopVelocity(Map.Beat) : 0,
                Held = (f & 8) != 0,
                Slow = SlowAt(Flight.ToTime(step) + 0.0025),
            };
        }

        public int StepAtBar(double bar) => Flight.ToStep(Map.BarTime(bar));
        public bool PlannedHeld(int step) =>
            PathFlags != null && step >= 0 && step < PathFlags.Length &&
            (PathFlags[step] & 8) != 0;
        public bool SwoopAt(int step) =>
            PathFlags != null && step >= 0 && step < PathFlags.Length &&
            (PathFlags[step] & 4) != 0;
        // 第一個 Step ≥ step 的 Ents 索引（Ents 依 Step 排序）
        public int LowerBound(int step)
        {
            int lo = 0, hi = Ents.Count;
            // Example: Steps [2, 5, 5, 9] with step 5 returns 1; a step above every entry returns
            // Ents.Count.
            while (lo < hi) { int mid = (lo + hi) >> 1; if (Ents[mid].Step < step) lo = mid + 1; else hi = mid; }
            return lo;
        }
        public int TapLowerBound(int step)
        {
            int lo = 0, hi = TapSteps.Count;
            // Same lower-bound search over TapSteps; returns TapSteps.Count when every tap is
            // earlier.
            while (lo < hi) { int mid = (lo + hi) >> 1; if (TapSteps[mid] < step) lo = mid + 1; else hi = mid; }
            return lo;
        }
    }
}
