using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;

namespace Renrovia
{
    /// <summary>
    /// XInput on a thread of its own.  The thread ticks at roughly 1ms and reads
    /// every connected pad; timestamps come from our own Stopwatch, offset by the
    /// real time at which polling began.
    ///
    /// Button words are one bit per XInput mask.  Masks 64 and 128 are not used by
    /// wButtons here, so the triggers borrow them.
    /// </summary>
    public static class XPad
    {
        public const ushort Up = 0x0001, Down = 0x0002, Left = 0x0004, Right = 0x0008;
        public const ushort Start = 0x0010, Back = 0x0020, LB = 0x0100, RB = 0x0200;
        public const ushort A = 0x1000, B = 0x2000, X = 0x4000, Y = 0x8000;
        /// <summary>
        /// The triggers become digital buttons in these two bits; Poll clears both from wButtons
        /// before setting them from the trigger values.
        /// </summary>
        public const ushort LT = 0x0040, RT = 0x0080;

        // Face buttons A, X and Y, both shoulders, both triggers and d-pad Up.
        const ushort FlapMask = A | X | Y | LB | RB | LT | RT | Up;

        /// <summary>
        /// 14 and 91 pick the library to call; 0 means neither loaded, so reads return false and
        /// rumble is skipped.
        /// </summary>
        static int dll = 14;
        [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")] static extern int GetState14(int i, out State s);
        [DllImport("xinput1_4.dll", EntryPoint = "XInputSetState")] static extern int SetState14(int i, ref Vibration v);
        [DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetState")] static extern int GetState91(int i, out State s);
        [DllImport("xinput9_1_0.dll", EntryPoint = "XInputSetState")] static extern int SetState91(int i, ref Vibration v);

        static Thread thread;
        static volatile bool running;
        static readonly ConcurrentQueue<double> pressQ = new ConcurrentQueue<double>();   // REAL seconds, absolute

        // Real time at which polling began; press timestamps are this plus the Stopwatch.
        static double baseReal;
        static readonly Stopwatch sw = new Stopwatch();
        /// <summary>
        /// Written by the polling thread and read by the main thread.
        /// </summary>
        static volatile int liveButtons, connectedMask, liveLX, liveLY;
        /// <summary>
        /// Touched only through Roll, on whichever thread calls Pressed or Held.
        /// </summary>
        static int cur, prev, frame = -1;       // button words this frame and last, for Pressed/Held
        static int activeSlot = -1;     // XInput slot that last produced live input

        [StructLayout(LayoutKind.Sequential)] struct Gamepad
        { public ushort wButtons; public byte bLeftTrigger, bRightTrigger; public short sThumbLX, sThumbLY, sThumbRX, sThumbRY; }
        [StructLayout(LayoutKind.Sequential)] struct State { public uint dwPacketNumber; public Gamepad Gamepad; }
        [StructLayout(LayoutKind.Sequential)] struct Vibration { public ushort wLeftMotorSpeed; public ushort wRightMotorSpeed; }

        public static int ConnectedCount
        {
            get { int m = connectedMask, n = 0; for (int i = 0; i < 4; i++) if ((m & 1 << i) != 0) n++; return n; }
        }

        public static void Begin()
        {
            // Returning here means a second call cannot start a second copy of the thread.
            if (thread != null) return;
            // Captured before the thread starts, so Poll only reads it.
            baseReal = Time.realtimeSinceStartupAsDouble;
            sw.Restart();
            running = true;
            thread = new Thread(Poll) { IsBackground = true, Name = "Renrovia XInput", Priority = System.Threading.ThreadPriority.AboveNormal };
            thread.Start();
            Application.quitting += () => { running = false; SetRumble(0, 0); };
        }

        // Tries xinput1_4 first and falls back to xinput9_1_0; with neither, reads fail.
        static bool Read(int i, out State s)
        {
            // Assigned first so the out parameter is set even when the call throws.
            s = default(State);
            try
            {
                if (dll == 14) return GetState14(i, out s) == 0;
                if (dll == 91) return GetState91(i, out s) == 0;
            }
            catch (DllNotFoundException) { dll = dll == 14 ? 91 : 0; }
            catch (EntryPointNotFoundException) { dll = dll == 14 ? 91 : 0; }
            // After a load failure this returns false once; the next call tries the fallback
            // library.
            return false;
        }

        static void Poll()
        {
            // Absent slots are re-probed every half second rather than every tick.
            int last = 0;
            // Starts far in the past so the very first tick probes all four slots.
            long lastRescan = -10000;
            while (running)
            {
                long now = sw.ElapsedMilliseconds;
                // Between rescans, only slots that read successfully on the previous tick are
                // polled.
                int slots = connectedMask;
                bool rescan = now - lastRescan > 500;
                if (rescan) lastRescan = now;
                int mask = 0, lx = 0, ly = 0, live = 0, best = -1;
                for (int i = 0; i < 4; i++)
                {
                    if (!rescan && (slots & 1 << i) == 0) continue;
                    State s;
                    if (!Read(i, out s)) continue;
                    live |= 1 << i;
                    // A trigger counts as held above 60 of 255.
                    int b = s.Gamepad.wButtons & ~(LT | RT);
                    if (s.Gamepad.bLeftTrigger > 60) b |= LT;
                    if (s.Gamepad.bRightTrigger > 60) b |= RT;
                    mask |= b;
                    // The slot with the most stick deflection supplies the stick.
                    if (best < 0 || System.Math.Abs((int)s.Gamepad.sThumbLX) + System.Math.Abs((int)s.Gamepad.sThumbLY)
                                  > System.Math.Abs(lx) + System.Math.Abs(ly)) { lx = s.Gamepad.sThumbLX; ly = s.Gamepad.sThumbLY; }
                    // The first readable slot is taken, then any later slot with a button down
                    // replaces it.
                    if (b != 0 || best < 0) best = i;
                }
                // A slot that fails a read stays out of the mask until the next rescan finds it.
                connectedMask = live;
                if (best >= 0) activeSlot = best;
                // Buttons from all pads are OR'd first, so a press counts only when the combined
                // bit rises: with A held on one pad, pressing A on another queues nothing.
                if ((mask & ~last & FlapMask) != 0) pressQ.Enqueue(baseReal + sw.Elapsed.TotalSeconds);
                last = mask; liveButtons = mask; liveLX = lx; liveLY = ly;
                Thread.Sleep(1);
            }
        }

        static void Roll()
        {
            // Swap the button words once a frame.
            if (frame == Time.frameCount) return;
            frame = Time.frameCount;
            prev = cur; cur = liveButtons;
        }
        public static bool Pressed(ushort m) { Roll(); return (cur & m) != 0 && (prev & m) == 0; }
        public static bool Held(ushort m) { Roll(); return (cur & m) != 0; }

        // Left stick: raw thumb deflection normalised to [-1,1].
        public static float StickX { get { return liveLX / 32767f; } }
        public static float StickY { get { return liveLY / 32767f; } }

        /// <summary>
        /// Each queued press is handed out once; returns false when the queue is empty.
        /// </summary>
        public static bool TakePress(out double t) { return pressQ.TryDequeue(out t); }

        // Dual-motor rumble on whichever XInput slot the controller is actually in.
        public static void SetRumble(float low, float high)
        {
            // Read once so the check and the call use the same slot.
            int i = activeSlot;
            if (i < 0 || dll == 0) return;
            // Clamped, then truncated by the cast: 0.5 gives 32767.
            var v = new Vibration { wLeftMotorSpeed = (ushort)(Mathf.Clamp01(low) * 65535), wRightMotorSpeed = (ushort)(Mathf.Clamp01(high) * 65535) };
            try { if (dll == 14) SetState14(i, ref v); else SetState91(i, ref v); } catch { }
        }
    }
}
