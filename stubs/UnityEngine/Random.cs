// Stand-in for the Unity engine: UnityEngine.Random (xorshift128, seeded from the clock like Unity's).
using System;

namespace UnityEngine
{
    public static class Random
    {
        private static uint sx, sy, sz, sw;

        static Random()
        {
            sx = (uint)Environment.TickCount ^ (uint)DateTime.UtcNow.Ticks;
            sy = sx * 1812433253u + 1u;
            sz = sy * 1812433253u + 1u;
            sw = sz * 1812433253u + 1u;
        }

        private static uint Next()
        {
            uint t = sx ^ (sx << 11);
            sx = sy;
            sy = sz;
            sz = sw;
            return sw = (sw ^ (sw >> 19)) ^ (t ^ (t >> 8));
        }

        /// <summary>0..1, both ends included.</summary>
        public static float value => (Next() & 0x007FFFFFu) * (1f / 8388607f);

        /// <summary>min..max, both ends included.</summary>
        public static float Range(float min, float max) => min + (max - min) * value;

        /// <summary>min..max-1; when max is below min, max+1..min.</summary>
        public static int Range(int min, int max)
        {
            if (min < max) return (int)((uint)min + Next() % (uint)(max - min));
            if (min > max) return (int)((uint)min - Next() % (uint)(min - max));
            return min;
        }
    }
}
