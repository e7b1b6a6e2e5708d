// Stand-in for the Unity engine: Time, on the one clock the harness advances.
namespace UnityEngine
{
    /// <summary>
    /// Every reading comes from one clock that EngineLoop.Frame advances by its dt (no time scale);
    /// AudioSettings.dspTime runs on it too.
    /// </summary>
    public static class Time
    {
        /// <summary>Seconds since startup.</summary>
        internal static double clock;
        static double levelLoadClock;

        public static float unscaledDeltaTime { get; private set; }
        /// <summary>No time scale here: the same as unscaledDeltaTime.</summary>
        public static float deltaTime => unscaledDeltaTime;
        public static float unscaledTime => (float)clock;
        public static float time => (float)clock;
        public static float realtimeSinceStartup => (float)clock;
        public static double realtimeSinceStartupAsDouble => clock;
        public static float timeSinceLevelLoad => (float)(clock - levelLoadClock);
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            clock += dt;
            frameCount++;
        }

        internal static void LevelLoaded() => levelLoadClock = clock;
    }
}
